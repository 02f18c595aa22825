/*
 * Checks two SDRSharp.Radio parts the programs rely on: the window, FFT and dB chain that turns IQ
 * samples into power per bin, and the Utils settings kept in the application's config file.
 */
using System;
using System.IO;
using System.Linq;
using SDRSharp.Radio;
using Xunit;

namespace Tests
{
    public unsafe class RadioTests
    {
        [Fact]
        public void AFullScaleToneReadsZeroDbfsInItsBin()
        {
            const int length = 1024;
            var hamming = FilterBuilder.MakeWindow(WindowType.Hamming, length);
            // The Hamming window starts at 0.08 and peaks at 1, and Blackman-Harris 7 also peaks
            // at 1.
            Assert.Equal(0.08f, hamming[0], 4);
            Assert.Equal(1.0f, hamming.Max(), 3);
            Assert.Equal(1.0f, FilterBuilder.MakeWindow(WindowType.BlackmanHarris7, length).Max(), 3);

            // The same tone is analysed with and without rearranging the FFT output.
            foreach (var rearrange in new[] { false, true })
            {
                var buffer = UnsafeBuffer.Create(length, sizeof(Complex));
                var power = UnsafeBuffer.Create(length, sizeof(float));
                var samples = (Complex*)buffer;
                for (var i = 0; i < length; i++)
                {
                    // A complex tone of exactly 100 cycles per 1024 samples, at full scale, so all
                    // its power falls in one bin.
                    samples[i].Real = (float)Math.Cos(2 * Math.PI * 100 * i / length);
                    samples[i].Imag = (float)Math.Sin(2 * Math.PI * 100 * i / length);
                }
                fixed (float* window = hamming)
                {
                    Fourier.ApplyFFTWindow(samples, window, length);
                }
                Fourier.ForwardTransform(samples, length, rearrange);
                Fourier.SpectrumPower(samples, (float*)power, length, FilterBuilder.GetDBFSCompensation(hamming));
                var levels = Enumerable.Range(0, length).Select(i => ((float*)power)[i]).ToArray();
                // Without rearranging the tone sits in bin 100; rearranging moves it up by half
                // the length, to 612.
                Assert.Equal(rearrange ? length / 2 + 100 : 100, Array.IndexOf(levels, levels.Max()));
                // The window's dBFS compensation brings a full-scale tone to 0 dB within 0.01.
                Assert.Equal(0, levels.Max(), 2);
                // Two hundred bins away, the windowed leakage must be more than 40 dB down.
                Assert.True(levels[300] < -40);
                buffer.Dispose();
                power.Dispose();
            }
        }

        [Fact]
        public void SettingsAreWrittenToTheConfigFileAtOnceAndReadBack()
        {
            Utils.SaveSetting("test.bounds", Utils.IntArrayToString(new[] { 1, -2, 3 }));
            Utils.SaveSetting("test.ratio", 0.5);
            // SaveSetting must write to the config file at once, with the int array stored as
            // "1,-2,3".
            Assert.Contains("key=\"test.bounds\" value=\"1,-2,3\"", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            Assert.Equal(new[] { 1, -2, 3 }, Utils.GetIntArraySetting("test.bounds", null));
            Assert.Equal(0.5, Utils.GetDoubleSetting("test.ratio", 0));
            // A value that is not a single integer gives the default, here 4. A missing key gives
            // the string default, and false for a boolean.
            Assert.Equal(4, Utils.GetIntSetting("test.bounds", 4));
            Assert.Equal("x", Utils.GetStringSetting("test.missing", "x"));
            Assert.False(Utils.GetBooleanSetting("test.missing"));
        }
    }
}
