/*
 * Reads the 9-byte FLV file header and the body of an onMetaData script tag, and keeps the header
 * flags and a set of numeric metadata values together with where each value sits. Init must
 * succeed before IsFlv, which throws otherwise. The public ParseMetaData checks the leading name
 * and hands the rest of the buffer to a recursive private overload. That overload decodes one AMF0
 * value per call and moves a shared cursor forward through SeekTo. Each number read under a key is
 * passed to SetProperty, which fills the matching public field. Parsing ends with false as soon as
 * a value would run past the buffer or carries an unknown type marker.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VideoHelper
{
    class FlvHeader
    {
        private byte mSignatureF;
        private byte mSignatureL;
        private byte mSignatureV;
        private byte mVersion;
        /// <summary>
        /// Holds the whole flags byte, buf[4]. The audio and video flags are taken from it and
        /// reduced to 0 or 1.
        /// </summary>
        private byte mTypeFlagsReserved;
        private byte mTypeFlagsVideo; //是否包含视频流
        private int _DataOffset;
        /// <summary>
        /// Set only by a successful Init, and IsFlv refuses to answer until then.
        /// </summary>
        private bool mInited = false;
        private byte typeFlagsAudio; //是否包含音频流
        private Dictionary<string, double> dictProperty = new Dictionary<string, double>();
        /// <summary>
        /// Added to rawData positions in SetProperty and to rawData.Length for headSize, so those
        /// values are offsets shifted by 24 bytes rather than indexes into the metadata buffer.
        /// </summary>
        private const int FlvHeadCapSize = 24;
        /// <summary>
        /// Length of the file header that Init reads.
        /// </summary>
        public const int HEADER_LEN = 9;
        /// <summary>
        /// Filled by SetProperty when the matching key is met; a field whose key never appears
        /// keeps its default of 0.
        /// </summary>
        public double duration;
        public double width;
        public double height;
        public double videoDatarate;
        public double framerate;
        public double videoCodecid;
        public double audioDatarate;
        public double audioSamplerate;
        public double audioSampleSize;
        public double audioCodecid;
        public double fileSize;
        public bool stereo;
        /// <summary>
        /// durationPos and fileSizePos are set together with duration and fileSize. headSize is set
        /// by the public ParseMetaData and is -1 after a failed value parse.
        /// </summary>
        public int durationPos;
        public int fileSizePos;
        public int headSize;
        /// <summary>
        /// Expected tag name, compared ignoring case. The encoded name length must equal its 10
        /// characters exactly.
        /// </summary>
        private const string METADATA = "onMetaData";
        /// <summary>
        /// AMF0 type markers: each value in the buffer starts with one of these bytes, and the
        /// private ParseMetaData switches on it.
        /// </summary>
        private const byte NUMBER = 0;
        private const byte BOOLEAN = 1;
        private const byte STRING = 2;
        private const byte OBJECT = 3;
        private const byte MOVIECLIP = 4;
        private const byte NULL = 5;
        private const byte UNDEFINED = 6;
        private const byte REFERENCE = 7;
        private const byte ECMAARRAY = 8;
        private const byte END_OBJECT = 9;
        private const byte STRICTARRAY = 10;
        private const byte SCRIPTDATE = 11;
        private const byte LSTRING = 12;

        /// <summary>
        /// Takes exactly HEADER_LEN bytes, so a shorter or longer buffer returns false without
        /// changing any field. In the flags byte, the bit with value 4 marks audio and the bit with
        /// value 1 marks video, so a flags byte of 5 sets both. Bytes 5 to 8 are read big-endian as
        /// the data offset, so 00 00 00 09 gives 9.
        /// </summary>
        public bool Init(byte[] buf)
        {
            //buf length must be 9
            if (buf.Length != HEADER_LEN)
            {
                return false;
            }
            this.mSignatureF = buf[0];
            this.mSignatureL = buf[1];
            this.mSignatureV = buf[2];
            this.mVersion = buf[3];
            this.mTypeFlagsReserved = buf[4];
            this.typeFlagsAudio = (this.mTypeFlagsReserved & 4) == 0 ? (byte)0 : (byte)1;
            this.mTypeFlagsVideo = (byte)(this.mTypeFlagsReserved & 1);
            this._DataOffset = (int)Utils.ReadyNInt(buf, 5, 4);
            this.mInited = true;
            
            return true;
        }

        /// <summary>
        /// Compares the first three header bytes with the ASCII letters F, L and V. When Init has
        /// not succeeded it throws rather than returning false.
        /// </summary>
        public bool IsFlv()
        {
            if (!mInited)
            {
                throw new Exception("FlvHeader is not initiated");
            }

            return (mSignatureF == 'F' && mSignatureL == 'L' && mSignatureV == 'V');
        }

        /// <summary>
        /// Expects rawData to start with a one-byte type marker, which is not read, then a 2-byte
        /// big-endian name length and the name. Only a 10-byte name equal to onMetaData, ignoring
        /// case, is parsed, and decoding then starts at offset 13 with that name as the key. On
        /// success headSize becomes rawData.Length + 24, so a 276-byte buffer gives 300. A failed
        /// value parse sets it to -1, while a name mismatch returns false and leaves it as it was.
        /// </summary>
        public bool ParseMetaData(byte[] rawData)
        {
            uint strLength = Utils.ReadyNInt(rawData, 1, 2);
            if (strLength != METADATA.Length)
            {
                return false;
            }

            string name = ASCIIEncoding.Default.GetString(rawData, 3, (int)strLength);
            if (name.ToUpper() != METADATA.ToUpper())
            {
                return false;
            }

            int start = 3 + (int)strLength;
            bool rv = ParseMetaData(rawData, ref start, name, 0);
            if (rv)
            {
                headSize = FlvHeadCapSize + rawData.Length;
                return rv;
            }
            else
            {
                headSize = -1;
                return rv;
            }
        }

        /// <summary>
        /// Decodes the value at start: it consumes the type byte, then the payload, and leaves
        /// start on the first byte after the value so the caller's loop can continue there. key
        /// names the value for SetProperty and is null for array elements. depth goes one higher
        /// per nesting level but is not otherwise read.
        /// </summary>
        private bool ParseMetaData(byte[] rawData, ref int start, string key, int depth)
        {
            if (!SeekTo(ref start, 1, rawData.Length))
            {
                return false;
            }
            // SeekTo has already moved past the type byte, so that byte sits at start - 1.
            byte type = rawData[start - 1];

            int strLength;
            switch (type)
            {
                // The position passed on is the index of the double's first byte, so durationPos
                // and fileSizePos point at the 8 bytes that hold the value.
                case NUMBER:
                    {
                        double val = Utils.ReadDouble(rawData, start);
                        if (key != null)
                        {
                            SetProperty(key, val, start);
                        }
                        if (!SeekTo(ref start, 8, rawData.Length))
                        {
                            return false;
                        }
                        break;
                    }

                // The value is read but not stored, and only the cursor moves, by one byte.
                case BOOLEAN:
                    {
                        bool val = Utils.ReadBoolen(rawData, start);
                        if (!SeekTo(ref start, 1, rawData.Length))
                        {
                            return false;
                        }
                        break;
                    }

                // A 2-byte big-endian length is followed by that many bytes. The text is read but
                // kept nowhere.
                case STRING:
                    {
                        strLength = Utils.ReadInt16(rawData, start);
                        if (SeekTo(ref start, 2, rawData.Length))
                        {
                            string s = Utils.ReadString(rawData, start, strLength);
                            
                            if (!SeekTo(ref start, strLength, rawData.Length))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    }

                // Reads key/value pairs until a key length below 1 or until 3 or fewer bytes
                // remain. A zero key length is where the 00 00 09 end marker begins.
                case OBJECT:
                    {
                        int strlen = 0;
                        while (true)
                        {
                            if (start >= rawData.Length - 3)
                            {
                                break;
                            }
                        
                            strlen = Utils.ReadInt16(rawData, start);
                            if (strlen < 1)
                            {
                                break;
                            }

                            if (!SeekTo(ref start, 2, rawData.Length))
                            {
                                return false;
                            }

                            string strKey = Utils.ReadString(rawData, start, strlen);
                            
                            if (!SeekTo(ref start, strlen, rawData.Length))
                            {
                                return false;
                            }

                            // Nested values use the pair's own key, so a number such as duration
                            // inside a nested object also reaches SetProperty and overwrites an
                            // earlier value.
                            if (!ParseMetaData(rawData, ref start, strKey, depth + 1))
                            {
                                return false;
                            }
                        }

                        // The three bytes are read big-endian, so they equal END_OBJECT (9) only
                        // when they are 00 00 09. The object counts as parsed only when both the
                        // skip and that match succeed.
                        uint marker = Utils.ReadyNInt(rawData, start, 3);
                       
                        return (SeekTo(ref start, 3, rawData.Length) && (marker == END_OBJECT));
                    }

                // These markers carry no payload, so only the type byte is consumed.
                case MOVIECLIP:
                case NULL:
                case UNDEFINED:
                    {
                        break;
                    }

                // A reference carries a 2-byte index.
                case REFERENCE:
                    {
                        if (!SeekTo(ref start, 2, rawData.Length))
                        {
                            return false;
                        }
                        break;
                    }

                // Skips the 4-byte entry count without using it, then reads pairs exactly as
                // OBJECT does.
                case ECMAARRAY:
                    {
                        if (SeekTo(ref start, 4, rawData.Length))
                        {
                            for (; ; )
                            {
                                if (start >= rawData.Length - 3)
                                {
                                    break;
                                }

                                strLength = Utils.ReadInt16(rawData, start);
                                if (strLength < 1)
                                {
                                    break;
                                }

                                if (!SeekTo(ref start, 2, rawData.Length))
                                {
                                    return false;
                                }
                                string strKey = Utils.ReadString(rawData, start, strLength);
                               
                                if (!SeekTo(ref start, strLength, rawData.Length))
                                {
                                    return false;
                                }

                                if (!ParseMetaData(rawData, ref start, strKey, depth + 1))
                                {
                                    return false;
                                }
                            }
                            // An array that reaches the end of the buffer without an end marker
                            // still counts as parsed.
                            if (start == rawData.Length)
                            {
                                return true;
                            }

                            // The end marker is read only when at least 3 bytes remain. It must be
                            // 00 00 09, otherwise the array fails.
                            if (start < rawData.Length - 2)
                            {
                                uint marker = Utils.ReadyNInt(rawData, start, 3);
                                if (!SeekTo(ref start, 3, rawData.Length))
                                {
                                    return false;
                                }
                                
                                if (marker == END_OBJECT)
                                {
                                    return true;
                                }
                            }

                            return false;
                        }
                        else
                        {
                            return false;
                        }

                    }

                // An end marker in place of a value fails the parse.
                case END_OBJECT:
                    {
                        return false;
                    }

                // Reads the 4-byte count, then decodes up to that many values with a null key, so
                // numbers inside the array never reach SetProperty. The loop also stops once 3 or
                // fewer bytes remain, and that still counts as success.
                case STRICTARRAY:
                    {
                        uint arrayCount = Utils.ReadyNInt(rawData, start, 4);
                        if (SeekTo(ref start, 4, rawData.Length))
                        {
                            for (uint i = 0; (i < arrayCount) && (start < rawData.Length - 3); ++i)
                            {
                                if (!ParseMetaData(rawData, ref start, null, depth + 1))
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    }

                // Skips the 10-byte payload unread.
                case SCRIPTDATE:
                    {
                        if (!SeekTo(ref start, 10, rawData.Length))
                        {
                            return false;
                        }
                        break;
                    }

                // A long string has a 4-byte length before its bytes.
                case LSTRING:
                    {
                        if (!SeekTo(ref start, 4, rawData.Length))
                        {
                            return false;
                        }
                        // The length is read from the 4 bytes just skipped and compared with what
                        // remains, so start never moves past the end. With 20 bytes left, a length
                        // of 25 fails.
                        long lstrLength = Utils.ReadyNInt(rawData, start - 4, 4);
                        if (lstrLength > rawData.Length - start)
                        {
                            return false;
                        }
                        start += (int)lstrLength;
                        break;
                    }

                // Every marker from 0 to 12 has its own case, so only a larger byte lands here and
                // stops the whole parse.
                default:
                    {
                        return false;
                    }
            }

            return true;
        }

        /// <summary>
        /// Moves start by delta only when the new value stays within max, so start may land exactly
        /// on the buffer's end but never past it. On false, start is unchanged: start 98, delta 3
        /// and max 100 fail and start stays 98.
        /// </summary>
        private bool SeekTo(ref int start, int delta, int max)
        {
            if (start + delta <= max)
            {
                start += delta;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Matches keys case-sensitively; the two spellings of the sample-size key are the only
        /// variants accepted. Unknown keys are ignored, and a key met again overwrites the earlier
        /// value and position. For duration and filesize the stored position is pos + 24, so a
        /// double starting at index 40 gives 64.
        /// </summary>
        private void SetProperty(string key, double val, int pos)
        {
            switch (key)
            {
                case "duration":
                    this.duration = val;
                    this.durationPos = pos + FlvHeadCapSize;
                    break;

                case "width":
                    this.width = val;
                    break;

                case "height":
                    this.height = val;
                    break;

                case "videodatarate":
                    this.videoDatarate = val;
                    break;

                case "framerate":
                    this.framerate = val;
                    break;

                case "videocodecid":
                    this.videoCodecid = val;
                    break;

                case "audiodatarate":
                    this.audioDatarate = val;
                    break;

                case "audiosamplerate":
                    this.audioSamplerate = val;
                    break;

                case "audiosampleSize":
                    this.audioSampleSize = val;
                    break;

                case "audiosamplesize":
                    this.audioSampleSize = val;
                    break;

                case "audiocodecid":
                    this.audioCodecid = val;
                    break;

                case "filesize":
                    this.fileSize = val;
                    this.fileSizePos = pos + FlvHeadCapSize;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Value of header bytes 5 to 8 as set by Init; it is 0 before Init.
        /// </summary>
        public int DataOffset
        {
            get
            {
                return _DataOffset;
            }
        }

        /// <summary>
        /// typeFlagsAudio and mTypeFlagsVideo are only ever set to 0 or 1, so this property and
        /// IsVideoPresent compare against 1.
        /// </summary>
        public bool IsAudioPresent
        {
            get
            {
                if (this.typeFlagsAudio == 1)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsVideoPresent
        {
            get
            {
                if (this.mTypeFlagsVideo == 1)
                {
                    return true;
                }
                return false;
            }
        }

        public byte Version
        {
            get
            {
                return mVersion;
            }
        }
    }
}
