/*
 * Parses the two-byte zlib header and the four-byte Adler-32 trailer around a deflate stream,
 * reading bytes from an InflateInput that can run out mid-field. ReadHeader and ReadFooter are
 * resumable: when ReadBits returns a negative value they return false and keep m_state and
 * m_counter, so the next call continues at the same byte. ReadHeader must reach Done before
 * ReadFooter is called. Verify then compares the collected trailer with a checksum computed
 * elsewhere.
 */
using System;
using System.IO.Compression;

namespace jallaTia.Compression.Core
{
	internal class ZLibDecoder : IInflateStreamDecoder
	{
		#region Internal Data

		private InflateInput m_input;
		public enum ZLibState { ReadMethodNCInfo, ReadFlags, ReadDictionaryId, Done, ReadChecksum };

		private ZLibState m_state;
		/// <summary>
		/// Counts the bytes already taken of a multi-byte field, either the dictionary id or the
		/// trailer, so a resumed call does not read them again. It is reset to 0 between the two
		/// fields.
		/// </summary>
		private int m_counter;

		private UInt32 m_checksum;

		private int m_cmf;
		private int m_flag;

		#endregion

		#region Constructor
		public ZLibDecoder(InflateInput input)
		{
			m_input = input;
			m_counter = 0;
			m_state = ZLibState.ReadMethodNCInfo;
		}
		#endregion

		#region IInflateStreamDecoder メンバ

		/// <summary>
		/// ZLib ストリーム ヘッダを読み込みます
		/// </summary>
		public bool ReadHeader()
		{
			int temp;

			while (m_state != ZLibState.Done)
			{
				switch (m_state)
				{
					case ZLibState.ReadMethodNCInfo:
						if ((temp = m_input.ReadBits(8)) < 0)
							return false;
						m_cmf = temp;
						// The low four bits of CMF give the compression method, and only 8 is
						// accepted.
						if ((m_cmf & 0x0f) != 8)
							throw new CompressionException("Unsupported Compression Method.");

						m_state = ZLibState.ReadFlags;
						break;
					case ZLibState.ReadFlags:
						if ((temp = m_input.ReadBits(8)) < 0)
							return false;
						m_flag = temp;
						// CMF*256+FLG must be a multiple of 31; for example, 0x78 and 0x9C give
						// 30876 = 31*996.
						if ((((m_cmf << 8) | m_flag) % 31) != 0)
							throw new CompressionException("Corrupted ZLib Header");

						m_state = ZLibState.ReadDictionaryId;
						m_counter = 0;
						break;
					case ZLibState.ReadDictionaryId:
						// FLG bit 0x20 means a four-byte dictionary id follows, and its bytes are
						// read and discarded.
						if ((m_flag & 0x20) > 0)
						{
							while (m_counter < 4)
							{
								if ((temp = m_input.ReadBits(8)) < 0)
									return false;
								m_counter++;
							}
						}
						m_state = ZLibState.Done;
						break;
				}
			}
			m_counter = 0;
			return true;
		}

		public bool ReadFooter()
		{
			for (; ; )
			{
				switch (m_state)
				{
					case ZLibState.Done:
						// The trailer starts on a byte boundary, so any leftover bits of the last
						// deflate byte are dropped first.
						m_input.Align();
						m_state = ZLibState.ReadChecksum;
						goto case ZLibState.ReadChecksum;
					case ZLibState.ReadChecksum:
						int temp;
						while (m_counter < 4)
						{
							if ((temp = m_input.ReadBits(8)) < 0)
								return false;

							// The Adler-32 trailer comes most significant byte first.
							m_checksum = (m_checksum << 8) | (UInt32)temp;
							m_counter++;
						}
						return true;
					default:
						throw new InvalidOperationException("Invalid State.");
				}
			}
		}

		public bool Verify(uint checksum, int size, bool throwException)
		{
			if (m_checksum != checksum)
			{
				if (throwException)
					throw new CompressionException("Invalid CRC.");
				else
					return false;
			}
			return true;
		}

		#endregion
	}
}
