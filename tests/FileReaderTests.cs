/*
 * Checks SDRSharp.WAVPlayer's FileReader on WAV and RF64 files written by Ui.WriteWav. It covers
 * the header fields, conversion of each sample width to IQ within ±1, the I/Q swap, looping, zero
 * padding at the end, positioned reads and the refusal of unsupported files. Read copies samples
 * out of an unmanaged buffer, taking them either at the play position through Read or at a given
 * position through CustomRead.
 */
using System;
using System.IO;
using SDRSharp.Radio;
using SDRSharp.WAVPlayer;
using Xunit;

namespace Tests
{
    public unsafe class FileReaderTests
    {
        // I runs up and Q down in steps of 1/8, so every sample is exact at every width.
        private static double Value(int i, int c) => (c == 0 ? 1 : -1) * ((i % 8) - 4) / 8.0;

        private static FileReader Open(string path)
        {
            var reader = new FileReader();
            reader.Open(path);
            return reader;
        }

        private static Complex[] Read(FileReader reader, int length, long? position = null, bool swap = false)
        {
            // The reader writes into unmanaged memory, so the samples are copied into a managed
            // array before the buffer is freed.
            var buffer = UnsafeBuffer.Create(length, sizeof(Complex));
            if (position.HasValue)
                reader.CustomRead((Complex*)buffer, length, position.Value, swap);
            else
                reader.Read((Complex*)buffer, length, swap);
            var samples = new Complex[length];
            for (var i = 0; i < length; i++)
                samples[i] = ((Complex*)buffer)[i];
            buffer.Dispose();
            return samples;
        }

        [Theory]
        [InlineData(8, false, false)]
        [InlineData(16, false, false)]
        [InlineData(24, false, true)]
        [InlineData(32, false, false)]
        [InlineData(32, true, true)]
        public void EachSampleWidthAndContainerReadsAsIQInPlusMinusOne(int bits, bool isFloat, bool rf64)
        {
            // The 24-bit and 32-bit float cases are written as RF64, the rest as plain WAV.
            using (var reader = Open(Ui.WriteWav("width.wav", 8000, 2, bits, isFloat, Value, 20, rf64)))
            {
                Assert.Equal(rf64 ? FileFormat.RF64 : FileFormat.Wav, reader.WavFileFormat);
                Assert.Equal(8000, reader.SampleRate);
                Assert.Equal(bits, reader.BitsPerSample);
                Assert.Equal(20, reader.Length);
                var samples = Read(reader, 10);
                var swapped = Read(reader, 1, 3, true)[0];
                // WriteWav stores 8-bit samples with only 127 steps per unit, so they get a looser
                // tolerance.
                var tolerance = bits == 8 ? 0.01 : 1e-4;
                for (var i = 0; i < 10; i++)
                {
                    Assert.Equal(Value(i, 0), samples[i].Real, tolerance);
                    Assert.Equal(Value(i, 1), samples[i].Imag, tolerance);
                }
                Assert.Equal(Value(3, 1), swapped.Real, tolerance);
                Assert.Equal(Value(3, 0), swapped.Imag, tolerance);
            }
        }

        [Fact]
        public void ReadWrapsWhenLoopingElsePadsWithZerosAndSetsEndOfFile_CustomReadLeavesThePlayPosition()
        {
            using (var reader = Open(Ui.WriteWav("loop.wav", 8000, 2, 16, false, Value, 12)))
            {
                reader.LoopEnabled = true;
                // Twenty reads from a 12-frame file wrap once: element 12 is frame 0 again, and
                // the play position ends at 20 - 12 = 8.
                var wrapped = Read(reader, 20);
                Assert.Equal(Value(12 - 12, 0), wrapped[12].Real, 4);
                Assert.Equal(8, reader.GetPlayPosition);
                Assert.False(reader.EndOfFile);

                // CustomRead at frame 11 for two samples gives zero for the second one even with
                // looping on, and it leaves the play position at 8.
                Assert.Equal(Value(5, 0), Read(reader, 2, 5)[0].Real, 4);
                Assert.Equal(0f, Read(reader, 2, 11)[1].Real);
                Assert.Equal(8, reader.GetPlayPosition);

                reader.LoopEnabled = false;
                // From frame 8 without looping, four frames remain: element 3 is frame 11, element
                // 4 onward is zero, and EndOfFile is set.
                var padded = Read(reader, 6);
                Assert.Equal(Value(11, 0), padded[3].Real, 4);
                Assert.Equal(0f, padded[4].Real);
                Assert.True(reader.EndOfFile);
                // Moving the position clears EndOfFile, and reading resumes at frame 2.
                reader.SetPosition = 2;
                Assert.False(reader.EndOfFile);
                Assert.Equal(Value(2, 0), Read(reader, 1)[0].Real, 4);
            }
        }

        [Fact]
        public void FilesThatAreNotTwoChannelWavOrRF64RecordingsAreRefused()
        {
            var text = Path.Combine(Path.GetTempPath(), "not.wav");
            File.WriteAllText(text, "this is not a recording");
            // Text with no RIFF header, a mono file and 12-bit samples must each be refused with
            // an InvalidDataException whose message names the cause.
            Assert.Equal("Not a WAV or RF64 file.", Assert.Throws<InvalidDataException>(() => Open(text)).Message);
            Assert.Contains("two-channel", Assert.Throws<InvalidDataException>(() => Open(Ui.WriteWav("mono.wav", 8000, 1, 16, false, Value, 4))).Message);
            Assert.Contains("12 bits", Assert.Throws<InvalidDataException>(() => Open(Ui.WriteWav("odd.wav", 8000, 2, 12, false, Value, 4))).Message);
        }
    }
}
