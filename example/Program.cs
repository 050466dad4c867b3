/*
 * Runs one of three commands chosen by the first argument and the argument count. convert and join
 * drive a VideoManager whose progress events print lines, and probe prints a clip's resolution and
 * duration. The progress handler and Result share one static event, set by a report of 100, so a
 * successful run waits briefly for that report before it prints its result line. Exit codes are 0
 * for success, 1 for a failed operation and 2 for a usage error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using VideoHelper;

namespace VideoHelperExample
{
    /// <summary>
    /// A caller of the library: converts, probes or joins clips named on the command line.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Starts unset and is never reset, so once a report of 100 arrives, every later wait
        /// returns at once.
        /// </summary>
        static readonly ManualResetEvent finished = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : null;
            // convert takes IN OUT FORMAT and an optional size, so it needs four or five arguments
            // counting the command itself.
            if (command == "convert" && (args.Length == 4 || args.Length == 5))
            {
                return Convert(args);
            }
            if (command == "probe" && args.Length == 3)
            {
                return Probe(args);
            }
            if (command == "join" && args.Length >= 4)
            {
                return Join(args);
            }
            Console.Error.WriteLine("usage: convert IN OUT FORMAT [WxH] | probe IN THUMB | join OUT IN1 IN2 [IN3 ...]");
            return 2;
        }

        /// <summary>
        /// A line typed on standard input while it runs stops the conversion.
        /// </summary>
        static int Convert(string[] args)
        {
            var manager = new VideoManager();
            manager.ConvertProgressEventHandler += OnProgress;
            // The name is matched ignoring case, so "mp4" and "MP4" both work; an unknown name
            // makes Enum.Parse throw instead of printing the usage line.
            var format = (VideoFormat)Enum.Parse(typeof(VideoFormat), args[3], true);
            // ReadLine returns null when standard input ends, so closing input without typing a
            // line does not stop the conversion.
            var input = new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    manager.Stop();
                }
            });
            // Marked as background so that a thread still waiting on input does not keep the
            // process alive after Main returns.
            input.IsBackground = true;
            input.Start();

            string from = Path.GetFullPath(args[1]);
            string to = Path.GetFullPath(args[2]);
            bool ok = args.Length == 5 ? manager.ConvertVideo(from, to, format, args[4]) : manager.ConvertVideo(from, to, format);
            return Result(ok);
        }

        static int Probe(string[] args)
        {
            string resolution = null;
            string duration = null;
            VideoManager.Retrieve(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), ref resolution, ref duration);
            Console.WriteLine("resolution " + resolution);
            Console.WriteLine("duration " + duration);
            return 0;
        }

        static int Join(string[] args)
        {
            var manager = new VideoManager();
            manager.CombineProgressEventHandler += OnProgress;
            // args[1] is the output and every argument from index 2 on is an input; for example,
            // join out.flv a.flv b.flv gives two clips.
            string[] clips = args.Skip(2).Select(Path.GetFullPath).ToArray();
            return Result(manager.CombineFlv(1, clips, Path.GetFullPath(args[1])));
        }

        /// <summary>
        /// Progress arrives on pool threads; on success the last report, 100, is awaited before the
        /// result is printed.
        /// </summary>
        static void OnProgress(object sender, ProgressEvent e)
        {
            Console.WriteLine("progress " + e.progress);
            if (e.progress == 100)
            {
                finished.Set();
            }
        }

        static int Result(bool ok)
        {
            if (ok)
            {
                // Waits at most five seconds, and if the report of 100 never comes, the result is
                // printed anyway.
                finished.WaitOne(5000);
            }
            Console.WriteLine("result " + ok);
            return ok ? 0 : 1;
        }
    }
}
