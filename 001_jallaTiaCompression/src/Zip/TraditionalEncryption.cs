using System;

namespace jallaTia.Compression.Zip
{
	internal class TraditionalEncryption
	{
		// Each thread keeps its own keys, so archives encrypted or decrypted at once on different
		// threads do not share them.
		[ThreadStatic]
		internal static uint[] m_keys;

		internal static void ResetPassword(string password)
		{
			// These three values are the fixed starting keys; each password character then updates
			// them.
			m_keys = new uint[] { 305419896, 591751049, 878082192 };
			for (int i = 0; i < password.Length; i++)
				UpdateKeys((byte)password[i]);
		}

		internal static void UpdateKeys(byte passwordChar)
		{
			m_keys[0] = Core.Crc32Generator.Compute(m_keys[0], passwordChar);
			// Only the low byte of key 0 is added to key 1.
			m_keys[1] = (uint)(m_keys[1] + (byte)m_keys[0]);
			// uint arithmetic wraps modulo 2^32 here.
			m_keys[1] = (uint)(m_keys[1] * 134775813 + 1);
			m_keys[2] = Core.Crc32Generator.Compute(m_keys[2], (byte)(m_keys[1] >> 24));
		}

		/// <summary>
		/// Each byte is XORed with the key stream, and the keys are updated with the plain byte.
		/// </summary>
		internal static void EncryptBlock(byte[] buffer, int offset, int length)
		{
			for (int i = offset; i < offset + length; i++)
			{
				byte plain = buffer[i];
				buffer[i] = (byte)(plain ^ EncryptDecryptByte());
				UpdateKeys(plain);
			}
		}

		internal static void DecryptBlock(byte[] buffer, int offset, int length)
		{
			for (int i = offset; i < offset + length; i++)
			{
				buffer[i] = (byte)(buffer[i] ^ EncryptDecryptByte());
				UpdateKeys(buffer[i]);
			}
		}

		internal static byte EncryptDecryptByte()
		{
			UInt32 keyIntVal;

			// Setting bit 1 keeps the product from being zero.
			keyIntVal = (uint)(m_keys[2] & 0xffff) | 2;
			return (byte)((keyIntVal * (keyIntVal ^ 1)) >> 8);
		}
	}
}
