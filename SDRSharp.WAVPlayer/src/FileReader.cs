using System;
using System.IO;
using System.Text;
using SDRSharp.Radio;

namespace SDRSharp.WAVPlayer
{
    public enum FileFormat
    {
        Wav,
        RF64
    }

    /// <summary>
    /// Reads a two-channel (I, Q) recording in a RIFF/WAVE or RF64 container, as 8-, 16-, 24- or
    /// 32-bit integer PCM or 32-bit float. Positions and lengths count IQ samples.
    /// </summary>
    public class FileReader : IDisposable
    {
        private FileStream _playStream;
        /// <summary>
        /// A second handle on the same file, used only by CustomRead, so its seeks never move
        /// _playStream, which Open and Read use.
        /// </summary>
        private FileStream _imageStream;
        private long _dataOffset;
        /// <summary>
        /// Bytes per IQ pair, both channels together; if it is still 0 when the data chunk is
        /// reached, no format chunk came first.
        /// </summary>
        private int _blockAlign;
        private bool _isFloat;
        private long _position;
        private byte[] _playBytes = new byte[0];
        private byte[] _imageBytes = new byte[0];

        public int SampleRate { get; private set; }

        public FileFormat WavFileFormat { get; private set; }

        public long Length { get; private set; }

        public int BitsPerSample { get; private set; }

        public bool LoopEnabled { get; set; }

        public bool EndOfFile { get; private set; }

        public long GetPlayPosition
        {
            get { return _position; }
        }

        /// <summary>
        /// There is no range check: a value at or past Length makes the next Read wrap or
        /// zero-fill, and clearing EndOfFile lets a finished file play again.
        /// </summary>
        public long SetPosition
        {
            set
            {
                _position = value;
                EndOfFile = false;
            }
        }

        public void Open(string path)
        {
            _playStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _imageStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new BinaryReader(_playStream);
            var container = Encoding.ASCII.GetString(reader.ReadBytes(4));
            reader.ReadUInt32();
            if ((container != "RIFF" && container != "RF64") || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                throw new InvalidDataException("Not a WAV or RF64 file.");
            }
            WavFileFormat = container == "RIFF" ? FileFormat.Wav : FileFormat.RF64;
            long rf64DataSize = 0;
            while (true)
            {
                var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                // ReadBytes returns fewer bytes at the end of the stream, so a short id means the
                // chunks ran out before any data chunk.
                if (id.Length < 4)
                {
                    throw new InvalidDataException("The file has no data.");
                }
                long size = reader.ReadUInt32();
                // Chunks are padded to an even length, so a 17-byte body puts the next id 18 bytes
                // on; any fields left unread are skipped the same way.
                var next = _playStream.Position + size + (size & 1);
                if (id == "ds64")
                {
                    // The first 64-bit field (the RIFF size) is skipped; the second is the data
                    // chunk's true size.
                    reader.ReadInt64();
                    rf64DataSize = reader.ReadInt64();
                }
                else if (id == "fmt ")
                {
                    int format = reader.ReadUInt16();
                    var channels = reader.ReadUInt16();
                    SampleRate = reader.ReadInt32();
                    reader.ReadInt32();
                    _blockAlign = reader.ReadUInt16();
                    BitsPerSample = reader.ReadUInt16();
                    if (format == 0xFFFE)
                    {
                        // WAVE_FORMAT_EXTENSIBLE: the sub-format GUID begins with the format code.
                        reader.ReadBytes(8);
                        // The eight bytes skipped are the extension size, valid bits and channel
                        // mask; these two bytes then replace 0xFFFE, for example with 1 for PCM or
                        // 3 for float.
                        format = reader.ReadUInt16();
                    }
                    _isFloat = format == 3;
                    if (channels != 2)
                    {
                        throw new InvalidDataException("Only two-channel (I/Q) recordings can be played.");
                    }
                    // Accepted: PCM (code 1) at 8, 16, 24 or 32 bits, or float (code 3) at 32 bits
                    // only; 64-bit float, for example, throws.
                    if (!(format == 1 && (BitsPerSample == 8 || BitsPerSample == 16 || BitsPerSample == 24 || BitsPerSample == 32)) && !(_isFloat && BitsPerSample == 32))
                    {
                        throw new InvalidDataException("Unsupported sample format: " + BitsPerSample + " bits, format " + format + ".");
                    }
                }
                else if (id == "data")
                {
                    if (_blockAlign == 0)
                    {
                        throw new InvalidDataException("The file has no format chunk.");
                    }
                    _dataOffset = _playStream.Position;
                    // A 32-bit size of 0xFFFFFFFF defers to ds64; if no ds64 came before, the size
                    // is 0 and so is Length.
                    var dataSize = size == uint.MaxValue ? rf64DataSize : size;
                    // Clipped to the bytes actually in the file, counting whole blocks only:
                    // 1,000,003 bytes at 4 bytes a block give 250,000 samples.
                    Length = Math.Min(dataSize, _playStream.Length - _dataOffset) / _blockAlign;
                    return;
                }
                _playStream.Position = next;
            }
        }

