// Stand-in for the host radio program's SDRSharp.Radio library, which can't be had here: a small
// working replacement with only the members that AstroSpy and the WAV player call. The FFT itself
// is handed on to MathNet.Numerics; settings live in the running program's own .config file.
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace SDRSharp.Radio
{
    /// <summary>
    /// This stub's Complex holds only the two float fields and a cast from float; the library's
    /// type also has arithmetic operators and methods such as Modulus.
    /// </summary>
    public struct Complex
    {
        public float Real;
        public float Imag;

        public static explicit operator Complex(float real)
        {
            return new Complex { Real = real };
        }
    }

    public unsafe delegate void SamplesAvailableDelegate(object sender, Complex* data, int length);

    public enum DetectorType
    {
        NFM,
        WFM,
        AM,
        DSB,
        LSB,
        USB,
        RAW
    }

    public enum WindowType
    {
        Hamming,
        BlackmanHarris7
    }

    /// <summary>Unmanaged, zeroed memory of Length elements.</summary>
    public sealed unsafe class UnsafeBuffer : IDisposable
    {
        private IntPtr _memory;

        public int Length { get; private set; }

        public static UnsafeBuffer Create(int length, int sizeOfElement)
        {
            var buffer = new UnsafeBuffer { Length = length, _memory = Marshal.AllocHGlobal(length * sizeOfElement) };
            for (var i = 0; i < length * sizeOfElement; i++)
            {
                ((byte*)buffer._memory)[i] = 0;
            }
            return buffer;
        }

        public static implicit operator void*(UnsafeBuffer buffer)
        {
            return (void*)buffer._memory;
        }

        public static explicit operator float*(UnsafeBuffer buffer)
        {
            return (float*)buffer._memory;
        }

        public static explicit operator Complex*(UnsafeBuffer buffer)
        {
            return (Complex*)buffer._memory;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_memory);
            _memory = IntPtr.Zero;
        }
    }

    public static class FilterBuilder
    {
        public static float[] MakeWindow(WindowType type, int length)
        {
            // Cosine-sum windows: Hamming has two terms, the 7-term Blackman-Harris seven.
            var a = type == WindowType.Hamming
                ? new[] { 0.54, 0.46 }
                : new[] { 0.27105140069342, 0.43329793923448, 0.21812299954311, 0.06592544638803, 0.01081174209837, 0.00077658482522, 0.00001388721735 };
            var window = new float[length];
            for (var n = 0; n < length; n++)
            {
                var sum = 0.0;
                for (var k = 0; k < a.Length; k++)
                {
                    sum += (k % 2 == 0 ? 1 : -1) * a[k] * Math.Cos(2.0 * Math.PI * k * n / (length - 1));
                }
                window[n] = (float)sum;
            }
            return window;
        }

        /// <summary>The dB to add to an unscaled FFT power so that a full-scale tone reads 0 dBFS.</summary>
        public static float GetDBFSCompensation(float[] window)
        {
            return (float)(-20.0 * Math.Log10(window.Sum()));
        }
    }

    public static unsafe class Fourier
    {
        public static void ForwardTransform(Complex* buffer, int length, bool rearrange)
        {
            var samples = new Complex32[length];
            for (var i = 0; i < length; i++)
            {
                samples[i] = new Complex32(buffer[i].Real, buffer[i].Imag);
            }
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(samples, FourierOptions.NoScaling);
            // With rearrange the two halves swap places, so the lowest frequency comes first.
            var shift = rearrange ? length / 2 : 0;
            for (var i = 0; i < length; i++)
            {
                var value = samples[(i + shift) % length];
                buffer[i].Real = value.Real;
                buffer[i].Imag = value.Imaginary;
            }
        }

        public static void SpectrumPower(Complex* source, float* destination, int length, float offset)
        {
            for (var i = 0; i < length; i++)
            {
                var power = (double)source[i].Real * source[i].Real + (double)source[i].Imag * source[i].Imag;
                destination[i] = (float)(10.0 * Math.Log10(power + 1e-30)) + offset;
            }
        }

        public static void ApplyFFTWindow(Complex* buffer, float* window, int length)
        {
            for (var i = 0; i < length; i++)
            {
                buffer[i].Real *= window[i];
                buffer[i].Imag *= window[i];
            }
        }
    }

    /// <summary>Settings are the appSettings of the running program's .config file.</summary>
    public static unsafe class Utils
    {
        private static readonly Configuration _configuration = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
            ConfigurationUserLevel.None);

        private static string GetSetting(string name)
        {
            lock (_configuration)
            {
                return _configuration.AppSettings.Settings[name]?.Value;
            }
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            return int.TryParse(GetSetting(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        public static double GetDoubleSetting(string name, double defaultValue)
        {
            return double.TryParse(GetSetting(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        public static bool GetBooleanSetting(string name)
        {
            return bool.TryParse(GetSetting(name), out var value) && value;
        }

        public static string GetStringSetting(string name, string defaultValue)
        {
            return GetSetting(name) ?? defaultValue;
        }

        public static int[] GetIntArraySetting(string name, int[] defaultValue)
        {
            try
            {
                return GetSetting(name).Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static void SaveSetting(string name, object value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (_configuration)
            {
                var settings = _configuration.AppSettings.Settings;
                settings.Remove(name);
                settings.Add(name, text);
                _configuration.Save(ConfigurationSaveMode.Modified);
            }
        }

        public static string IntArrayToString(int[] values)
        {
            return string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        public static void Memcpy(void* destination, void* source, int length)
        {
            Buffer.MemoryCopy(source, destination, length, length);
        }
    }
}
