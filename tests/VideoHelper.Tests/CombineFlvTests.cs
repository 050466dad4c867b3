using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VideoHelper.Tests
{
    public class CombineFlvTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "combine-" + Guid.NewGuid().ToString("N"));

        public CombineFlvTests()
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Each clip has metadata first, with height 240 and file size 1000 fixed, so only duration
        /// and width vary between clips.
        /// </summary>
        private string Clip(string name, double duration, double width, params FlvBuilder.Tag[] tags)
        {
            var all = new List<FlvBuilder.Tag> { FlvBuilder.Meta(duration, width, 240, 1000) };
            all.AddRange(tags);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, FlvBuilder.Build(all.ToArray()));
            return path;
        }

        [Fact]
        public void JoinsThreeClipsIntoOneAndReportsProgress()
        {
            // The durations add up to 2 + 1.5 + 1 = 4.5 s. Clip b is expected to be shifted by
            // 2000 ms and c by 3500 ms, which gives the timestamps asserted below.
            string[] clips =
            {
                Clip("a.flv", 2, 320, FlvBuilder.Key(0), FlvBuilder.Sound(0), FlvBuilder.Inter(1000)),
                Clip("b.flv", 1.5, 320, FlvBuilder.Key(0), FlvBuilder.Inter(500)),
                Clip("c.flv", 1, 320, FlvBuilder.Key(0), FlvBuilder.Sound(20)),
            };
            string joined = Path.Combine(dir, "joined.flv");
            var manager = new VideoManager();
            var done = new ManualResetEvent(false);
            object sender = null;
            manager.CombineProgressEventHandler += (s, e) =>
            {
                if (e.progress == 100)
                {
                    sender = s;
                    done.Set();
                }
            };
            // A second handler on the same event must not stop the reports.
            var doneToo = new ManualResetEvent(false);
            manager.CombineProgressEventHandler += (s, e) =>
            {
                if (e.progress == 100)
                {
                    doneToo.Set();
                }
            };

            Assert.True(manager.CombineFlv(7, clips, joined));

            // The input clips are gone after a successful join.
            Assert.All(clips, clip => Assert.False(File.Exists(clip)));
            byte[] bytes = File.ReadAllBytes(joined);
            var flv = new FlvFile();
            Assert.True(flv.ReadHeadFromStream(new MemoryStream(bytes), bytes.Length));
            Assert.Equal(4.5, flv.Duration);

            var times = new List<uint>();
            var tag = new FlvTag();
            // Tags start at 13: the 9-byte file header plus a 4-byte previous-tag-size.
            int pos = 13;
            while (pos < bytes.Length)
            {
                tag.Init(bytes.Skip(pos).Take(FlvTag.TAG_HEADER_LEN).ToArray());
                if (tag.Type != FlvTag.DataType.SCRIPT)
                {
                    times.Add(tag.TimeStamp);
                }
                // Step over the tag header, the body and the 4-byte previous-tag-size.
                pos += FlvTag.TAG_HEADER_LEN + (int)tag.DataSize + 4;
            }
            Assert.Equal(new uint[] { 0, 0, 1000, 2000, 2500, 3500, 3520 }, times);
            // After the loop, tag holds the last tag, and the file's last 4 bytes must equal its
            // header plus body size.
            Assert.Equal(FlvTag.TAG_HEADER_LEN + tag.DataSize, Utils.ReadyNInt(bytes, bytes.Length - 4, 4));

            Assert.True(done.WaitOne(5000));
            Assert.True(doneToo.WaitOne(5000));
            // The sender is the boxed 7 passed to CombineFlv.
            Assert.Equal(7, sender);
        }

        [Fact]
        public void RefusesTooFewMissingForeignAndMismatchedClips()
        {
            string a = Clip("a.flv", 1, 320, FlvBuilder.Key(0));
            string joined = Path.Combine(dir, "joined.flv");
            var manager = new VideoManager();

            // A single clip gives false rather than an exception.
            Assert.False(manager.CombineFlv(1, new[] { a }, joined));
            Assert.Throws<Exception>(() => manager.CombineFlv(1, new[] { a, Path.Combine(dir, "missing.flv") }, joined));
            string text = Clip("b.txt", 1, 320, FlvBuilder.Key(0));
            Assert.Throws<Exception>(() => manager.CombineFlv(1, new[] { a, text }, joined));

            string smaller = Clip("c.flv", 1, 176, FlvBuilder.Key(0));
            // A width of 176 against 320 is refused, and no output file is left.
            Assert.False(manager.CombineFlv(1, new[] { a, smaller }, joined));
            Assert.False(File.Exists(joined));

            // Clips without metadata are refused and kept.
            string[] bare = { Path.Combine(dir, "d.flv"), Path.Combine(dir, "e.flv") };
            File.WriteAllBytes(bare[0], FlvBuilder.Build(FlvBuilder.Key(0)));
            File.WriteAllBytes(bare[1], FlvBuilder.Build(FlvBuilder.Key(0)));
            Assert.False(manager.CombineFlv(1, bare, joined));
            Assert.All(bare, clip => Assert.True(File.Exists(clip)));
        }
    }
}