        /// <summary>Reads from the play position and moves it on; past the end it wraps when looping, else fills zeros.</summary>
        public unsafe void Read(Complex* buffer, int length, bool swapIQ)
        {
            var done = 0;
            while (done < length)
            {
                if (_position >= Length)
                {
                    // The Length check stops an endless loop when looping over empty data.
                    if (!LoopEnabled || Length == 0)
                    {
                        EndOfFile = true;
                        for (; done < length; done++)
                        {
                            buffer[done] = new Complex();
                        }
                        return;
                    }
                    _position = 0;
                }
                // A read never crosses the end: with Length 1000, position 900 and 256 wanted, 100
                // come from the end, then, when looping, 156 from the start.
                var count = (int)Math.Min(length - done, Length - _position);
                ReadAt(_playStream, ref _playBytes, buffer + done, count, _position, swapIQ);
                _position += count;
                done += count;
            }
        }

        /// <summary>Reads from the given position without moving the play position.</summary>
        public unsafe void CustomRead(Complex* buffer, int length, long position, bool swapIQ)
        {
            // Clamped to 0..length: a position at or past Length reads nothing, and the whole
            // buffer is zeroed.
            var count = (int)Math.Max(0, Math.Min(length, Length - position));
            ReadAt(_imageStream, ref _imageBytes, buffer, count, position, swapIQ);
            for (var i = count; i < length; i++)
            {
                buffer[i] = new Complex();
            }
        }

        private unsafe void ReadAt(FileStream stream, ref byte[] bytes, Complex* buffer, int count, long position, bool swapIQ)
        {
            if (bytes.Length < count * _blockAlign)
            {
                bytes = new byte[count * _blockAlign];
            }
            stream.Position = _dataOffset + position * _blockAlign;
            stream.Read(bytes, 0, count * _blockAlign);
            var width = _blockAlign / 2;
            for (var i = 0; i < count; i++)
            {
                var i0 = Sample(bytes, i * _blockAlign);
                var q0 = Sample(bytes, i * _blockAlign + width);
                buffer[i].Real = swapIQ ? q0 : i0;
                buffer[i].Imag = swapIQ ? i0 : q0;
            }
        }

        private float Sample(byte[] bytes, int offset)
        {
            switch (BitsPerSample)
            {
                case 8:
                    // 8-bit WAV is unsigned around 128: byte 0 gives -1, 128 gives 0, and 255
                    // about 0.992.
                    return (bytes[offset] - 128) / 128f;
                case 16:
                    return BitConverter.ToInt16(bytes, offset) / 32768f;
                case 24:
                    // The three little-endian bytes fill the top 24 bits, and the arithmetic shift
                    // back sign-extends them: FF FF FF gives -1, which becomes -1/8388608.
                    return ((bytes[offset] << 8 | bytes[offset + 1] << 16 | bytes[offset + 2] << 24) >> 8) / 8388608f;
                default:
                    return _isFloat ? BitConverter.ToSingle(bytes, offset) : BitConverter.ToInt32(bytes, offset) / 2147483648f;
            }
        }

        public void Dispose()
        {
            _playStream?.Dispose();
            _imageStream?.Dispose();
        }
    }
}
