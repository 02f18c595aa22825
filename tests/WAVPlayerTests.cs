/*
 * Drives the WAVPlayer example's HostForm and its WAVFileIO front end, with the waterfall panel
 * and the settings panel, on Ui's window thread. Open writes a 192 kHz 16-bit IQ recording of a
 * complex tone whose name holds a frequency and a time, stores player settings that point at it,
 * and Start shows a new HostForm. Start then pumps until the panel is visible, the background
 * image build is idle and a spectrum line exists. Private parts are reached through _frontEnd,
 * then _waterfallPanel, then waterfall, and mouse input is raised by calling Control's protected
 * On… handlers on the waterfall directly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SDRSharp.PanView;
using SDRSharp.Radio;
using SDRSharp.WAVPlayer;
using SDRSharp.WAVPlayer.Example;
using Xunit;

namespace Tests
{
    public class WAVPlayerTests
    {
        private const int Rate = 192000;
        private string _path;
        private HostForm _host;

        private void WithHost(Action test) => Ui.Run(Open, test, Close);

        private void Open()
        {
            // A tone at Rate/8 above the centre for 100000 IQ samples.
            _path = Ui.WriteWav("rec_100.5MHz_123456z.wav", Rate, 2, 16, false,
                (i, c) => 0.5 * (c == 0 ? Math.Cos(Math.PI * i / 4) : Math.Sin(Math.PI * i / 4)), 100000);
            // HostForm reads these settings when it starts, so they must be stored before Start.
            Utils.SaveSetting("FilePlayerLastFileName", _path);
            Utils.SaveSetting("FilePlayerLoopEnabled", false);
            Utils.SaveSetting("FilePlayerPositionWaterfall", 2);
            Utils.SaveSetting("FilePlayerWaterfallResolution", 1024);
            foreach (var name in new[] { "FilePlayerEnableFrequencyControl", "FilePlayerHideFrequencyCursors", "FilePlayerShowRealTime" })
            {
                Utils.SaveSetting(name, false);
            }
            Start();
        }

        private void Close()
        {
            if (!_host.IsDisposed)
            {
                // Close alone disposes a shown form, and tests that close the host themselves
                // leave it already disposed.
                _host.Close();
            }
        }

        private WAVFileIO Player => Ui.Field<WAVFileIO>(_host, "_frontEnd");

        private WaterfallPanel Panel => Ui.Field<WaterfallPanel>(Player, "_waterfallPanel");

        private Waterfall Waterfall => Ui.Field<Waterfall>(Panel, "waterfall");

        private void Start()
        {
            _host = new HostForm();
            _host.Show();
            // The waterfall is built by a BackgroundWorker, so tests begin only once it is idle
            // and a spectrum line exists.
            Ui.Pump(() => Panel.Visible && !Ui.Field<BackgroundWorker>(Player, "_imageCalculateProcess").IsBusy && Ui.Field<UnsafeBuffer>(Panel, "_spectrumBuffer") != null);
        }

        private void Mouse(string action, MouseButtons button, int x, int y)
        {
            // Calls Control's protected handler, such as OnMouseDown, so the waterfall reacts as
            // if the mouse had acted, with a click count of 1 and no wheel delta.
            typeof(Control).GetMethod("On" + action, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Waterfall, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        private void Click(MouseButtons button, int x, int y)
        {
            // The same order of events that a real click produces.
            Mouse("MouseMove", MouseButtons.None, x, y);
            Mouse("MouseDown", button, x, y);
            Mouse("MouseUp", button, x, y);
            Mouse("MouseClick", button, x, y);
        }

        [Fact]
        public void LoadReopensTheLastFileWithFrequencyAndStartTimeFromItsName() => WithHost(() =>
        {
            Assert.Equal("rec_100.5MHz_123456z.wav", Player.FileName);
            // "100.5MHz" in the name gives 100500000 Hz, and "123456z" gives 12:34:56.
            Assert.Equal(100500000, _host.Frequency);
            Assert.Equal(new TimeSpan(12, 34, 56), Player.StartFileTime.TimeOfDay);
            Assert.Equal(100000, Player.FileLength);
            Assert.Equal(Rate, Player.Samplerate);
        });

        [Fact]
        public unsafe void TheWaterfallShowsTheToneAndIsRebuiltAtANewResolution() => WithHost(() =>
        {
            Assert.Equal(1024, Ui.Field<int>(Panel, "_fftSize"));
            Player.FFTResolution = 512;
            // The rebuild happens in the background, so the test waits for the new size and for
            // the build to finish.
            Ui.Pump(() => Ui.Field<int>(Panel, "_fftSize") == 512 && !Player.ImageCalculate);
            var line = (float*)Ui.Field<UnsafeBuffer>(Panel, "_spectrumBuffer");
            var peak = 0;
            for (var i = 0; i < 512; i++)
            {
                peak = line[i] > line[peak] ? i : peak;
            }
            // The rearranged FFT puts the centre at 256; Rate/8 is 64 bins above it.
            Assert.Equal(256 + 64, peak);

            // A change made during a build leaves that build's rows at the width they were made with.
            Player.FFTResolution = 4096;
            Ui.Pump(() => Player.ImageCalculate);
            Player.FFTResolution = 1024;
            Ui.Pump(() => !Player.ImageCalculate);
            Assert.Equal(4096, Ui.Field<int>(Panel, "_fftSize"));
        });

        private int Received()
        {
            var match = System.Text.RegularExpressions.Regex.Match(_host.Text, @"(\d+) samples");
            // The host's title shows a running count of samples received; with no count yet this
            // gives 0.
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        [Fact]
        public void PlayFeedsTheHostAndStopsAtTheEndUnlessLooping() => WithHost(() =>
        {
            Player.Command = "Play";
            Ui.Pump(() => _host.IsPlaying);
            // Without looping, play runs to the end of the file, stops, and resets the position to
            // 0.
            Ui.Pump(() => !_host.IsPlaying && Player.CurrentPosition == 0);
            // The host must have received at least the whole 100000-sample file and no more than
            // six blocks of 32768.
            Assert.InRange(Received(), 100000, 6 * 32768);

            Player.LoopEnable = true;
            Player.Command = "Play";
            // More than 163840 samples from a 100000-sample file shows that playback wrapped.
            Ui.Pump(() => Received() > 5 * 32768);
            Assert.True(_host.IsPlaying);
            Assert.Contains("100500000 Hz", _host.Text);
            // Amplitude 0.5 gives 20·log10(0.5) ≈ -6.02 dB, shown as -6.0.
            Assert.Contains("mean power -6.0 dBFS", _host.Text);
            Player.Command = "Stop";
            Ui.Pump(() => !_host.IsPlaying && Player.CurrentPosition == 0);
        });

        [Fact]
        public void AClickSeeksADragSelectsALoopAndARightClickRestoresTheFile() => WithHost(() =>
        {
            var height = Waterfall.Height;
            Click(MouseButtons.Left, 100, height / 2);
            // Half the height seeks to half of the 100000 samples, within the samples covered by
            // one pixel row.
            Assert.Equal(100000 / 2, Player.SeekPosition, 100000.0 / height);

            Mouse("MouseMove", MouseButtons.None, 100, height / 4);
            Mouse("MouseDown", MouseButtons.Left, 100, height / 4);
            Mouse("MouseMove", MouseButtons.Left, 100, height / 2);
            Mouse("MouseUp", MouseButtons.Left, 100, height / 2);
            // A drag from a quarter to half the height sets the loop to about samples 25000
            // through 50000.
            Assert.Equal(100000 / 4, Player.LoopStartPosition, 100000.0 / height);
            Assert.Equal(100000 / 2, Player.LoopEndPosition, 100000.0 / height);
            Ui.Pump(() => Player.Command == "None" && !Player.ImageCalculate);

            Click(MouseButtons.Right, 100, 10);
            // A right click resets the loop to the whole file.
            Assert.Equal(0, Player.LoopStartPosition);
            Assert.Equal(100000, Player.LoopEndPosition);
        });

        [Fact]
        public void FrequencyControlTunesTheHostToTheClickedFrequency() => WithHost(() =>
        {
            Player.FrequencyControlEnabled = true;
            // Turning frequency control on makes the waterfall track the mouse.
            Ui.Pump(() => Waterfall.EnableHotTracking);
            Click(MouseButtons.Left, 150, 20);
            Assert.Equal(Waterfall.PointToFrequency(150), _host.Frequency);
            Assert.NotEqual(100500000, _host.Frequency);

            // With the cursors hidden the waterfall itself does not tune: the click does, snapped to the host's step.
            _host.SnapToGrid = true;
            _host.StepSize = 12500;
            Player.HideFrequencyCursors = true;
            Ui.Pump(() => !Waterfall.EnableHotTracking && Player.SnapToGrid && Player.StepSize == 12500);
            Click(MouseButtons.Left, 250, 20);
            // The clicked frequency is rounded to the nearest multiple of 12500. For example,
            // 100506300 / 12500 = 8040.504, which rounds to 8041 and gives 100512500.
            Assert.Equal((long)Math.Round(Waterfall.PointToFrequency(250) / 12500.0) * 12500, _host.Frequency);
        });

        [Fact]
        public void TheSettingsDialogSetsThePlayerAndClosingSavesItForTheNextStart() => WithHost(() =>
        {
            var settings = Ui.Field<PlayerSettings>(Player, "_settingsPanel");
            Ui.Field<CheckBox>(settings, "loopCheckBox").Checked = true;
            Ui.Field<CheckBox>(settings, "realTimeCheckBox").Checked = true;
            Ui.Field<CheckBox>(settings, "showFrequencyCheckBox").Checked = true;
            Ui.Field<CheckBox>(settings, "hideCursorsCheckBox").Checked = true;
            Ui.Field<ComboBox>(settings, "resolutionComboBox").SelectedItem = "2048";
            Ui.Field<NumericUpDown>(settings, "contrastNumericUpDown").Value = 12;
            Ui.Field<ComboBox>(settings, "pluginPositionComboBox").SelectedIndex = 1;
            // Position entry 1 must map to WaterfallPosition 3, which after the restart docks the
            // panel on the right.
            Assert.Equal(3, Player.WaterfallPosition);
            Assert.True(Player.NeedUpdateImage);
            // Closing stores the settings, and Start builds a fresh host that must read them all
            // back.
            _host.Close();

            Start();
            Assert.True(Player.LoopEnable && Player.RealTime && Player.FrequencyControlEnabled && Player.HideFrequencyCursors);
            Assert.Equal(2048, Player.FFTResolution);
            Assert.Equal(12, Player.Contrast);
            Assert.Equal(DockStyle.Right, Panel.Dock);
        });

        [Fact]
        public void FrequencyAndStartTimeAreReadFromTheName() => WithHost(() =>
        {
            var dialog = Ui.Field<OpenFileDialog>(Player, "_openFileDialog");
            // ProcessFile opens the file named in the dialog, as choosing it would.
            var process = typeof(WAVFileIO).GetMethod("ProcessFile", BindingFlags.Instance | BindingFlags.NonPublic);
            // A ten-digit run with no dot is no time: the file still opens.
            foreach (var name in new[] { "a_7,040kHz_12-30-45.wav", "b_145800000Hz_083015.250.wav", "d_1700000000.wav", "hz_c.wav" })
            {
                dialog.FileName = Path.Combine(Path.GetDirectoryName(_path), name);
                File.Copy(_path, dialog.FileName, true);
                // Any message box opened while a file loads is closed; disposal stops the wait
                // when none opens.
                using (Ui.AnswerNextDialog(null))
                {
                    process.Invoke(Player, null);
                }
                // "7,040kHz" must give 7040, and "083015.250" 08:30:15. A name with no usable
                // frequency or time gives 0 Hz and midnight.
                var expected = name[0] == 'a' ? (7040L, new TimeSpan(12, 30, 45)) : name[0] == 'b' ? (145800000L, new TimeSpan(8, 30, 15)) : (0L, TimeSpan.Zero);
                Assert.Equal((name, expected), (Player.FileName, (_host.Frequency, Player.StartFileTime.TimeOfDay)));
            }
            // After the last name the whole start time is zero, not just its time of day.
            Assert.Equal(0, Player.StartFileTime.Ticks);
        });
    }
}
