/*
 * Collects compressed output in a byte array supplied by the caller. It writes whole bytes, 16-bit
 * values or 32-bit values in a chosen byte order, or a bit stream packed least-significant bit
 * first. Bits gather in a 32-bit buffer and go out two bytes at a time once 16 are pending. Align
 * flushes the rest of the bits, padding the last byte with zero bits. Reset installs a new array
 * and rewinds the position, while TotalOutput keeps counting across arrays. Byte writes go
 * straight to the array and skip the bit buffer, so pending bits must be flushed with Align before
 * the two kinds of write are mixed.
 */
using System;

namespace jallaTia.Compression.Core
{
    internal class DeflateOutput
    {
        /// <summary>
        /// The caller owns this array and Reset swaps it. No write checks for room, so callers must
        /// consult GetAvailableSpace or GetAvailableBits first, or the array index throws.
        /// </summary>
        private byte[] m_buffer;
        // Next position in buffer to use.
        private int m_position;
        // Contains partially calculated data, that hasn't been output yet.
        private uint m_bitBuffer;
        // Number of bits in bitBuffer.
        private int m_bitCount;
        // Total number of bytes output so for, including the pending bits.
        private int m_totalOutput;
        
        public DeflateOutput()
        {
            this.m_totalOutput = 0;
        }

        public int Position
        {
            get {return m_position;}
        }

        /// <summary>
        /// This count grows only when bytes reach the array. Bits still pending in the bit buffer
        /// are not counted until they are flushed.
        /// </summary>
        public int TotalOutput
        {
            get {return m_totalOutput;}
            set { m_totalOutput = value; }
        }

        public byte[] Buffer
        {
            get {return m_buffer;}
        }

        /// <summary>
        /// The position always returns to 0. Passing false for resetBitBuffer carries any pending
        /// bits over into the new array.
        /// </summary>
        public void Reset (byte[] buffer, bool resetBitBuffer)
        {
            m_buffer = buffer;
            m_position = 0;
            if (resetBitBuffer)
            {
                m_bitBuffer = 0;
                m_bitCount = 0;
            }
        }

        public int GetAvailableSpace()
        {
            return (m_buffer.Length - m_position);
        }

        public int GetAvailableBits()
        {
            // Example: 10 free bytes with 5 bits pending give 80 - 5 = 75.
            return (this.GetAvailableSpace() * 8 - m_bitCount);
        }

        public void Write(byte value) 
        {
            m_buffer[m_position++] = value;
            this.m_totalOutput++;
        }

        public void Write(ushort value) 
        {
            // Defaults to big-endian, high byte first.
            this.Write(value, true);
        }

        public void Write(ushort value, bool bigEndian) 
        {
            if (bigEndian)
            {
                m_buffer[m_position++] = (byte)(value >> 8);
                m_buffer[m_position++] = (byte)value;
            }
            else
            {
                m_buffer[m_position++] = (byte)value;
                m_buffer[m_position++] = (byte)(value >> 8);
            }
            this.m_totalOutput+=2;
        }

        public void Write(int value, bool bigEndian) 
        {
            if (bigEndian)
            {
                m_buffer[m_position++] = (byte)((value >> 24) & 0xff);
                m_buffer[m_position++] = (byte)((value >> 16) & 0xff);
                m_buffer[m_position++] = (byte)((value >> 8) & 0xff);
                m_buffer[m_position++] = (byte)(value  & 0xff);
            }
            else
            {
                m_buffer[m_position++] = (byte)(value  & 0xff);
                m_buffer[m_position++] = (byte)((value >> 8) & 0xff);
                m_buffer[m_position++] = (byte)((value >> 16) & 0xff);
                m_buffer[m_position++] = (byte)((value >> 24) & 0xff);
            }
            this.m_totalOutput+=4;
        }

        public void Write(byte[] block, int offset, int length) 
        {
            Array.Copy(block, offset, m_buffer, m_position, length);
            m_position+= length;
            this.m_totalOutput+=length;
        }

        public void Write(byte[] block) 
        {
            Write(block, 0, block.Length);
        }

        public void WriteBits(uint bits, int count)
        {
            // Only the low count bits are kept, so stray high bits cannot OR into the slots of
            // later fields. After each call fewer than 16 bits stay pending, so count must be 16
            // or less for the sum to fit in 32 bits.
            bits &= (((uint)1 << count) -1);
            m_bitBuffer |= bits << m_bitCount;
            m_bitCount += count;
            // New bits sit above the pending ones. Example: with 14 bits pending, 5 more make 19,
            // so two bytes go out and 3 bits remain.
            if (m_bitCount >= 16)
            {
                // The low byte goes out first, matching the LSB-first bit order.
                m_buffer[m_position++] = (byte)m_bitBuffer;
                m_buffer[m_position++] = (byte)(m_bitBuffer >> 8);
                m_bitBuffer >>= 16;
                m_bitCount -= 16;
                this.m_totalOutput+=2;
            }

        }

        public void Align()
        {
            // Example: 11 pending bits give one full byte here and then a second byte holding the
            // remaining 3 bits, zero-padded above.
            while (m_bitCount >= 8)
            {
                m_buffer[m_position++] = (byte)m_bitBuffer;
                m_bitCount -= 8;
                m_bitBuffer >>= 8;
                this.m_totalOutput++;
            }
            if (m_bitCount > 0)
            {
                m_buffer[m_position++] = (byte)m_bitBuffer;
                this.m_totalOutput++;
            }
            m_bitBuffer = 0;
            m_bitCount = 0;
        }
    }
}
