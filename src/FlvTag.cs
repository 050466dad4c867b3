/*
 * Decodes the 11-byte header of one FLV tag into its type, payload size, timestamp and stream id,
 * and derives the video frame type from a separate payload byte. Init reads the header. SetTagData
 * must be given the payload's first byte before FrameType means anything, and Offset holds
 * whatever the caller stores.
 */
using System;

namespace VideoHelper
{
    class FlvTag
    {
        /// <summary>
        /// Values 1 to 5 match the upper four bits of a video payload's first byte; UNKNOWN covers
        /// everything else.
        /// </summary>
        public enum VidioFrameType {
            KEY_FRAME = 1,

            INTER_FRAME = 2,
	
            H263 = 3,
	
            GENERATED_KEYFRAME = 4,
	
            COMM_FRAME = 5,

            UNKNOWN = 6
        };

        public enum DataType
        {
            VEDIO,
            AUDIO,
            SCRIPT,
            UNKNOWN
        };

        /// <summary>
        /// Length of the tag header that Init reads.
        /// </summary>
        public const int TAG_HEADER_LEN = 11;

        private byte[] _dataSize = new byte[3];
        private byte[] _timeStamp = new byte[3];
        private byte[] _streamId = new byte[3];
     
        private byte _tagType;
        private uint mDataSize;
        private uint mTimeStamp;
        private byte _timeStampExtended;
        private uint mStreamId;
        private uint mOffset;
        /// <summary>
        /// First payload byte. It is 0 until SetTagData is called, and in that case FrameType
        /// returns UNKNOWN.
        /// </summary>
        private byte _tagData;

        /// <summary>
        /// Accepts any buffer of at least 11 bytes and reads only the first 11; size, timestamp and
        /// stream id are big-endian. Byte 7 supplies the upper 8 bits of the timestamp, so bytes 00
        /// 01 00 with byte 7 equal to 1 give 256 + 16777216 = 16777472.
        /// </summary>
        public bool Init(byte[] buf)
        {
            if (buf.Length < TAG_HEADER_LEN)
            {
                return false;
            }

            this._tagType = buf[0];
            this.mDataSize = Utils.ReadyNInt(buf, 1, 3);
            this.mTimeStamp = Utils.ReadyNInt(buf, 4, 3);
            this._timeStampExtended = buf[7];
            this.mTimeStamp += ((uint)this._timeStampExtended) << 24;
            this.mStreamId = Utils.ReadyNInt(buf, 8, 3);

            return true;
        }

        public void SetTagData(byte b)
        {
            this._tagData = b;
        }

        public uint DataSize
        {
            get
            {
                return mDataSize;
            }
        }

        public VidioFrameType FrameType
        {
            get
            {
                if (Type == DataType.VEDIO)
                {
                    // Takes the upper nibble, so a byte of 0x17 gives 1, KEY_FRAME. For tags that
                    // are not video, no bits are read.
                    byte b = (byte)((_tagData & 0xF0) >> 4);
                    switch (b)
                    {
                        case 1:
                            {
                                return VidioFrameType.KEY_FRAME;
                            }
                        case 2:
                            {
                                return VidioFrameType.INTER_FRAME;
                            }
                        case 3:
                            {
                                return VidioFrameType.H263;
                            }
                        case 4:
                            {
                                return VidioFrameType.GENERATED_KEYFRAME;
                            }
                        case 5:
                            {
                                return VidioFrameType.COMM_FRAME;
                            }
                    }
                }

                return VidioFrameType.UNKNOWN;
            }
        }

        public uint Offset
        {
            get
            {
                return mOffset;
            }

            set
            {
                mOffset = value;
            }
        }

        public uint TimeStamp
        {
            get
            {
                return mTimeStamp;
            }
        }

        /// <summary>
        /// Tag type byte 8 is audio, 9 is video and 18 (0x12) is script data; any other value is
        /// UNKNOWN.
        /// </summary>
        public DataType Type
        {
            get
            {
                if (_tagType == 0x08)
                {
                    return DataType.AUDIO;
                }
                else if (_tagType == 0x09)
                {
                    return DataType.VEDIO;
                }
                else if (_tagType == 0x12)
                {
                    return DataType.SCRIPT;
                }
                else
                {
                    return DataType.UNKNOWN;
                }
            }
        }
    }
}
