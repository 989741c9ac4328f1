/*
 * Holds small shared helpers: a GUID string built from random bytes, a table-driven reordering of
 * the bits in a 16-bit value, and two ways to copy one stream into another. The OEMEncoding class
 * picks a text encoding once, in its static constructor, and exposes it through
 * sm_currentOemEncoding.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace jallaTia.Compression.Utils
{
	internal class CompressionUtils
	{
		private static byte[] sm_reverseLookup = 
			{ 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };

		static internal string GetNewGUID()
		{
			Byte[] guidBytes = new Byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(guidBytes);

			Guid newGUID = new Guid(guidBytes);

			return newGUID.ToString();
		}

		/// <summary>
		/// Splits value into four 4-bit groups, looks each one up in sm_reverseLookup and places
		/// the lowest group's entry highest. For example, 1 gives 8 &lt;&lt; 12 = 0x8000, which as
		/// a short is -32768. value is expected to fit in 16 bits so that value &gt;&gt; 12 stays
		/// within the table.
		/// </summary>
		public static short ReverseBits(int value)
		{
			return (short)((sm_reverseLookup[value & 0xf] << 12) |
				(sm_reverseLookup[(value >> 4) & 0xf] << 8) |
				(sm_reverseLookup[(value >> 8) & 0xf] << 4) |
				sm_reverseLookup[value >> 12]);
		}

		/// <summary>
		/// Rewinds the source and empties the target before copying, so both streams must be
		/// seekable. The loop ends when Read returns 0.
		/// </summary>
		public static void CopyStream(Stream sourceStream, Stream targetStream)
		{
			sourceStream.Position = 0;

			targetStream.SetLength(0);
			targetStream.Position = 0;

			int bytesRead = 0;
			int bufferSize = 4096;
			Byte[] buffer = new Byte[bufferSize];

			while ((bytesRead = sourceStream.Read(buffer, 0, bufferSize)) > 0)
				targetStream.Write(buffer, 0, bytesRead);
		}

		/// <summary>
		/// Copies length bytes from the current positions in 4096-byte chunks, reading each chunk
		/// whole however the source hands it out.
		/// </summary>
		public static void CopyStream(Stream sourceStream, Stream targetStream, long length)
		{
			long position = 0;
			int bytesRead = 0;

			int bufferSize = 4096;
			Byte[] buffer = new Byte[bufferSize];

			while (position < length)
			{
				// For example, a length of 10000 copies 4096, 4096 and then 1808 bytes.
				// ReadExactly throws if the source ends before length bytes have been read.
				bytesRead = Math.Min(bufferSize, (int)(length - position));
				
				position += bytesRead;
				
				sourceStream.ReadExactly(buffer, 0, bytesRead);
				targetStream.Write(buffer, 0, bytesRead);
			}
		}

	}

	/// <summary>
	/// stores the windows OEM Encoding object
	/// </summary>
	internal class OEMEncoding
	{
		static OEMEncoding()
		{
			sm_currentOemEncoding = null;
			Encoding ansiEncoding = Encoding.Default;
			System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
			// Uses the current culture's OEM code page when its ANSI page matches the default
			// encoding. Otherwise it takes the first culture with a matching ANSI page and falls
			// back to Encoding.Default when there is none.
			if (currentCulture.TextInfo.ANSICodePage == ansiEncoding.CodePage)
			{
				sm_currentOemEncoding = Encoding.GetEncoding(currentCulture.TextInfo.OEMCodePage);
			}
			else
			{
				System.Globalization.CultureInfo[] cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);

				foreach (System.Globalization.CultureInfo culture in cultures)
					if (culture.TextInfo.ANSICodePage == ansiEncoding.CodePage)
					{
						sm_currentOemEncoding = Encoding.GetEncoding(culture.TextInfo.OEMCodePage);
						break;
					}
				if (sm_currentOemEncoding == null)
					sm_currentOemEncoding = Encoding.Default;
			}
		}

		internal static Encoding sm_currentOemEncoding;
	}
}
