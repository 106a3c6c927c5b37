// Network kit: one race-server message and its big-endian framing (19-byte head + payload).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace TELVERIAGameKit.Entites
{
    public class NetPackage
    {
        /// <summary>
        /// 19 = 1 header byte + 4 Length + 4 SessionId + 4 MessageId + 2 MessageType + 4 UserId.
        /// </summary>
        private const int HeadLength = 19;

        /// <summary>
        /// Only the low byte of Header is written (buf[0] = (byte)Header), and ReadFrame stores the
        /// received byte back here.
        /// </summary>
        public int Header = 0xBD;
        public int Length;
        public int SessionId;
        public int MessageId;
        public int MessageType;
        public int UserId;
        public byte[] ByteData;
        public string Content;

        /// <summary>
        /// netPackageBytes copies Length bytes from this array, so populateNetPackage must run
        /// first to make payload and Length agree.
        /// </summary>
        private byte[] payload = new byte[0];

        // Settles the payload (ByteData as it is, else Content as UTF-8) and its length.
        public void populateNetPackage()
        {
            // For example, Content "ok" with ByteData null gives a 2-byte payload, so Length is 2
            // and the frame is 21 bytes.
            payload = ByteData ?? (Content == null ? new byte[0] : Encoding.UTF8.GetBytes(Content));
            Length = payload.Length;
        }

        /// <summary>
        /// Allocates exactly HeadLength + Length bytes; for Length 0 the frame is just the 19-byte
        /// head.
        /// </summary>
        public byte[] netPackageBytes()
        {
            return netPackageBytes(new byte[HeadLength + Length]);
        }

        /// <summary>
        /// Writes the head at offsets 0, 1, 5, 9, 13 and 15, and the payload from 19 on. buf must
        /// hold at least 19 + Length bytes, or a span write or Array.Copy throws.
        /// </summary>
        public byte[] netPackageBytes(byte[] buf)
        {
            buf[0] = (byte)Header;
            int offset = writeInt32(Length, buf, 1);
            offset = writeInt32(SessionId, buf, offset);
            offset = writeInt32(MessageId, buf, offset);
            // The 16-bit write returns no offset, so the next write starts at offset + 2 (13 + 2 =
            // 15). The cast keeps only the low 16 bits, so MessageType values above 32767 wrap.
            BinaryPrimitives.WriteInt16BigEndian(buf.AsSpan(offset), (short)MessageType);
            offset = writeInt32(UserId, buf, offset + 2);
            Array.Copy(payload, 0, buf, offset, Length);
            return buf;
        }

        /// <summary>
        /// Reads one frame and returns null when the stream ends before a full head or a full body.
        /// ReadAtLeast is called with throwOnEndOfStream false, so it returns the short count
        /// instead of throwing, and that null ends NetworkManager.ReadServer's loop.
        /// </summary>
        public static NetPackage ReadFrame(Stream stream)
        {
            byte[] head = new byte[HeadLength];
            if (stream.ReadAtLeast(head, HeadLength, false) < HeadLength)
            {
                return null;
            }
            // Field offsets mirror netPackageBytes: 0, 1, 5, 9, 13 (16-bit) and 15.
            NetPackage package = new NetPackage();
            package.Header = head[0];
            package.Length = readInt32(head, 1);
            package.SessionId = readInt32(head, 5);
            package.MessageId = readInt32(head, 9);
            package.MessageType = BinaryPrimitives.ReadInt16BigEndian(head.AsSpan(13));
            package.UserId = readInt32(head, 15);
            package.ByteData = new byte[package.Length];
            // Length comes from the wire. A negative value already throws when the array is
            // allocated above, and that exception leaves ReadFrame. An empty body leaves Content
            // null and ByteData an empty array.
            if (stream.ReadAtLeast(package.ByteData, package.Length, false) < package.Length)
            {
                return null;
            }
            package.Content = package.Length == 0 ? null : Encoding.UTF8.GetString(package.ByteData);
            return package;
        }

        /// <summary>
        /// Each write helper returns the offset just past what it wrote (+4 or +8), so calls can be
        /// chained as in netPackageBytes.
        /// </summary>
        public static int writeInt32(int value, byte[] data, int offset)
        {
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(offset), value);
            return offset + 4;
        }

        public static int writeFloat(float value, byte[] data, int offset)
        {
            BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(offset), value);
            return offset + 4;
        }

        public static int writeInt64(long value, byte[] data, int offset)
        {
            BinaryPrimitives.WriteInt64BigEndian(data.AsSpan(offset), value);
            return offset + 8;
        }

        /// <summary>
        /// The read helpers do not advance an offset; callers pass absolute offsets, as
        /// ReadGameData does.
        /// </summary>
        public static int readInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset));
        }

        public static float readFloat(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(offset));
        }

        public static long readInt64(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset));
        }
    }
}
