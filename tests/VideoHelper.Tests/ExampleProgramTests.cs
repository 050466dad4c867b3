/*
 * Exercises the example program end to end. Each test makes input clips with the ffmpeg.exe in the
 * build folder, runs the example as a child process, and checks the lines it prints and the files
 * it leaves. Run starts the process, either feeds or closes its standard input, and collects
 * standard output until the process ends; Progress pulls the numbers out of its progress lines.
 * Each test instance works in its own fresh temporary folder, so outputs from different tests do
 * not collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VideoHelper.Tests
{
    /// <summary>
    /// Starts the example program, which the build puts here with the encoder stand-in beside it,
    /// on clips that the encoder makes from its test sources.
    /// </summary>
    public class ExampleProgramTests
    {
        /// <summary>
        /// The build output folder, which holds the example, the library and ffmpeg.exe.
        /// </summary>
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));

        public ExampleProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        private string InDir(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Makes a 320x240, 25 fps FLV with a tone, lasting the given number of seconds, and waits
        /// for the encoder to exit before returning the clip's path.
        /// </summary>
        private string Clip(int seconds)
        {
            string clip = InDir("clip" + seconds + ".flv");
            Start(Path.Combine(bin, "ffmpeg.exe"), "-loglevel error -y -f lavfi -i testsrc=duration=" + seconds
                + ":size=320x240:rate=25 -f lavfi -i sine=duration=" + seconds + " -c:v flv -c:a libmp3lame \"" + clip + "\"").WaitForExit();
            return clip;
        }

        private static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// Runs the example from folder with that folder on PATH and returns what it prints.
        /// onLine, when given, sees each line as it comes and may type on standard input; else
        /// input ends at once.
        /// </summary>
        private static List<string> Run(string folder, string arguments, Action<string, StreamWriter> onLine = null)
        {
            var info = new ProcessStartInfo(Path.Combine(folder, "VideoHelperExample.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Putting folder first on PATH means any program the example looks up by name is
            // searched for there before anywhere else.
            info.EnvironmentVariables["PATH"] = folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            var lines = new List<string>();
            using (Process example = Process.Start(info))
            {
                // With standard input closed, the example's input thread reads end of input and
                // never calls Stop.
                if (onLine == null)
                {
                    example.StandardInput.Close();
                }
                string line;
                // Reads until the example closes its output; onLine runs on this thread, in line
                // order, before the next line is read.
                while ((line = example.StandardOutput.ReadLine()) != null)
                {
                    lines.Add(line);
                    onLine?.Invoke(line, example.StandardInput);
                }
                example.WaitForExit();
            }
            return lines;
        }

        private static List<int> Progress(List<string> lines)
        {
            // Takes the text after the 9-character prefix "progress ", so "progress 42" gives 42;
            // a tail that is not a number throws.
            return lines.Where(l => l.StartsWith("progress ")).Select(l => int.Parse(l.Substring(9))).ToList();
        }

        [Fact]
        public void ConvertsTo3gpAtThePresetFrameSize()
        {
            string output = InDir("out.3gp");

            Assert.Contains("result True", Run(bin, "convert \"" + Clip(2) + "\" \"" + output + "\" m3gp"));
            Assert.True(File.Exists(output));
            // No size was given, so the 176x144 frame must come from the 3gp preset.
            Assert.Contains("resolution 176x144", Run(bin, "probe \"" + output + "\" \"" + InDir("thumb.jpg") + "\""));
        }

        [Fact]
        public void ConvertsToMp4AtAGivenSizeReportingProgressAndProbesTheResult()
        {
            string output = InDir("out.mp4");
            string thumb = InDir("thumb.jpg");

            List<string> lines = Run(bin, "convert \"" + Clip(3) + "\" \"" + output + "\" mp4 640x480");
            Assert.Contains("result True", lines);
            Assert.Equal(100, Progress(lines).Last());

            List<string> probe = Run(bin, "probe \"" + output + "\" \"" + thumb + "\"");
            Assert.Contains("resolution 640x480", probe);
            double milliseconds = double.Parse(probe.Single(l => l.StartsWith("duration ")).Substring(9));
            // Duration is printed in milliseconds, and the 3-second clip is allowed anything from
            // 2.9 to 3.3 seconds.
            Assert.InRange(milliseconds, 2900, 3300);
            Assert.True(File.Exists(thumb));
        }

        [Fact]
        public void ALineTypedDuringAConversionStopsTheEncoder()
        {
            string output = InDir("long.mp4");
            bool typed = false;
            bool encoderRunning = true;
            // A 30-second clip at 1920x1080 keeps the encoder busy long enough for the typed line
            // to arrive mid-conversion.
            List<string> lines = Run(bin, "convert \"" + Clip(30) + "\" \"" + output + "\" mp4 1920x1080", (line, input) =>
            {
                // Only the first progress line triggers the typed line; later lines are just
                // collected.
                if (!typed && line.StartsWith("progress "))
                {
                    input.WriteLine("stop");
                    typed = true;
                }
                if (line.StartsWith("result "))
                {
                    // When the result is printed, scans Linux /proc for any process whose command
                    // line names the output file; processes that vanish or cannot be read count as
                    // not running.
                    encoderRunning = Directory.GetDirectories("/proc").Any(process =>
                    {
                        try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(output); }
                        catch (Exception) { return false; }
                    });
                }
            });

            Assert.Contains("result False", lines);
            // The first report must be below 100, which shows the stop came before the conversion
            // finished.
            Assert.InRange(Progress(lines).First(), 0, 99);
            Assert.False(encoderRunning);
        }

        [Fact]
        public void Mp3HasNoPresetAndStartsNoEncoder()
        {
            // A copy of the example whose encoder only leaves a mark that it was started.
            string folder = InDir("app");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "VideoHelperExample.exe", "VideoHelper.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(folder, file));
            }
            string encoder = Path.Combine(folder, "ffmpeg.exe");
            // A shell script that only creates a file named after itself plus .started, so any run
            // of it leaves a mark.
            File.WriteAllText(encoder, "#!/bin/sh\ntouch \"$0.started\"\n");
            Start("chmod", "+x \"" + encoder + "\"").WaitForExit();

            // clip.flv is never created; the checks are that mp3 gives a failed result and that
            // the marker file stays absent.
            Assert.Contains("result False", Run(folder, "convert \"" + InDir("clip.flv") + "\" \"" + InDir("out.mp3") + "\" mp3"));
            Assert.False(File.Exists(encoder + ".started"));
        }
    }
}
