/*
 * Checks FlvFile against clips built in memory or written to temporary files. It covers
 * recognising FLV input, finding where a partly received stream can be resumed, and reading the
 * metadata tag. The offsets reported by FlvBuilder.Build serve as the expected positions.
 */
using System.IO;
using System.Text;
using Xunit;

namespace VideoHelper.Tests
{
    public class FlvFileTests
    {
        [Fact]
        public void IsFlvFileTellsAnFlvFromAnotherFile()
        {
            string flv = Path.GetTempFileName();
            string text = Path.GetTempFileName();
            File.WriteAllBytes(flv, FlvBuilder.Build(FlvBuilder.Meta(1, 2, 3, 4), FlvBuilder.Key(0)));
            File.WriteAllText(text, "this is not a video clip");

            Assert.True(new FlvFile().IsFlvFile(flv));
            Assert.False(new FlvFile().IsFlvFile(text));
        }

        [Fact]
        public void CalcStartPositionFindsTheLastWholeKeyframeOfAPartlyReceivedStream()
        {
            int[] at;
            // at holds the tag starts for meta, key 0, sound 10, inter 40, key 80, inter 120 and
            // key 160, at indexes 0 to 6.
            byte[] clip = FlvBuilder.Build(out at, FlvBuilder.Meta(1, 2, 3, 4), FlvBuilder.Key(0), FlvBuilder.Sound(10),
                FlvBuilder.Inter(40), FlvBuilder.Key(80), FlvBuilder.Inter(120), FlvBuilder.Key(160));
            // Received up to the middle of the inter frame after the keyframe at 80 ms.
            int received = at[5] + FlvTag.TAG_HEADER_LEN + 3;
            // received cuts 3 bytes into the 8-byte body of the inter frame at at[5]; second and
            // position start at 99 so the asserts show that the call wrote them.
            uint second = 99, position = 99;

            Assert.True(new FlvFile().CalcStartPosition(new MemoryStream(clip, 0, received), received, true, ref second, ref position));
            Assert.Equal(80u, second);
            // The position is the start of that keyframe's tag header, not of its body, and second
            // equals that tag's time.
            Assert.Equal((uint)at[4], position);

            // Received up to the middle of the keyframe at 160 ms, which is not yet whole.
            received = at[6] + FlvTag.TAG_HEADER_LEN + 3;
            Assert.True(new FlvFile().CalcStartPosition(new MemoryStream(clip, 0, received), received, true, ref second, ref position));
            Assert.Equal(80u, second);
            Assert.Equal((uint)at[4], position);

            byte[] text = Encoding.ASCII.GetBytes("this is not a video clip at all");
            Assert.False(new FlvFile().CalcStartPosition(new MemoryStream(text), text.Length, true, ref second, ref position));
        }

        [Fact]
        public void ReadHeadFromStreamReadsTheMetadataAndWhereItsValuesSit()
        {
            byte[] clip = FlvBuilder.Build(FlvBuilder.Meta(12.5, 320, 240, 4321), FlvBuilder.Key(0));
            var flv = new FlvFile();

            Assert.True(flv.ReadHeadFromStream(new MemoryStream(clip), clip.Length));
            Assert.Equal(12.5, flv.Duration);
            Assert.Equal(320, flv.Width);
            Assert.Equal(240, flv.Height);
            Assert.Equal(4321, flv.FileSize);
            // DurationPos and FileSizePos are offsets into the file bytes where those doubles sit,
            // which the test checks by reading them back.
            Assert.Equal(12.5, Utils.ReadDouble(clip, flv.DurationPos));
            Assert.Equal(4321, Utils.ReadDouble(clip, flv.FileSizePos));

            // When the metadata tag is not the first tag, ReadHeadFromStream returns false.
            byte[] videoFirst = FlvBuilder.Build(FlvBuilder.Key(0), FlvBuilder.Meta(1, 2, 3, 4));
            Assert.False(new FlvFile().ReadHeadFromStream(new MemoryStream(videoFirst), videoFirst.Length));
        }
    }
}
