/*
 * Parses the gzip header and trailer around a deflate stream as a resumable state machine. When a
 * ReadBits result is below 0, ReadHeader or ReadFooter returns false and keeps m_state and
 * m_counter, so a later call continues where it stopped. ReadHeader must reach Done before
 * ReadFooter is called. ReadFooter then aligns the input and collects the CRC-32 and the length,
 * which Verify compares with values the caller computed.
 */
using System.Runtime.CompilerServices;

namespace jallaTia.Compression.Core
{
    internal class GZipDecoder:IInflateStreamDecoder
    {
        public enum GZipState
        {
            /// <summary>
            /// States run in declared order up to Done. ReadCRC32 and ReadSize come after Done and
            /// are handled only by ReadFooter.
            /// </summary>
            ReadMagic = 0, 
            ReadCM = 1,
            ReadFLG =2,
            ReadNext6Bytes=3,
            ReadXLen=4,
            ReadXLenData = 5,
            ReadFileName=6,
            ReadComment=7,
            ReadCRC16=8,
            Done=9,
            ReadCRC32=10,
            ReadSize=11
        };
        
        private InflateInput m_input;
        private GZipState m_state;
        private int m_flag;
        /// <summary>
        /// Byte counter for the multi-byte states. It survives a false return, so resumed reads do
        /// not repeat bytes already skipped.
        /// </summary>
        private int m_counter;
        // extra data length .. with XLEN field
        private int m_extraDataLen;
        /// <summary>
        /// The trailer CRC-32 and the uncompressed length, built up little-endian by ReadFooter.
        /// </summary>
        private uint m_checksum;
        private int m_size;
        
        public GZipDecoder(InflateInput input)
        {
            this.m_input = input;
            this.m_state = GZipState.ReadMagic;
            this.m_counter = 0;
        }

        public bool ReadHeader()
        {
            int value;
            while(true)
            {
                switch (m_state)
                {
                    case GZipState.ReadMagic :
                        // The gzip ID bytes 0x1F and 0x8B arrive low byte first in the 16-bit
                        // read, hence 0x8B1F.
                        if ((value = m_input.ReadBits(16)) < 0)
                        {
                            return false;
                        }
                        if (value != 0x8B1F)
                        {
                            throw new CompressionException("Invalid GZip Header."); 
                        }         
                        m_state = GZipState.ReadCM;
                        break;

                    case GZipState.ReadCM : 
                        if ((value = m_input.ReadBits(8)) < 0)
                        {
                            return false;
                        }
                        // Method 8 is deflate, the only method gzip defines.
                        if (value != 8)
                        {
                            throw new CompressionException("Unsupported Compression Method.");
                        }
                        m_state = GZipState.ReadFLG; 
                        break;

                    case GZipState.ReadFLG : 
                        if ((value = m_input.ReadBits(8)) < 0)
                        {
                            return false;
                        }
                        // The FLG bits tested below are 0x02 for the header CRC, 0x04 for the
                        // extra field, 0x08 for the file name and 0x10 for the comment.
                        m_flag = value;
                        m_state = GZipState.ReadNext6Bytes;
                        break;

                    // These are the modification time, extra flags and OS bytes; m_counter starts
                    // at 0 from the constructor.
                    case GZipState.ReadNext6Bytes :
                        // ignoring next 6 bytes 
                        while (m_counter < 6)
                        {
                            if ((value = m_input.ReadBits(8)) < 0)
                            {
                                return false;
                            }
                            m_counter++;
                        }
                        m_state = GZipState.ReadXLen; 
                        break;

                    case GZipState.ReadXLen : 
                        // XLEN gives how many extra-field bytes follow. m_counter is reset here
                        // because it still holds 6.
                        if ((m_flag & 0x04) > 0)
                        {
                            if ((value = m_input.ReadBits(16)) < 0)
                            {
                                return false;
                            }
                            m_extraDataLen = value;
                            m_counter = 0;
                            m_state = GZipState.ReadXLenData; 
                        }
                        else 
                        {
                            m_state = GZipState.ReadFileName;
                        }
                        break;

                    case GZipState.ReadXLenData : 
                        while (m_counter < m_extraDataLen)
                        {
                            if ((value = m_input.ReadBits(8) ) < 0)
                            {
                                return false;
                            }
                            m_counter++;
                        }
                        m_state = GZipState.ReadFileName; 
                        break;

                    // The name and the comment are zero-terminated and discarded.
                    case GZipState.ReadFileName : 
                        if ((m_flag & 0x08) > 0)
                        {
                            if (!this.ReadNullTerminatedString())
                            {
                                return false;
                            }
                        }
                        m_state = GZipState.ReadComment; 
                        break;

                    case GZipState.ReadComment : 
                        if ((m_flag & 0x10) > 0)
                        {
                            if (!this.ReadNullTerminatedString())
                            {
                                return false;
                            }
                        }
                        m_state = GZipState.ReadCRC16;
                        break;

                    case GZipState.ReadCRC16 : 
                        // The header CRC-16 is read and discarded, not checked.
                        if ((m_flag & 0x02) > 0)
                        {
                            if ((value = m_input.ReadBits(16) ) < 0)
                            {
                                return false;
                            }
                        }
                        m_state = GZipState.Done;
                        break;

                    case GZipState.Done : 
                        // Reset so that the byte counts in ReadFooter start from 0.
                        m_counter = 0;
                        return true;
                }
            }
        }

        public bool ReadFooter ()
        {
            int returnByte;
            while (true) 
            {
                switch (m_state)
                {
                    case GZipState.Done :
                        // The trailer follows the deflate data on a byte boundary, so the input is
                        // aligned before its bytes are read.
                        m_input.Align();
                        m_state = GZipState.ReadCRC32;
                        break;

                    case GZipState.ReadCRC32 : 
                        while (m_counter < 4)
                        {
                            if ((returnByte = m_input.ReadBits(8)) < 0)
                            {
                                return false;
                            }
                            // Bytes arrive least significant first: 0x78, 0x56, 0x34, 0x12 build
                            // 0x12345678.
                            m_checksum |= (uint)(returnByte << (m_counter * 8));
                            m_counter++;
                        }
                        // Cleared here so that ReadSize counts its own four bytes.
                        m_counter = 0;
                        m_state = GZipState.ReadSize; 
                        break;

                    case GZipState.ReadSize : 
                        while(m_counter < 4)
                        {
                            if ((returnByte = m_input.ReadBits(8)) < 0)
                            {
                                return false;
                            }
                            m_size |= (returnByte << (m_counter *8));
                            m_counter++;
                        }
                        // The state stays ReadSize with m_counter at 4, so a repeated call returns
                        // true at once.
                        return true;
                }
            } 
        }

        /// <summary>
        /// The CRC is checked before the size. With throwException false, a mismatch just returns
        /// false.
        /// </summary>
        public bool Verify (uint checksum, int size, bool throwException)
        {
            if (m_checksum != checksum)
            {
                if (throwException)
                {
                    throw new CompressionException("Invalid CRC.");
                }

                return false;
            }
            if (m_size != size)
            {
                if(throwException)
                {
                    throw new CompressionException("Invalid Size.");
                }
                return false;
            }
            return true;
        }

        private bool ReadNullTerminatedString()
        {
            int returnByte;
            // No count is kept, so a call resumed after a false return keeps reading until the
            // zero byte.
            do
            {
                if ((returnByte = this.m_input.ReadBits(8)) < 0)
                {
                    return false;
                }
            }
            while(returnByte != 0);
            return true;
        }
    }
}
