// The host's part for the WAV player plug-in and no more: the host radio program itself is not
// rebuilt. A window that stands for the host: it loads WAVFileIO as a front-end, docks its panel,
// and shows in its title what the sample callback receives.
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;

namespace SDRSharp.WAVPlayer.Example
{
    public class HostForm : Form, ISharpControl
    {
        private readonly WAVFileIO _frontEnd = new WAVFileIO();
        private readonly Stopwatch _clock = new Stopwatch();
        private long _frequency;
        private long _received;
        private Thread _streamThread;

        public HostForm()
        {
            Text = "WAV player host";
            Size = new System.Drawing.Size(900, 700);
            ((IControlAwareObject)_frontEnd).SetControl(this);
            // The host's button for the front-end's own settings, where the plug-in opens a file.
            var settingsButton = new Button { Text = "Front-end settings", Dock = DockStyle.Top };
            settingsButton.Click += (sender, e) => ((IFloatingConfigDialogProvider)_frontEnd).ShowSettingGUI(this);
            Controls.Add(settingsButton);
            Load += (sender, e) => ((IFrontendController)_frontEnd).Open();
            FormClosing += (sender, e) =>
            {
                StopRadio();
                ((IFrontendController)_frontEnd).Close();
                _frontEnd.Dispose();
            };
        }

        public bool IsPlaying { get; private set; }
        public int FFTRange { get; set; } = 130;
        public int FFTOffset { get; set; }
        public bool SnapToGrid { get; set; }
        public int StepSize { get; set; } = 1000;
        public int FilterBandwidth { get; set; } = 10000;
        public DetectorType DetectorType { get; set; } = DetectorType.AM;
        public bool SwapIq { get; set; }

        public long Frequency
        {
            get { return _frequency; }
            set
            {
                _frequency = value;
                Text = "WAV player host: " + value + " Hz";
            }
        }

        public void ResetFrequency(long frequency)
        {
            Frequency = frequency;
        }

        public unsafe void StartRadio()
        {
            _received = 0;
            _clock.Restart();
            IsPlaying = true;
            ((IFrontendController)_frontEnd).Start(SamplesAvailable);
        }

        public void StopRadio()
        {
            ((IFrontendController)_frontEnd).Stop();
            // Like the host, StopRadio returns once the stream has ended: the plug-in replaces or
            // closes its file right after.
            _streamThread?.Join();
            IsPlaying = false;
        }

        public void RegisterFrontControl(Control control, PluginPosition position)
        {
            control.Dock = position == PluginPosition.Left ? DockStyle.Left : DockStyle.Right;
            control.Width = 600;
            Controls.Add(control);
        }

        private unsafe void SamplesAvailable(object sender, Complex* buffer, int length)
        {
            _streamThread = Thread.CurrentThread;
            var power = 0.0;
            for (var i = 0; i < length; i++)
            {
                power += buffer[i].Real * buffer[i].Real + buffer[i].Imag * buffer[i].Imag;
            }
            _received += length;
            var text = string.Format("WAV player host: {0} Hz, {1} samples, mean power {2:0.0} dBFS", _frequency, _received, 10 * Math.Log10(power / length + 1e-30));
            BeginInvoke((MethodInvoker)(() => Text = text));
            // The host takes the samples at the file's rate, as its audio output would.
            var due = (long)(_received * 1000 / ((IIQStreamController)_frontEnd).Samplerate) - _clock.ElapsedMilliseconds;
            if (due > 0)
            {
                Thread.Sleep((int)due);
            }
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm());
        }
    }
}
