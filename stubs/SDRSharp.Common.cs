// Stand-in for the host radio program's plug-in contract (SDRSharp.Common), which can't be had
// here: the interfaces hold only what the WAV player and the host example call.
using System.Windows.Forms;
using SDRSharp.Radio;

namespace SDRSharp.Common
{
    public enum PluginPosition
    {
        Left = 2,
        Right = 3
    }

    /// <summary>The host radio program, as a plug-in sees it.</summary>
    public interface ISharpControl
    {
        bool IsPlaying { get; }
        long Frequency { get; set; }
        int FFTRange { get; }
        int FFTOffset { get; }
        bool SnapToGrid { get; }
        int StepSize { get; }
        int FilterBandwidth { get; }
        DetectorType DetectorType { get; }
        bool SwapIq { get; }

        void StartRadio();
        void StopRadio();
        void ResetFrequency(long frequency);
        void RegisterFrontControl(Control control, PluginPosition position);
    }

    public interface IFrontendController
    {
        long Frequency { get; set; }
        bool IsTunable { get; }
        bool IsSoundCardBased { get; }
        string SoundCardHint { get; }

        void Open();
        void Close();
        void Start(SamplesAvailableDelegate callback);
        void Stop();
    }

    public interface IFloatingConfigDialogProvider
    {
        void ShowSettingGUI(IWin32Window parent);
        void HideSettingGUI();
    }

    public interface IIQStreamController
    {
        double Samplerate { get; }
    }

    public interface IControlAwareObject
    {
        void SetControl(object control);
    }

    public interface ISpectrumProvider
    {
        float UsableSpectrumRatio { get; }
    }
}
