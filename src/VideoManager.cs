/*
 * Merges FLV clips and converts videos with an ffmpeg.exe process, reporting progress through two
 * events. CombineFlv checks its inputs and folds them pairwise through Combine2Flvs, with
 * mCurrentFlv and mTotalFlv carrying the pass number and count to OnCombindProgress. ConvertVideo
 * starts the encoder, turns its stderr progress lines into events through OutLineHandler, and
 * polls once a second for exit or for the flag that Stop sets. Retrieve probes a clip by parsing
 * the text that GetProcessOutput returns. Events go through BeginEach, so handlers run
 * asynchronously.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace VideoHelper
{
    public class VideoManager
    {
        /// <summary>
        /// Reports the progress of CombineFlv; the sender is the caller's task id.
        /// </summary>
        public event EventHandler<ProgressEvent> CombineProgressEventHandler;

        public event EventHandler<ProgressEvent> ConvertProgressEventHandler;

        /// <summary>
        /// Milliseconds that ConvertVideo sleeps between checks for exit and stop, so Stop can take
        /// about a second to act.
        /// </summary>
        const int DurationBase = 1000;
        const string ffmpeg = "ffmpeg.exe";
        /// <summary>
        /// Matched case-insensitively against each stderr line; the captured digits become the
        /// progress value.
        /// </summary>
        const string progressPattern = @"progress=(\d+)";
        /// <summary>
        /// In these argument templates {0} is the input and the last placeholder is the output. In
        /// the WithResolution forms {1} is the -s frame size. Every value goes through StripQuotes
        /// before formatting.
        /// </summary>
        const string To3GPCmdLine = "-y -i \"{0}\" -vcodec h263 -b 200k -r 14.985 -acodec libamr_nb -ab 7.95k -ar 8000 -ac 1 -s 176x144 \"{1}\"";
        const string To3GPCmdLineWithResolution = "-y -i \"{0}\" -vcodec h263 -b 200k -r 14.985 -acodec libamr_nb -ab 7.95k -ar 8000 -ac 1 -s \"{1}\" \"{2}\"";
        const string ToMPEGCmdLine = "-y -i \"{0}\" -ac 2 -ab 64k -vcodec mpeg4 -s 320x240 \"{1}\"";
        const string ToMPEGCmdLineWithResolution = "-y -i \"{0}\" -ac 2 -ab 64k -vcodec mpeg4 -s \"{1}\" \"{2}\"";
        readonly ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        protected RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;
        /// <summary>
        /// Pass number and pass count of the current CombineFlv, kept on the instance so that
        /// OnCombindProgress can read them.
        /// </summary>
        private int mCurrentFlv = 0;
        /// <summary>
        /// Set by Stop and cleared at the start of each ConvertVideo, so a Stop issued before a
        /// conversion starts has no effect on it.
        /// </summary>
        private bool mRequestStopped = false;
        private int mTotalFlv = 0;

        /// <summary>
        /// Clips are merged only when their Width and Height agree; no other property is compared.
        /// </summary>
        private bool AreFlvsCombindable(FlvFile f1, FlvFile f2)
        {
            return ((f1.Width == f2.Width) && (f1.Height == f2.Height));
        }

        /// <summary>
        /// Merges src1 and src2 into dest. Both files are read whole into memory, and the bytes of
        /// the second clip after its HeadSize plus 4 more are kept as the body to append.
        /// CreateHead gets the summed durations and a file size equal to both sizes minus the
        /// second clip's HeadSize, at the first file's value positions. AppendStream gets the body
        /// and the first clip's Duration times 1000. Any failed step or exception gives false, and
        /// progress moves through steps 10 to 90 of this pass.
        /// </summary>
        private bool Combine2Flvs(int tid, string src1, string src2, string dest)
        {
            FlvFile flvHead = new FlvFile();
            FlvFile flvOut = new FlvFile();
            try
            {
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(src1)))
                {
                    OnCombindProgress(tid, 10, this.mCurrentFlv, this.mTotalFlv);
                    if (!flvHead.ReadHeadFromStream(ms, ms.Length))
                    {
                        return false;
                    }
                    OnCombindProgress(tid, 20, this.mCurrentFlv, this.mTotalFlv);
                    FlvFile flvTail = new FlvFile();
                    using (MemoryStream ms2 = new MemoryStream(File.ReadAllBytes(src2)))
                    {
                        if (!flvTail.ReadHeadFromStream(ms2, ms2.Length))
                        {
                            return false;
                        }
                        if (!AreFlvsCombindable(flvHead, flvTail))
                        {
                            return false;
                        }
                        OnCombindProgress(tid, 30, this.mCurrentFlv, this.mTotalFlv);
                        // Body length is the file length minus HeadSize minus 4, so a 10000-byte
                        // file with a HeadSize of 300 gives 9696 bytes starting at offset 304.
                        byte[] buffer = new byte[(((int)ms2.Length) - flvTail.HeadSize) - 4];
                        ms2.Seek(flvTail.HeadSize + 4, SeekOrigin.Begin);
                        ms2.Read(buffer, 0, buffer.Length);
                        OnCombindProgress(tid, 40, this.mCurrentFlv, this.mTotalFlv);
                        ms2.Close();
                        if (!flvOut.CreateHead(dest, ms, flvHead.Duration + flvTail.Duration, flvHead.DurationPos, (flvHead.FileSize + flvTail.FileSize) - flvTail.HeadSize, flvHead.FileSizePos))
                        {
                            return false;
                        }
                        OnCombindProgress(tid, 80, this.mCurrentFlv, this.mTotalFlv);
                        if (!flvOut.AppendStream(buffer, flvHead.Duration * 1000d))
                        {
                            return false;
                        }
                        OnCombindProgress(tid, 90, this.mCurrentFlv, this.mTotalFlv);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Needs at least two paths; fewer returns false at once. An existing finalFile is deleted
        /// first. A failure there, a missing input, or an extension other than .flv in any letter
        /// case throws instead of returning false. With n inputs there are n - 1 passes, and each
        /// writes a new temporary file in the current directory. The last one is moved to finalFile
        /// and only then are the inputs deleted; a failed pass returns false and leaves the inputs
        /// in place.
        /// </summary>
        public bool CombineFlv(int tid, string[] flvs, string finalFile)
        {
            if (flvs.Length < 2)
            {
                return false;
            }
            if (File.Exists(finalFile))
            {
                try
                {
                    File.Delete(finalFile);
                }
                catch (Exception)
                {
                    throw new Exception("the destination file:" + finalFile + " is already exist, and can no be overwriten");
                }
            }
            foreach (string flv in flvs)
            {
                if (!File.Exists(flv))
                {
                    throw new Exception("the file " + flv + " dose not exist");
                }
                if (!Path.GetExtension(flv).ToLower().Equals(".flv"))
                {
                    throw new Exception("the file " + flv + " is not a flv file");
                }
            }
            // Counts merge passes, not clips, so OnCombindProgress divides by the number of
            // passes.
            this.mTotalFlv = flvs.Length - 1;
            string joined = flvs[0];
            string path = null;
            this.OnCombindProgress(tid, 1, this.mCurrentFlv, this.mTotalFlv);
            for (int i = 1; i < flvs.Length; i++)
            {
                this.mCurrentFlv = i;
                // Adding i keeps the names of successive passes apart even if the clock has not
                // moved between them.
                long ticks = DateTime.Now.Ticks + i;
                path = "tmp" + ticks + ".flv";
                if (!this.Combine2Flvs(tid, joined, flvs[i], path))
                {
                    return false;
                }
                // From the second pass on, the previous temporary result is deleted. The first
                // pass keeps flvs[0], because joined still names an input file at that point.
                if ((i > 1) && File.Exists(joined))
                {
                    File.Delete(joined);
                }
                joined = path;
                this.OnCombindProgress(tid, 100, this.mCurrentFlv, this.mTotalFlv);
            }
            this.OnCombindProgress(tid, 100, this.mCurrentFlv, this.mTotalFlv);
            // path is the last pass's output; the loop ran at least once because flvs has two or
            // more entries.
            if (File.Exists(path))
            {
                try
                {
                    File.Move(path, finalFile);
                    foreach (string flv in flvs)
                    {
                        File.Delete(flv);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the encoder with a fixed preset and blocks until it exits or Stop is called. It
        /// returns true only when the encoder exits with code 0 and the output file exists
        /// afterwards.
        /// </summary>
        public bool ConvertVideo(string fileName, string toFileName, VideoFormat fmt)
        {
            string cmdLine = string.Empty;
            mRequestStopped = false;

            switch (fmt)
            {
                case VideoFormat.M3GP:
                    cmdLine = To3GPCmdLine;
                    break;

                case VideoFormat.MP4:
                    cmdLine = ToMPEGCmdLine;
                    break;

                default:
                    break;
            }

            // Formats other than M3GP and MP4 leave the template empty and are refused.
            if (cmdLine == string.Empty)
            {
                return false;
            }

            string path = Path.GetDirectoryName(fileName);

            try
            {
                // Quotes are removed from the paths so each stays within the quotes the template
                // puts around it.
                cmdLine = string.Format(cmdLine, StripQuotes(fileName), StripQuotes(toFileName));

                // The encoder is taken from the executable's own folder and runs in the input
                // file's folder. stderr is redirected because OutLineHandler reads the progress
                // lines from it.
                ProcessStartInfo _proInfo = new ProcessStartInfo(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + ffmpeg, cmdLine);
                _proInfo.UseShellExecute = false;
                _proInfo.CreateNoWindow = true;
                _proInfo.RedirectStandardError = true;
                _proInfo.WorkingDirectory = path;

                using (Process p = Process.Start(_proInfo))
                {
                    // The handler is attached before BeginErrorReadLine starts the asynchronous
                    // reads, so no early line is missed.
                    p.ErrorDataReceived += new DataReceivedEventHandler(OutLineHandler);

                    p.BeginErrorReadLine();

                    // Checks the stop flag, sleeps DurationBase ms, then checks for exit. A stop
                    // kills the process and returns false without raising an event.
                    while (true)
                    {
                        if (this.mRequestStopped)
                        {
                            p.Kill();
                            return false;
                        }
                        Thread.Sleep(DurationBase);
                        if (p.HasExited)
                        {
                            break;
                        }
                    }


                    // Success needs both a zero exit code and an existing output file; only then
                    // is a final progress of 100 raised.
                    if (p.ExitCode == 0 && File.Exists(toFileName))
                    {
                        ProgressEvent progress = new ProgressEvent();
                        progress.progress = 100;

                        if (ConvertProgressEventHandler != null)
                        {
                            // BeginInvoke runs handlers on a thread pool thread, never on the UI
                            // thread. Handlers must marshal to the form themselves.
                            BeginEach(ConvertProgressEventHandler, null, progress);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like the three-argument overload, but the frame size comes from resolution, such
        /// as 320x240, instead of the preset's fixed size.
        /// </summary>
        public bool ConvertVideo(string fileName, string toFileName, VideoFormat fmt, string resolution)
        {
            string cmdLine = string.Empty;
            mRequestStopped = false;

            switch (fmt)
            {
                case VideoFormat.M3GP:
                    cmdLine = To3GPCmdLineWithResolution;
                    break;

                case VideoFormat.MP4:
                    cmdLine = ToMPEGCmdLineWithResolution;
                    break;

                default:
                    break;
            }

            if (cmdLine == string.Empty)
            {
                return false;
            }

            string path = Path.GetDirectoryName(fileName);

            try
            {
                cmdLine = string.Format(cmdLine, StripQuotes(fileName), StripQuotes(resolution), StripQuotes(toFileName));

                ProcessStartInfo _proInfo = new ProcessStartInfo(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + ffmpeg, cmdLine);
                _proInfo.UseShellExecute = false;
                _proInfo.CreateNoWindow = true;
                _proInfo.RedirectStandardError = true;
                _proInfo.WorkingDirectory = path;

                using (Process p = Process.Start(_proInfo))
                {
                    p.ErrorDataReceived += new DataReceivedEventHandler(OutLineHandler);

                    p.BeginErrorReadLine();

                    while (true)
                    {
                        if (this.mRequestStopped)
                        {
                            p.Kill();
                            return false;
                        }
                        Thread.Sleep(DurationBase);
                        if (p.HasExited)
                        {
                            break;
                        }
                    }


                    if (p.ExitCode == 0 && File.Exists(toFileName))
                    {
                        ProgressEvent progress = new ProgressEvent();
                        progress.progress = 100;

                        if (ConvertProgressEventHandler != null)
                        {
                            BeginEach(ConvertProgressEventHandler, null, progress);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// BeginInvoke takes a delegate with one handler only, so each handler is begun alone.
        /// </summary>
        private static void BeginEach(EventHandler<ProgressEvent> handlers, object sender, ProgressEvent e)
        {
            foreach (EventHandler<ProgressEvent> handler in handlers.GetInvocationList())
            {
                // The same sender and e go to every handler. The calls are not awaited, so this
                // method returns before the handlers finish.
                handler.BeginInvoke(sender, e, null, null);
            }
        }

        /// <summary>
        /// Removes every double quote; null stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Runs the encoder by file name from the startup folder with the given arguments. It
        /// returns everything the encoder wrote to stderr, which ReadToEnd collects until the
        /// stream closes. Standard output is redirected but not read. Any exception, such as an
        /// encoder that cannot start, gives null, and Retrieve takes null to mean that the encoder
        /// could not start.
        /// </summary>
        private static string GetProcessOutput(string cmd)
        {
            string result;
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(ffmpeg, cmd);
                si.WorkingDirectory = Application.StartupPath;
                si.ErrorDialog = false;
                si.RedirectStandardError = true;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
                si.UseShellExecute = false;
                using (Process myProcess = new Process())
                {
                    myProcess.StartInfo = si;
                    myProcess.Start();
                    result = myProcess.StandardError.ReadToEnd();
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The current and total parameters are not read; the fields are used instead, and tid goes
        /// to the handlers as sender.
        /// </summary>
        private void OnCombindProgress(int tid, int progress, int current, int total)
        {
            // Adds the step to the slots of the pairs already done, scaled to one pair's slot. For
            // example, with 4 clips, total 3, and the second pair at step 40: (1*100 + 40) / 3
            // gives 46. The last pair at step 100 reports 100.
            int overall = (int)(((this.mCurrentFlv - 1) * 100.0 + progress) / this.mTotalFlv);
            ProgressEvent evt = new ProgressEvent();
            evt.progress = overall;
            if (CombineProgressEventHandler != null)
            {
                BeginEach(CombineProgressEventHandler, tid, evt);
            }
        }

        /// <summary>
        /// Runs for each stderr line as the process reads it asynchronously. Every nonempty line
        /// goes to debug output, and a line containing progress=N raises N as progress with a null
        /// sender. Other lines raise nothing.
        /// </summary>
        private void OutLineHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                Debug.WriteLine(outLine.Data);

                Regex r = new Regex(progressPattern, options);
                Match match = r.Match(outLine.Data);
                if (match.Success)
                {
                    int i = Int32.Parse(match.Groups[1].Value);
                    ProgressEvent progress = new ProgressEvent();
                    progress.progress = i;
                    if (ConvertProgressEventHandler != null)
                    {
                        BeginEach(ConvertProgressEventHandler, null, progress);
                    }
                }
            }
        }

        /// <summary>
        /// Probes the clip for its length in milliseconds and its frame size, then writes one frame
        /// as an image at that size. If the encoder cannot start, both stay null and no image is
        /// written; a length the encoder cannot tell leaves duration null.
        /// </summary>
        public static void Retrieve(string filePath, string thumbnailPath, ref string resolution, ref string duration)
        {
            string src = " -i \"" + StripQuotes(filePath) + "\"";
            int index;
            string rest;

            resolution = null;
            duration = null;

            // get the duration and resoltuion
            string outMP = VideoManager.GetProcessOutput(src);
            if (outMP == null)
            {
                return;
            }

            // The length is the text between the first colon after Duration: and the next comma.
            // From Duration: 00:01:05.50, start it takes 00:01:05.50, which TryParse turns into
            // 65500 ms.
            index = outMP.IndexOf("Duration:");
            if (index != -1)
            {
                rest = outMP.Substring(index);
                index = rest.IndexOf(":");
                if (index != -1)
                {
                    rest = rest.Substring(index + 1);
                    int comaIndex = rest.IndexOf(",");
                    if (comaIndex != -1)
                    {
                        duration = rest.Substring(0, comaIndex).Trim();
                        // The encoder prints N/A when the length is unknown; that leaves null.
                        TimeSpan length;
                        duration = TimeSpan.TryParse(duration, out length) ? length.TotalMilliseconds.ToString() : null;
                    }
                }
            }

            // The frame size is the text after the second comma following Video: and before the
            // next [. From Video: h264, yuv420p, 640x360 [SAR 1:1] it takes 640x360. Output with
            // no [ after that point leaves resolution null.
            index = outMP.IndexOf("Video:");
            if (index != -1)
            {
                rest = outMP.Substring(index);

                index = rest.IndexOf(",");
                if (index != -1)
                {
                    rest = rest.Substring(index + 1);

                    index = rest.IndexOf(",");
                    if (index != -1)
                    {
                        rest = rest.Substring(index + 1);

                        index = rest.IndexOf("[");
                        if (index != -1)
                        {
                            resolution = rest.Substring(0, index).Trim();
                        }
                    }
                }
            }

            // The fallback is also what the caller gets back through resolution.
            if (resolution == null)
            {
                // if no resolution got
                resolution = "96*96";
            }

            // Writes one frame without audio as an image at the chosen size and overwrites any
            // existing file. The encoder's output and success are not checked.
            string cmdLine = " -y -i \"" + StripQuotes(filePath) + "\" -vframes 1 -an -f image2 -s \"" + StripQuotes(resolution) + "\" \"" + StripQuotes(thumbnailPath) + "\"";
            VideoManager.GetProcessOutput(cmdLine);
        }

        /// <summary>
        /// Duration-only version of the probe in Retrieve, with the same parsing; null when the
        /// encoder cannot start or cannot tell the length.
        /// </summary>
        private static string RetrieveDuration(string filePath)
        {
            string src = " -i \"" + StripQuotes(filePath) + "\"";
            int index;
            string duration = null;

            // get the duration
            string outMP = VideoManager.GetProcessOutput(src);
            if (outMP == null)
            {
                return null;
            }

            index = outMP.IndexOf("Duration:");
            if (index != -1)
            {
                string rest = outMP.Substring(index);
                index = rest.IndexOf(":");
                if (index != -1)
                {
                    rest = rest.Substring(index + 1);
                    int comaIndex = rest.IndexOf(",");
                    if (comaIndex != -1)
                    {
                        duration = rest.Substring(0, comaIndex).Trim();
                        TimeSpan length;
                        duration = TimeSpan.TryParse(duration, out length) ? length.TotalMilliseconds.ToString() : null;
                    }
                }
            }

            return duration;
        }

        /// <summary>
        /// Takes effect at the next poll of a running ConvertVideo, which then kills the encoder.
        /// </summary>
        public void Stop()
        {
            mRequestStopped = true;
        }
    }
}
