using System;

namespace jallaTia.Compression.Core
{
	/// <summary>
	/// The inflater's input: bytes not yet read are kept across AddInput calls, and bits are taken
	/// least significant first. ReadBits gives -1, taking nothing, while the input lacks the bits.
	/// </summary>
	internal class InflateInput
	{
		private byte[] m_buffer = new byte[0];
		private int m_position;
		private int m_end;
		private uint m_bitBuffer;
		private int m_bitCount;
		private long m_totalInput;

		/// <summary>
		/// Bytes taken so far; a byte whose bits are partly read counts as taken.
		/// </summary>
		public long TotalInput
		{
			get { return m_totalInput; }
		}

		public void AddInput(byte[] buffer, int offset, int count)
		{
			int remaining = m_end - m_position;
			if (remaining + count > m_buffer.Length)
			{
				byte[] larger = new byte[remaining + count];
				Array.Copy(m_buffer, m_position, larger, 0, remaining);
				m_buffer = larger;
			}
			else
			{
				Array.Copy(m_buffer, m_position, m_buffer, 0, remaining);
			}
			Array.Copy(buffer, offset, m_buffer, remaining, count);
			m_position = 0;
			m_end = remaining + count;
		}

		public int ReadBits(int count)
		{
			while (m_bitCount < count)
			{
				if (m_position >= m_end)
				{
					return -1;
				}
				m_bitBuffer |= (uint)m_buffer[m_position++] << m_bitCount;
				m_bitCount += 8;
				m_totalInput++;
			}
			int value = (int)(m_bitBuffer & ((1u << count) - 1));
			m_bitBuffer >>= count;
			m_bitCount -= count;
			return value;
		}

		/// <summary>
		/// Drops the bits left of the current byte.
		/// </summary>
		public void Align()
		{
			m_bitBuffer >>= m_bitCount & 7;
			m_bitCount -= m_bitCount & 7;
		}

		/// <summary>
		/// The read state, to go back to when a step finds the input too short.
		/// </summary>
		public long[] Mark()
		{
			return new long[] { m_position, m_bitBuffer, m_bitCount, m_totalInput };
		}

		public void Reset(long[] mark)
		{
			m_position = (int)mark[0];
			m_bitBuffer = (uint)mark[1];
			m_bitCount = (int)mark[2];
			m_totalInput = mark[3];
		}
	}
}
