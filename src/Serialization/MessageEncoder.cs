using System.Buffers.Binary;
using Akka.IO;

namespace Petabridge.Cmd.Serialization
{
    /// <summary>
    /// Frames serialized messages on a TCP stream: a 4-byte big-endian length, then the message.
    /// Holds a partial frame between reads, so use one instance per connection.
    /// </summary>
    public sealed class MessageEncoder
    {
        private const int LengthSize = 4;
        private byte[] _pending = Array.Empty<byte>();

        public ByteString Encode(byte[] message)
        {
            var frame = new byte[LengthSize + message.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, message.Length);
            message.CopyTo(frame, LengthSize);
            return ByteString.FromBytes(frame);
        }

        /// <summary>
        /// Every frame completed by <paramref name="data"/>; the rest is kept for the next read.
        /// </summary>
        public IReadOnlyList<byte[]> Decode(ByteString data)
        {
            var buffer = _pending.Concat(data.ToArray()).ToArray();
            var frames = new List<byte[]>();
            var offset = 0;
            while (buffer.Length - offset >= LengthSize)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(offset));
                if (buffer.Length - offset - LengthSize < length)
                    break;
                frames.Add(buffer.AsSpan(offset + LengthSize, length).ToArray());
                offset += LengthSize + length;
            }

            _pending = buffer.AsSpan(offset).ToArray();
            return frames;
        }
    }
}
