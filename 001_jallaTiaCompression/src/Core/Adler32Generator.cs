namespace jallaTia.Compression.Core
{
	/// <summary>
	/// The Adler-32 checksum of the zlib format.
	/// </summary>
	internal class Adler32Generator : IChecksumGenerator
	{
		private const uint Base = 65521;
		private uint m_checksum = 1;

		public uint Checksum
		{
			get { return m_checksum; }
		}

		public void Reset()
		{
			m_checksum = 1;
		}

		public void Compute(byte value)
		{
			Compute(new byte[] { value }, 0, 1);
		}

		public void Compute(byte[] buffer, int offset, int length)
		{
			uint a = m_checksum & 0xffff;
			uint b = m_checksum >> 16;
			while (length > 0)
			{
				// 5552 bytes is the most that can be summed before the 32-bit sums can overflow.
				int chunk = length < 5552 ? length : 5552;
				length -= chunk;
				while (chunk-- > 0)
				{
					a += buffer[offset++];
					b += a;
				}
				a %= Base;
				b %= Base;
			}
			m_checksum = (b << 16) | a;
		}
	}
}
