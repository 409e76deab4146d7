// Stand-in for the host framework's byte stream (Obtanix.Utility).
using System.IO;
using System.Text;

namespace Obtanix.Utility
{
    /// <summary>Reads and writes unsigned integers of either byte order over a stream.</summary>
    public abstract class DataStream
    {
        private readonly Stream _stream;

        protected DataStream(Stream stream, bool isLittleEndian)
        {
            _stream = stream;
            IsLittleEndian = isLittleEndian;
        }

        /// <summary>False means big-endian (Motorola) byte order.</summary>
        public bool IsLittleEndian { get; set; }

        public long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public long Length
        {
            get { return _stream.Length; }
        }

        public Stream EncodedStream
        {
            get { return _stream; }
        }

        public byte ReadUInt8()
        {
            return (byte)ReadUnsigned(1);
        }

        public ushort ReadUInt16()
        {
            return (ushort)ReadUnsigned(2);
        }

        public uint ReadUInt32()
        {
            return ReadUnsigned(4);
        }

        public void WriteUInt8(byte value)
        {
            WriteUnsigned(value, 1);
        }

        public void WriteUInt16(ushort value)
        {
            WriteUnsigned(value, 2);
        }

        public void WriteUInt32(uint value)
        {
            WriteUnsigned(value, 4);
        }

        /// <summary>Decodes all bytes from Position to the end and leaves Position at the end.</summary>
        public string ReadString(Encoding encoding)
        {
            byte[] bytes = ReadBytes((int)(_stream.Length - _stream.Position));
            return encoding.GetString(bytes);
        }

        /// <summary>Copies byteCount bytes from Position into destination at its own position.</summary>
        public void MoveBytesTo(Stream destination, int byteCount)
        {
            byte[] bytes = ReadBytes(byteCount);
            destination.Write(bytes, 0, bytes.Length);
        }

        private uint ReadUnsigned(int byteCount)
        {
            byte[] bytes = ReadBytes(byteCount);
            uint value = 0;
            for (int i = 0; i < byteCount; i++)
            {
                int index = IsLittleEndian ? byteCount - 1 - i : i;
                value = (value << 8) | bytes[index];
            }
            return value;
        }

        private void WriteUnsigned(uint value, int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                int index = IsLittleEndian ? i : byteCount - 1 - i;
                bytes[index] = (byte)(value >> (8 * i));
            }
            _stream.Write(bytes, 0, byteCount);
        }

        private byte[] ReadBytes(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            int offset = 0;
            while (offset < byteCount)
            {
                int read = _stream.Read(bytes, offset, byteCount - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return bytes;
        }
    }
}
