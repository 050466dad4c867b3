/*
 * Scans FLV data held in streams or byte arrays tag by tag, parsing script-tag metadata into one
 * shared FlvHeader and finding the last key frame that lies wholly inside a given byte count. It
 * also writes a new file from header bytes with duration and length patched in, then appends
 * further tag data whose audio and video timestamps are shifted by a base value. Every scan resets
 * and advances the shared mOffset counter through ReadNbytesFromStream and IncreaseOffset, so tag
 * offsets are relative to where that scan began. CreateHead must run before AppendStream, since it
 * sets the target path. The metadata properties hold parsed values only after CalcStartPosition or
 * ReadHeadFromStream succeeds.
 */
using System;
using System.Windows.Forms;
using System.IO;
namespace VideoHelper
{
    class FlvFile
    {
        private string mFlvFile;
        /// <summary>
        /// Replaced by each key frame that CalcStartPosition accepts, so it ends as the last
        /// accepted key frame's tag.
        /// </summary>
        private FlvTag _currentTag = new FlvTag();

        /// <summary>
        /// Init and ParseMetaData fill this during scans, and the public properties read straight
        /// from it; every scan parses into this same object.
        /// </summary>
        private readonly FlvHeader header = new FlvHeader();

        /// <summary>
        /// This and mKeyframePos are not reset between calls, so a scan that accepts no key frame
        /// still reports the previous call's timestamp and position.
        /// </summary>
        private uint mTimeStamp;
        private uint mKeyframePos;
        /// <summary>
        /// Counts bytes consumed or skipped since the current scan began; each scanning method sets
        /// it to zero first.
        /// </summary>
        private uint mOffset = 0;

        /// <summary>
        /// Walks tags from the current stream position and reports the timestamp and header offset
        /// of the last key frame whose body ends before bytesReceived. It returns true only when
        /// the walk stops because the next tag body would reach bytesReceived. After the first
        /// checks, any failed read, bad header or UNKNOWN tag returns false with both outputs left
        /// at zero. With fromBeginning false, the stream must already sit on a 4-byte
        /// previous-tag-size field, and offsets count from there.
        /// </summary>
        public bool CalcStartPosition(Stream inStream, long bytesReceived, bool fromBeginning, ref uint startSecond, 
            ref uint startPosition)
        {
            if (inStream == null)
            {
                return false;
            }
            if (bytesReceived < FlvHeader.HEADER_LEN)
            {
                return false;
            }

            startSecond = 0;
            startPosition = 0;

            mOffset = 0;

            // The file header is read only at the file start; its IsFlv check is what rejects
            // non-FLV input.
            if (fromBeginning)
            {
                byte[] flvHRaw = new byte[FlvHeader.HEADER_LEN];
                if (!ReadNbytesFromStream(inStream, flvHRaw))
                {
                    return false;
                }
                if (!header.Init(flvHRaw))
                {
                    return false;
                }

                if (!header.IsFlv())
                {
                    return false;
                }
            }

            // Each loop pass consumes one 4-byte previous-tag-size field followed by one tag
            // header, matching the FLV layout in which that field precedes every tag.
            byte[] TagHeadLen = new byte[4];
            byte[] TagHeadRaw = new byte[FlvTag.TAG_HEADER_LEN];
            
            while (true)
            {
                //控制输出流长度不能超过文件总长度
                if (!ReadNbytesFromStream(inStream, TagHeadLen))
                {
                    return false;
                }
                Utils.ReadyNInt(TagHeadLen, 0, 4);

                if (!ReadNbytesFromStream(inStream, TagHeadRaw))
                {
                    return false;
                }
                FlvTag currTag = new FlvTag();
                currTag.Init(TagHeadRaw);
                // ReadNbytesFromStream has already added TAG_HEADER_LEN to mOffset, so subtracting
                // it gives the position where this tag header started.
                currTag.Offset = mOffset - FlvTag.TAG_HEADER_LEN;

                if (currTag.Type == FlvTag.DataType.UNKNOWN)
                {
                    return false;
                }

                TraceTagOut(currTag);

                // Counts body bytes already read, so the skip below covers only the rest of the
                // body.
                int nOffInc = 0;
                if (currTag.Type == FlvTag.DataType.SCRIPT)
                {
                    // The whole script body is read rather than skipped, because its metadata is
                    // parsed into header.
                    byte[] TagData = new byte[(int) currTag.DataSize];
                    if (!ReadNbytesFromStream(inStream, TagData))
                    {
                        return false;
                    }

                    if (header == null)
                    {
                        return false;
                    }
                    if (!header.ParseMetaData(TagData))
                    {
                        return false;
                    }

                    // With the whole body consumed, the remaining size is zero, so IncreaseOffset
                    // succeeds without checking bytesReceived and no seek follows.
                    nOffInc = (int) currTag.DataSize;
                }
                else if (currTag.Type == FlvTag.DataType.VEDIO)
                {
                    // Only the first body byte of a video tag is read and handed to SetTagData
                    // before FrameType is tested below; the rest is skipped.
                    byte[] TagData = new byte[1];
                    if (!ReadNbytesFromStream(inStream, TagData))
                    {
                        return false;
                    }

                    currTag.SetTagData(TagData[0]);

                    nOffInc = 1;
                }

                uint nTagSize = currTag.DataSize;
                // Stops the walk once the rest of this body would reach bytesReceived. Example:
                // mOffset 900 with 100 body bytes left and bytesReceived 1000 gives 1000, which is
                // not below 1000, so the loop breaks before this tag can be taken. A video tag
                // with DataSize 0 gives -1, which also breaks.
                if (!IncreaseOffset((int) nTagSize - nOffInc, bytesReceived))
                {
                    break;
                }

                // Because this comes after the bytesReceived check, it only records key frames
                // whose whole body lies within the received bytes.
                if (currTag.FrameType == FlvTag.VidioFrameType.KEY_FRAME)
                {
                    _currentTag = currTag;
                    mTimeStamp = currTag.TimeStamp;
                    // Points at the tag header start.
                    mKeyframePos = currTag.Offset;
                }

                // Audio tags skip their whole body, and video tags skip all but the byte already
                // read; the relative seek needs a seekable stream.
                if (currTag.Type != FlvTag.DataType.SCRIPT && nTagSize - nOffInc > 0)
                {
                    inStream.Seek(nTagSize - nOffInc, System.IO.SeekOrigin.Current);
                }
            }

            startSecond = mTimeStamp;
            startPosition = mKeyframePos;
            return true;
        }

