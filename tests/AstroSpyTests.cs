/*
 * Exercises AstroSpy's MainForm end to end on Ui's window thread. Open writes a 2 MHz
 * single-channel 16-bit WAV holding a tone at an eighth of the rate plus faint noise, points the
 * RECEIVER_WAV environment variable at it, stores an integration time of 0 and an RF gain of 5,
 * and shows a new form. Close disposes the form after each test. Tests press buttons and set
 * controls through the form's private fields, then read its unmanaged power buffers or the
 * spectrum analyzer's status line. NextLine clears that status line and pumps messages until the
 * form writes it again, so successive calls step through successive updates.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using AstroSpy;
using SDRSharp.FrontEnds.Airspy;
using SDRSharp.PanView;
using SDRSharp.Radio;
using Telerik.WinControls.UI;
using Xunit;

namespace Tests
{
    public class AstroSpyTests
    {
        private const int Rate = 2000000;

        // A tone at Rate/8 lands on the upper-half bin 16384 - 4096 of the 32768-point FFT.
        private const int ToneBin = 12288;

        private MainForm _form;

        private void WithForm(Action test) => Ui.Run(Open, test, Close);

        private void Open()
        {
            // A fixed seed gives the same noise on every run, so levels compared within a test
            // come from the same samples.
            var noise = new Random(7);
            // 131072 frames at 2 MHz is about 66 ms of signal: a tone of amplitude 0.3 with noise
            // of at most ±0.005 on top.
            Environment.SetEnvironmentVariable("RECEIVER_WAV", Ui.WriteWav("receiver.wav", Rate, 1, 16, false,
                (i, c) => 0.3 * Math.Sin(2 * Math.PI * i / 8.0) + 0.01 * (noise.NextDouble() - 0.5), 131072));
            // The form reads its settings when it is built, as the last test checks, so these must
            // be stored before new MainForm().
            Utils.SaveSetting("core.integrationTime", 0);
            Utils.SaveSetting("core.rfGain", 5);
            _form = new MainForm();
            _form.Show();
        }

        private void Close()
        {
            // A shown form is disposed by its own Close, and one test closes the form itself, so
            // Close is skipped once that has happened.
            if (!_form.IsDisposed)
            {
                _form.Close();
            }
            _form.Dispose();
        }

        private T Get<T>(string name) => Ui.Field<T>(_form, name);

        /// <summary>
        /// Copies 16384 floats out of the form's unmanaged _powerBuffer, so the array is a snapshot
        /// that later spectra do not change.
        /// </summary>
        private float[] Power => Ui.Floats(_form, "_powerBuffer", 16384);

        private string NextLine()
        {
            var analyzer = Get<SpectrumAnalyzer>("spectrumAnalyzer");
            analyzer.StatusText = null;
            // Pump fails the test with "timed out" if no status line arrives within its default 15
            // seconds.
            Ui.Pump(() => analyzer.StatusText != null);
            return analyzer.StatusText;
        }

        private static float Dbfs(string status)
        {
            // The status must have exactly four decimals. For example, "Average Power: -42.1234
            // dBFS" splits on spaces into four words, and the third gives -42.1234, parsed with a
            // dot whatever the machine's culture.
            Assert.Matches(@"^Average Power: -?\d+\.\d{4} dBFS$", status);
            return float.Parse(status.Split(' ')[2], CultureInfo.InvariantCulture);
        }

        private void Click(string button)
        {
            Get<RadButton>(button).PerformClick();
        }

        [Fact]
        public void PlayShowsTheSpectrumOfTheFileWithTheCentreNotched_AndStopReleasesTheReceiver() => WithForm(() =>
        {
            Click("playStopButton");
            NextLine();
            Click("playStopButton");
            // Stop must drop the receiver object, not only pause it.
            Assert.Null(Get<AirspyDevice>("_device"));

            var power = Power;
            // The strongest bin of the last spectrum must be the tone's bin.
            Assert.Equal(ToneBin, Array.IndexOf(power, power.Max()));
            // The centre of the kept span, 1638 + 13107 / 2, takes the value 10 bins below it.
            Assert.All(Enumerable.Range(8186, 10), i => Assert.Equal(power[8181], power[i]));
            var status = Get<SpectrumAnalyzer>("spectrumAnalyzer").StatusText;
            // The reported average must equal the mean of the 13107 kept bins from 1638 through
            // 14744, to two decimal places.
            Assert.Equal(power.Skip(1638).Take(13107).Average(), Dbfs(status), 2);
        });

        [Fact]
        public void PlayWithoutAReceiverShowsTheErrorAndStaysStopped() => WithForm(() =>
        {
            // With the variable cleared there is no receiver to open, so Play must show an error
            // box. AnswerNextDialog with no path closes that box and records its caption.
            Environment.SetEnvironmentVariable("RECEIVER_WAV", null);
            string caption = null;
            Ui.AnswerNextDialog(null, dialog => caption = dialog.Text);
            Click("playStopButton");
            Assert.Equal("Error", caption);
            Assert.Null(Get<AirspyDevice>("_device"));
        });

        [Fact]
        public void RfGainChangesTheReceiversGainWhileRunning() => WithForm(() =>
        {
            Click("playStopButton");
            NextLine();
            // This line already comes from the receiver at gain 5.
            var before = Dbfs(NextLine());
            Get<RadTrackBar>("rfGainTrackBar").Value = 15;
            Assert.Equal("15", Get<RadLabel>("rfGainLabel").Text);
            // One more line is dropped, so the compared line comes from after the gain change took
            // effect.
            NextLine();
            // Raising the gain from 5 to 15 must lift the average power by 10 dB, give or take
            // 0.5.
            Assert.InRange(Dbfs(NextLine()) - before, 9.5, 10.5);
        });

        [Fact]
        public void MinAndMaxYSnapToTensKeepTenApartAndRescaleThePlot() => WithForm(() =>
        {
            var analyzer = Get<SpectrumAnalyzer>("spectrumAnalyzer");
            var min = Get<RadSpinEditor>("minYNumericUpDown");
            var max = Get<RadSpinEditor>("maxYNumericUpDown");
            // Setting max to -25 snaps it up to -20, and min's Maximum follows to -30, ten below
            // it.
            max.Value = -25;
            Assert.Equal(-20, max.Value);
            Assert.Equal(-30, min.Maximum);
            // Min -45 snaps up to -40, and max's Minimum becomes -30, ten above it. The plot then
            // runs from DisplayOffset -20 over a DisplayRange of 20, which is max minus min.
            min.Value = -45;
            Assert.Equal(-40, min.Value);
            Assert.Equal(-30, max.Minimum);
            Assert.Equal(-20, analyzer.DisplayOffset);
            Assert.Equal(20, analyzer.DisplayRange);
        });

        [Fact]
        public void StyleSetsTheAnalyzersStyle() => WithForm(() =>
        {
            // Entry 3 of the style list must map to SpectrumStyle.OldSchool.
            Get<RadDropDownList>("displayStyleComboBox").SelectedIndex = 3;
            Assert.Equal(SpectrumStyle.OldSchool, Get<SpectrumAnalyzer>("spectrumAnalyzer").SpectrumStyle);
        });

        [Fact]
        public void IntegrationTimeZeroShowsEachLineAndAnotherValueAverages() => WithForm(() =>
        {
            Click("playStopButton");
            NextLine();
            Click("playStopButton");
            // At integration time 0 the shown spectrum is simply the last partial one.
            Assert.Equal(Ui.Floats(_form, "_partialPowerBuffer", 16384), Power);

            // With integration time 5, several lines are averaged: the count must lie in 2 to 500,
            // and the average must differ from the last partial line.
            Get<RadSpinEditor>("integTimeNumericUpDown").Value = 5;
            Click("playStopButton");
            NextLine();
            NextLine();
            Click("playStopButton");
            Assert.InRange(Get<int>("_lineCount"), 2, 500);
            Assert.NotEqual(Ui.Floats(_form, "_partialPowerBuffer", 16384), Power);
        });

        [Fact]
        public void CsvRowsRunFromTheLowerEdgeUpAndTheScreenshotIsAPng() => WithForm(() =>
        {
            Click("playStopButton");
            NextLine();
            var csv = Path.Combine(Path.GetTempPath(), "astrospy.csv");
            double[][] SaveCsv()
            {
                File.Delete(csv);
                Ui.AnswerNextDialog(csv);
                Click("saveCSVButton");
                // Each row is "frequency,level", parsed with a dot as the decimal mark.
                return File.ReadAllLines(csv).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            }
            var rows = SaveCsv();
            // One row per kept bin: 13107 rows, which the next two asserts show start at
            // 1419600000 Hz and rise 800000 / 13107, about 61.04 Hz, per row.
            Assert.Equal(13107, rows.Length);
            Assert.Equal(1419600000, rows[0][0]);
            Assert.Equal(800000.0 / 13107, rows[1][0] - rows[0][0], 3);
            // Rows start at bin 1638, so the tone's row is ToneBin - 1638, that is 10650.
            Assert.Equal(ToneBin - 1638, Array.FindIndex(rows, r => r[1] == rows.Max(m => m[1])));
            // After Stop the receiver is released, and the last spectrum still saves on the same band.
            Click("playStopButton");
            Assert.Equal(rows.Select(r => r[0]), SaveCsv().Select(r => r[0]));

            var png = Path.Combine(Path.GetTempPath(), "astrospy.png");
            File.Delete(png);
            Ui.AnswerNextDialog(png);
            // The button name is spelt as the form's field.
            Click("sceenshotButton");
            using (var image = Image.FromFile(png))
            {
                // The PNG must be exactly the analyzer control's size.
                Assert.Equal(Get<SpectrumAnalyzer>("spectrumAnalyzer").Size, image.Size);
            }
        });

        [Fact]
        public void ClosingSavesTheSettingsAndTheNextStartReadsThemBack() => WithForm(() =>
        {
            Get<RadSpinEditor>("integTimeNumericUpDown").Value = 7;
            Get<RadSpinEditor>("minYNumericUpDown").Value = -60;
            Get<RadSpinEditor>("maxYNumericUpDown").Value = -20;
            Get<RadTrackBar>("rfGainTrackBar").Value = 12;
            Get<RadDropDownList>("displayStyleComboBox").SelectedIndex = 2;
            // The form's bounds must also survive a restart.
            _form.Bounds = new Rectangle(30, 40, 1000, 810);
            _form.Close();

            // A second form built after closing the first must show every value set above.
            using (var next = new MainForm())
            {
                next.Show();
                Assert.Equal(7, Ui.Field<RadSpinEditor>(next, "integTimeNumericUpDown").Value);
                Assert.Equal(-60, Ui.Field<RadSpinEditor>(next, "minYNumericUpDown").Value);
                Assert.Equal(-20, Ui.Field<RadSpinEditor>(next, "maxYNumericUpDown").Value);
                Assert.Equal(12, Ui.Field<RadTrackBar>(next, "rfGainTrackBar").Value);
                Assert.Equal(2, Ui.Field<RadDropDownList>(next, "displayStyleComboBox").SelectedIndex);
                Assert.Equal(new Rectangle(30, 40, 1000, 810), next.Bounds);
                next.Close();
            }
        });
    }
}
