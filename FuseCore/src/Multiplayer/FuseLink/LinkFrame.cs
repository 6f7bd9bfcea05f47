/*
 * Builds and splits the header at the front of each pipe segment: a 16-bit big-endian connection
 * id and an op byte, followed by the data. Segments with different connection ids can therefore
 * share one pipe.
 */
using System;

namespace Fuse.Core.Multiplayer.FuseLink
{
    public static class LinkFrame
    {
        public const int MaxPayload = 1000;
        /// <summary>The most data one segment carries beside the 3-byte header.</summary>
        public const int MaxData = MaxPayload - 3;

        public static byte[] Encode(int connId, byte op, byte[] data)
        {
            var buffer = new byte[3 + data.Length];
            // Only the low 16 bits of connId are kept; for example, 0x10203 encodes as bytes 0x02
            // and 0x03.
            buffer[0] = (byte)(connId >> 8);
            buffer[1] = (byte)(connId & 0xFF);
            buffer[2] = op;
            Array.Copy(data, 0, buffer, 3, data.Length);
            return buffer;
        }

        public static (int ConnId, byte Op, byte[] Data) Decode(byte[] segment)
        {
            int connId = (segment[0] << 8) | segment[1];
            byte op = segment[2];
            var data = new byte[segment.Length - 3];
            Array.Copy(segment, 3, data, 0, data.Length);
            return (connId, op, data);
        }
    }
}