        /// <summary>
        /// Hands rawData to Utils.WriteDouble at durationPos and fileSizePos with duration and
        /// length, then writes it as a new file and stores the path for AppendStream, even if
        /// creation then fails. FileMode.CreateNew throws if the file exists, which the catch turns
        /// into false. The caller's array itself is altered.
        /// </summary>
        public bool CreateHead(string fileName, byte[] rawData, double duration, int durationPos, double length, int fileSizePos)
        {
            try
            {
                mFlvFile = fileName;
                using (FileStream _out = new FileStream(mFlvFile, FileMode.CreateNew))
                {
                    Utils.WriteDouble(rawData, durationPos, duration);
                    Utils.WriteDouble(rawData, fileSizePos, length);
                    _out.Write(rawData, 0, rawData.Length);
                    _out.Flush();
                    _out.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the same result as the array overload but copies ms1 in chunks of at most 1024000
        /// bytes and patches only the first chunk, so durationPos and fileSizePos must fall within
        /// it. ms1 is closed once copied.
        /// </summary>
        public bool CreateHead(string fileName, MemoryStream ms1, double duration, int durationPos, double length, int fileSizePos)
        {
            try
            {
                mFlvFile = fileName;
                using (FileStream fileOut = new FileStream(mFlvFile, FileMode.CreateNew))
                {
                    // A stream no longer than 1024000 bytes is copied whole here, and the loop
                    // below never runs.
                    long fileLength = ms1.Length > 1024000 ? 1024000 : ms1.Length;
                    byte[] writeBuffer = new byte[fileLength];              //最大长度1M
                    ms1.Seek(0, SeekOrigin.Begin);
                    ms1.Read(writeBuffer, 0, (int)fileLength);

                    long pos = fileLength;
                    Utils.WriteDouble(writeBuffer, durationPos, duration);
                    Utils.WriteDouble(writeBuffer, fileSizePos, length);

                    fileOut.Write(writeBuffer, 0, writeBuffer.Length);

                    // Example: a 2500000-byte stream is written as 1024000, 1024000 and 452000
                    // bytes, with pos ending at 2500000.
                    while (pos < ms1.Length)
                    {
                        fileLength = ms1.Length - pos > 1024000 ? 1024000 : ms1.Length - pos;
                        ms1.Seek(pos, SeekOrigin.Begin);
                        ms1.Read(writeBuffer, 0, (int)fileLength);
                        fileOut.Write(writeBuffer, 0, (int)fileLength);
                        pos += fileLength;
                    }
                    ms1.Close();

                    fileOut.Flush();
                    fileOut.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Shifts the audio and video timestamps in rawData by baseDuration, then appends the bytes
        /// to the file that CreateHead named. Without a prior CreateHead the path is null,
        /// FileStream throws and false is returned. rawData is written even when UpdateTimeStamp
        /// stops early, and that call also resets mOffset.
        /// </summary>
        public bool AppendStream(byte[] rawData, double baseDuration)
        {
            try
            {
                using (FileStream file = new FileStream(mFlvFile, FileMode.Append))
                {
                    UpdateTimeStamp(ref rawData, baseDuration);
                    file.Write(rawData, 0, rawData.Length);
                    file.Flush();
                    file.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads HEADER_LEN bytes from the file start and tests them with IsFlv. ReadWrite sharing
        /// lets a file still open for writing elsewhere be tested, and any open or read exception
        /// gives false.
        /// </summary>
        public bool IsFlvFile(string fileName)
        {
            try
            {
                using (System.IO.FileStream inFile = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    byte[] head = new byte[FlvHeader.HEADER_LEN];
                    inFile.Read(head, 0, FlvHeader.HEADER_LEN);

                    FlvHeader headerTest = new FlvHeader();
                    headerTest.Init(head);
                    return headerTest.IsFlv();
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the FLV header, the first previous-tag-size field and the first tag, which must be
        /// a script tag, then parses its metadata into header. Unlike CalcStartPosition, it checks
        /// bytesReceived only against the header length and reads no further tags.
        /// </summary>
        public bool ReadHeadFromStream(Stream inStream, long bytesReceived)
        {
            if (inStream == null || (bytesReceived < FlvHeader.HEADER_LEN))
            {
                return false;
            }

            mOffset = 0;
            byte[] flvHRaw = new byte[FlvHeader.HEADER_LEN];
            if (!ReadNbytesFromStream(inStream, flvHRaw))
            {
                return false;
            }
            if (!header.Init(flvHRaw))
            {
                return false;
            }

            if (!header.IsFlv())
            {
                return false;
            }

            byte[] TagHeadLen = new byte[4];
            byte[] TagHeadRaw = new byte[FlvTag.TAG_HEADER_LEN];

            if (!ReadNbytesFromStream(inStream, TagHeadLen))
            {
                return false;
            }
            Utils.ReadyNInt(TagHeadLen, 0, 4);

            if (!ReadNbytesFromStream(inStream, TagHeadRaw))
            {
                return false;
            }
            FlvTag currTag = new FlvTag();
            currTag.Init(TagHeadRaw);
            currTag.Offset = mOffset - FlvTag.TAG_HEADER_LEN;

            TraceTagOut(currTag);

            if (currTag.Type != FlvTag.DataType.SCRIPT)
            {
                return false;
            }

            byte[] TagData = new byte[(int)currTag.DataSize];
            if (!ReadNbytesFromStream(inStream, TagData))
            {
                return false;
            }

            if (!header.ParseMetaData(TagData))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zero returns true without checking the limit, and a negative amount returns false
        /// without moving mOffset; otherwise mOffset advances even when false is returned. Example:
        /// mOffset 100 plus 50 against a limit of 150 gives 150 and false, while a limit of 151
        /// gives true.
        /// </summary>
        private bool IncreaseOffset(int bytesToIncrease, long bytesReceived)
        {
            if (bytesToIncrease != 0)
            {
                if (bytesToIncrease < 0)
                {
                    return false;
                }
                mOffset += (uint) bytesToIncrease;
                if (mOffset >= bytesReceived)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills buf completely from s or returns false; a null or empty buffer, passing the
        /// stream's length, a short read or a read exception each give false.
        /// </summary>
        private bool ReadNbytesFromStream(Stream s, byte[] buf)
        {
            if (buf == null || buf.Length < 1)
            {
                return false;
            }

            // The offset advances before the read, so on failure mOffset still counts these bytes.
            // A read may end on the stream's last byte, so the limit is one past it.
            if (!IncreaseOffset(buf.Length, s.Length + 1)) //受到的数据长度不够
            {
                return false;
            }
            try
            {
                // A single Read call is made, so a stream returning fewer bytes than asked is
                // treated as a failure and is not read again.
                int bytesRead = s.Read(buf, 0, buf.Length);
                if (bytesRead <= 0)
                {
                    return false;
                }
                return bytesRead == buf.Length;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private void TraceTagOut(FlvTag tag)
        {
            string tyStr = null;
            string frStr = "o";
            switch (tag.Type)
            {
                case FlvTag.DataType.VEDIO:
                    tyStr = "vedio";
                    if (tag.FrameType == FlvTag.VidioFrameType.KEY_FRAME)
                    {
                        frStr = "key";
                    }
                    break;
                case FlvTag.DataType.AUDIO:
                    tyStr = "audio";
                    break;
                case FlvTag.DataType.SCRIPT:
                    tyStr = "script";
                    break;
                default:
                    tyStr = "unknown";
                    break;
            }
        }

        /// <summary>
        /// Walks rawData as back-to-back tags, each a tag header, its body and a 4-byte trailing
        /// size field, and adds baseDuration to every audio and video timestamp in place. It
        /// returns true when the walk reaches the array's end, and false on a script tag or on
        /// leftover bytes too short for a tag header; earlier tags keep their changes. Example: one
        /// tag with DataSize 100 in an array TAG_HEADER_LEN plus 104 bytes long ends exactly at the
        /// end, so the loop breaks and true is returned.
        /// </summary>
        private bool UpdateTimeStamp(ref byte[] rawData, double baseDuration)
        {
            using (MemoryStream memIn = new MemoryStream(rawData))
            {
                mOffset = 0;
                // The cast drops any fraction, so 1500.9 adds 1500 to each timestamp, and its
                // units must match the tag timestamps.
                uint tBase = (uint)baseDuration;

                byte[] TagHeadRaw = new byte[FlvTag.TAG_HEADER_LEN];

                while (true)
                {
                    if (!ReadNbytesFromStream(memIn, TagHeadRaw))
                    {
                        return false;
                    }
                    FlvTag currTag = new FlvTag();
                    currTag.Init(TagHeadRaw);
                    currTag.Offset = mOffset - FlvTag.TAG_HEADER_LEN;

                    TraceTagOut(currTag);

                    switch (currTag.Type)
                    {
                        case FlvTag.DataType.VEDIO:
                        case FlvTag.DataType.AUDIO:
                            // FLV tag headers keep the timestamp's low 24 bits in bytes 4 to 6 and
                            // its upper 8 bits in byte 7, the extension byte, which receives
                            // element 0 of stampBytes.
                            byte[] stampBytes = Utils.UInt32ToArry(currTag.TimeStamp + tBase);
                            rawData[currTag.Offset + 4] = stampBytes[1];
                            rawData[currTag.Offset + 5] = stampBytes[2];
                            rawData[currTag.Offset + 6] = stampBytes[3];
                            rawData[currTag.Offset + 7] = stampBytes[0];
                            break;
                        case FlvTag.DataType.SCRIPT:
                            // Appended bytes must hold no script tag; the walk stops here, and
                            // later tags keep their old timestamps.
                            return false;
                        case FlvTag.DataType.UNKNOWN:
                        default:
                            break;
                    }

                    uint tagSize = currTag.DataSize;
                    // Skips the body plus the trailing 4-byte size field; reaching memIn.Length
                    // means the last tag has been passed.
                    if (!IncreaseOffset((int) tagSize + 4, memIn.Length))
                    {
                        break;
                    }

                    memIn.Seek(tagSize + 4, System.IO.SeekOrigin.Current);
                }
            }

            return true;
        }

        /// <summary>
        /// Each property below reads header directly and parses nothing itself, so it reflects the
        /// last metadata parsed.
        /// </summary>
        public double Duration
        {
            get { return header.duration; }
        }

        public int DurationPos
        {
            get { return header.durationPos; }
        }

        public double FileSize
        {
            get { return header.fileSize; }
        }

        public int FileSizePos
        {
            get { return header.fileSizePos; }
        }

        public int HeadSize
        {
            get { return header.headSize; }
        }

        public double Height
        {
            get { return header.height; }
        }

        public double Width
        {
            get { return header.width; }
        }
    }
}
