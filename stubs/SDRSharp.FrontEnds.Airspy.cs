// Stand-in for the real-sampling receiver's driver (SDRSharp.FrontEnds.Airspy): no device is
// rebuilt here. It plays the 16-bit mono PCM WAV file named by the environment variable
// RECEIVER_WAV, looped, at the file's own rate, which is its SampleRate.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SDRSharp.FrontEnds.Airspy
{
    public enum AirspyGainMode
    {
        Linearity
    }

    public unsafe class RealSamplesEventArgs : EventArgs
    {
        public float* Buffer { get; set; }
        public int Length { get; set; }
    }

    public sealed unsafe class AirspyDevice : IDisposable
    {
        private const int BufferLength = 65536;

        private readonly short[] _samples;
        private Thread _thread;
        private volatile bool _running;

        public AirspyDevice(bool useDefaultSettings)
        {
            var path = Environment.GetEnvironmentVariable("RECEIVER_WAV");
            if (string.IsNullOrEmpty(path))
            {
                throw new ApplicationException("No receiver found: set RECEIVER_WAV to a 16-bit mono WAV file.");
            }
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    {
                        throw new InvalidDataException("not a RIFF file");
                    }
                    reader.ReadBytes(8);
                    while (_samples == null)
                    {
                        var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        var size = reader.ReadInt32();
                        var body = reader.ReadBytes(size + (size & 1));
                        if (id == "fmt ")
                        {
                            if (BitConverter.ToInt16(body, 0) != 1 || BitConverter.ToInt16(body, 2) != 1 || BitConverter.ToInt16(body, 14) != 16)
                            {
                                throw new InvalidDataException("not 16-bit mono PCM");
                            }
                            SampleRate = BitConverter.ToUInt32(body, 4);
                        }
                        else if (id == "data")
                        {
                            _samples = new short[size / 2];
                            System.Buffer.BlockCopy(body, 0, _samples, 0, size / 2 * 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("The receiver can't read " + path + ": " + ex.Message, ex);
            }
            if (SampleRate == 0 || _samples.Length == 0)
            {
                throw new ApplicationException("The receiver can't read " + path + ": no samples.");
            }
        }

        public event EventHandler<RealSamplesEventArgs> RealSamplesAvailable;

        public AirspyGainMode GainMode { get; set; }

        /// <summary>Gain in dB applied to the samples.</summary>
        public byte LinearityGain { get; set; }

        /// <summary>
        /// Frequency, GainMode, UsePacking and BiasTeeEnabled are only stored in this stub and
        /// change nothing, whereas the device driver retunes or reconfigures the receiver when they
        /// are set.
        /// </summary>
        public uint Frequency { get; set; }

        public uint SampleRate { get; private set; }

        public bool UsePacking { get; set; }

        public bool BiasTeeEnabled { get; set; }

        public void Start()
        {
            _running = true;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            var buffer = new float[BufferLength];
            var clock = Stopwatch.StartNew();
            long position = 0;
            for (long sent = 0; _running; sent += BufferLength)
            {
                // This stub reads LinearityGain as dB, so 20 multiplies the samples by 10; the
                // device takes it as a linearity-gain step, not a dB value.
                var scale = (float)Math.Pow(10.0, LinearityGain / 20.0) / 32768f;
                for (var i = 0; i < BufferLength; i++)
                {
                    buffer[i] = _samples[position] * scale;
                    position = (position + 1) % _samples.Length;
                }
                // Each buffer leaves when the file's rate says it is due.
                var due = (int)((sent + BufferLength) * 1000 / SampleRate - clock.ElapsedMilliseconds);
                if (due > 0)
                {
                    Thread.Sleep(due);
                }
                fixed (float* pointer = buffer)
                {
                    RealSamplesAvailable?.Invoke(this, new RealSamplesEventArgs { Buffer = pointer, Length = BufferLength });
                }
            }
        }
    }
}
