using System;

namespace jallaTia.Compression.Core
{
	/// <summary>
	/// The inflater's output window: the last 32 KiB stay for back-references, and bytes written
	/// wait in it until they are copied out, each then counted into the checksum, if any.
	/// </summary>
	internal class InflateOutput
	{
		private const int Size = 65536;
		private const int Mask = Size - 1;
		private byte[] m_window = new byte[Size];
		private int m_end;
		private int m_length;
		private long m_totalOutput;
		private IChecksumGenerator m_checksum;

		public InflateOutput(IChecksumGenerator checksum)
		{
			m_checksum = checksum;
		}

		/// <summary>
		/// Bytes that can be written before waiting bytes are overwritten.
		/// </summary>
		public int FreeBytes
		{
			get { return Size - m_length; }
		}

		/// <summary>
		/// Bytes written and not yet copied out.
		/// </summary>
		public int Length
		{
			get { return m_length; }
		}

		/// <summary>
		/// Bytes copied out so far.
		/// </summary>
		public long TotalOutput
		{
			get { return m_totalOutput; }
		}

		public void Write(byte value)
		{
			m_window[m_end++ & Mask] = value;
			m_length++;
		}

		public void Repeat(int length, int distance)
		{
			while (length-- > 0)
			{
				Write(m_window[(m_end - distance) & Mask]);
			}
		}

		public int CopyTo(byte[] buffer, int offset, int length)
		{
			return Copy(buffer, offset, length, true);
		}

		/// <summary>
		/// Copies up to length waiting bytes into a deflate output; they stay waiting unless
		/// consume is set.
		/// </summary>
		public int CopyTo(DeflateOutput output, int length, bool consume)
		{
			byte[] buffer = new byte[Math.Min(length, m_length)];
			Copy(buffer, 0, buffer.Length, consume);
			output.Write(buffer);
			return buffer.Length;
		}

		/// <summary>
		/// Copies the oldest waiting bytes; only consumed bytes leave the window and count into
		/// the checksum and the total.
		/// </summary>
		private int Copy(byte[] buffer, int offset, int length, bool consume)
		{
			length = Math.Min(length, m_length);
			int waiting = m_length;
			for (int done = 0; done < length; )
			{
				int start = (m_end - waiting) & Mask;
				int chunk = Math.Min(length - done, Size - start);
				Array.Copy(m_window, start, buffer, offset + done, chunk);
				if (consume && m_checksum != null)
				{
					m_checksum.Compute(buffer, offset + done, chunk);
				}
				waiting -= chunk;
				done += chunk;
			}
			if (consume)
			{
				m_length = waiting;
				m_totalOutput += length;
			}
			return length;
		}
	}
}
