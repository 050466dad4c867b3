/*
 * Assembles FLV byte images for tests from Tag records. Meta, Key, Inter and Sound make tags with
 * fixed bodies, and Build writes a 13-byte prefix followed by each tag's 11-byte header, its body
 * and a trailing size field. Build can also report each tag's start offset, so tests can cut a
 * stream at a chosen point. Numbers are written through the library's Utils helpers, the same ones
 * the tests use to read values back.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VideoHelper.Tests
{
    /// <summary>
    /// Builds small FLV clips in memory: the 9-byte file header, then each tag followed by its
    /// previous-tag-size field.
    /// </summary>
    static class FlvBuilder
    {
        public class Tag
        {
            public byte Type;
            public uint Time;
            public byte[] Body;
        }

        /// <summary>An onMetaData script tag whose ECMA array holds the four numbers.</summary>
        public static Tag Meta(double duration, double width, double height, double fileSize)
        {
            var body = new MemoryStream();
            body.WriteByte(2);
            WriteName(body, "onMetaData");
            body.WriteByte(8);
            // The four-byte entry count matches the four WriteNumber calls below.
            body.Write(new byte[] { 0, 0, 0, 4 }, 0, 4);
            WriteNumber(body, "duration", duration);
            WriteNumber(body, "width", width);
            WriteNumber(body, "height", height);
            WriteNumber(body, "filesize", fileSize);
            body.Write(new byte[] { 0, 0, 9 }, 0, 3);
            return new Tag { Type = 0x12, Body = body.ToArray() };
        }

        /// <summary>
        /// Key and Inter differ only in the first body byte, and both bodies are 8 bytes long.
        /// </summary>
        public static Tag Key(uint time)
        {
            return new Tag { Type = 9, Time = time, Body = new byte[] { 0x12, 1, 2, 3, 4, 5, 6, 7 } };
        }

        public static Tag Inter(uint time)
        {
            return new Tag { Type = 9, Time = time, Body = new byte[] { 0x22, 1, 2, 3, 4, 5, 6, 7 } };
        }

        public static Tag Sound(uint time)
        {
            return new Tag { Type = 8, Time = time, Body = new byte[] { 0x2A, 1, 2, 3 } };
        }

        public static byte[] Build(params Tag[] tags)
        {
            int[] offsets;
            return Build(out offsets, tags);
        }

        /// <summary>offsets receives where each tag's header starts in the file.</summary>
        public static byte[] Build(out int[] offsets, params Tag[] tags)
        {
            var file = new MemoryStream();
            // Thirteen bytes come before the first tag, so the first offset reported is always 13.
            file.Write(new byte[] { (byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0 }, 0, 13);
            var starts = new List<int>();
            foreach (Tag tag in tags)
            {
                // The offset of the tag's header, taken before the header is written.
                starts.Add((int)file.Length);
                int size = tag.Body.Length;
                // The size goes in three bytes, high byte first. The low 24 bits of the time
                // follow the same way and its top 8 bits come fourth, so time 80 writes 0,0,80,0.
                // The last three bytes are zero.
                file.Write(new byte[] { tag.Type, (byte)(size >> 16), (byte)(size >> 8), (byte)size,
                    (byte)(tag.Time >> 16), (byte)(tag.Time >> 8), (byte)tag.Time, (byte)(tag.Time >> 24), 0, 0, 0 }, 0, 11);
                file.Write(tag.Body, 0, size);
                // The trailing field is the body length plus the 11-byte header, for example 19
                // for an 8-byte body.
                file.Write(Utils.UInt32ToArry((uint)(size + 11)), 0, 4);
            }
            offsets = starts.ToArray();
            return file.ToArray();
        }

        private static void WriteName(Stream s, string name)
        {
            s.WriteByte(0);
            // The name length is written as two bytes, zero and then the length, so only names
            // shorter than 256 characters come out right.
            s.WriteByte((byte)name.Length);
            s.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
        }

        private static void WriteNumber(Stream s, string name, double value)
        {
            WriteName(s, name);
            s.WriteByte(0);
            var bytes = new byte[8];
            Utils.WriteDouble(bytes, 0, value);
            s.Write(bytes, 0, 8);
        }
    }
}
