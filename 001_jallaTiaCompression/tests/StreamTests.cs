using System;
using System.IO;
using System.Linq;
using jallaTia.Compression;
using jallaTia.Compression.Core;
using jallaTia.Compression.Streams;
using Xunit;
using Net = System.IO.Compression;

namespace jallaTia.Compression.Tests
{
	public class StreamTests
	{
		/// <summary>
		/// A fixed seed gives the same bytes on every call, so tests can build the expected data
		/// again.
		/// </summary>
		public static byte[] Random(int length, int seed = 1)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return data;
		}

		public static byte[] Repetitive(int length)
		{
			// A 32-character phrase whose byte values shift by 0, 1 or 2 every 4000 bytes: byte
			// 4000 is 't' + 1.
			return Enumerable.Range(0, length).Select(i => (byte)("the same words again and again; "[i % 32] + (i / 4000 % 3))).ToArray();
		}

		public static byte[] Compress(byte[] data, CompressionLevel level, CompressionStreamHeader header, int piece)
		{
			MemoryStream output = new MemoryStream();
			// Disposing the stream writes the last block and the trailer; MemoryStream.ToArray
			// still works after it closes.
			using (CompressionStream stream = new CompressionStream(output, level, header, false))
			{
				for (int i = 0; i < data.Length; i += piece)
					stream.Write(data, i, Math.Min(piece, data.Length - i));
			}
			return output.ToArray();
		}

		public static byte[] Decompress(byte[] data, CompressionStreamHeader header, int piece)
		{
			MemoryStream output = new MemoryStream();
			DecompressionStream stream = new DecompressionStream(new MemoryStream(data), header, true);
			byte[] buffer = new byte[piece];
			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				output.Write(buffer, 0, read);
			return output.ToArray();
		}

		public static TheoryData<CompressionStreamHeader, CompressionLevel> Kinds()
		{
			TheoryData<CompressionStreamHeader, CompressionLevel> kinds = new TheoryData<CompressionStreamHeader, CompressionLevel>();
			foreach (CompressionStreamHeader header in Enum.GetValues(typeof(CompressionStreamHeader)))
				foreach (CompressionLevel level in new[] { CompressionLevel.NoCompression, CompressionLevel.Normal })
					kinds.Add(header, level);
			return kinds;
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void DataComesBackWholeThroughEachHeaderAndLevel(CompressionStreamHeader header, CompressionLevel level)
		{
			byte[][] inputs = { new byte[0], new byte[] { 42 }, Repetitive(300000), Random(200000), Random(70000).Concat(Repetitive(70000)).ToArray() };
			foreach (byte[] data in inputs)
			{
				// 1000-byte writes and 777-byte reads keep the pieces out of step with each other.
				byte[] small = Compress(data, level, header, 1000);
				Assert.Equal(data, Decompress(small, header, 777));
				Assert.Equal(data, Decompress(Compress(data, level, header, 1 << 20), header, 1 << 20));
			}
		}

		[Fact]
		public void GZipSizeCountsFullStoredBlocks()
		{
			// 65535 is the most one stored block holds.
			foreach (int piece in new[] { 1, 1 << 20 })
				foreach (byte[] data in new[] { Random(65535), Random(200000) })
					Assert.Equal(data, Decompress(Compress(data, CompressionLevel.Normal, CompressionStreamHeader.GZipHeader, piece), CompressionStreamHeader.GZipHeader, 4096));
		}

		/// <summary>
		/// Cutting 8 bytes removes the whole gzip trailer (CRC-32 and size); 100 bytes from a zlib
		/// stream reach into the deflate data.
		/// </summary>
		[Theory]
		[InlineData(CompressionStreamHeader.ZLibHeader, 100)]
		[InlineData(CompressionStreamHeader.GZipHeader, 8)]
		public void AStreamCutBeforeItsTrailerRaisesCompressionException(CompressionStreamHeader header, int cut)
		{
			byte[] data = Compress(Repetitive(100000), CompressionLevel.Normal, header, 4096);
			Assert.Throws<CompressionException>(() => Decompress(data.Take(data.Length - cut).ToArray(), header, 4096));
		}

		[Fact]
		public void OutputIsReadByZlibAndZlibsOutputIsRead()
		{
			byte[] data = Random(80000).Concat(Repetitive(100000)).ToArray();
			Assert.Equal(data, Read(new Net.DeflateStream(new MemoryStream(Compress(data, CompressionLevel.Normal, CompressionStreamHeader.NoHeader, 4096)), Net.CompressionMode.Decompress)));
			Assert.Equal(data, Read(new Net.ZLibStream(new MemoryStream(Compress(data, CompressionLevel.Maximum, CompressionStreamHeader.ZLibHeader, 4096)), Net.CompressionMode.Decompress)));
			Assert.Equal(data, Read(new Net.GZipStream(new MemoryStream(Compress(data, CompressionLevel.Superfast, CompressionStreamHeader.GZipHeader, 4096)), Net.CompressionMode.Decompress)));

			Assert.Equal(data, Decompress(Write(data, s => new Net.GZipStream(s, Net.CompressionLevel.Optimal)), CompressionStreamHeader.GZipHeader, 4096));
			Assert.Equal(data, Decompress(Write(data, s => new Net.ZLibStream(s, Net.CompressionLevel.SmallestSize)), CompressionStreamHeader.ZLibHeader, 4096));
			Assert.Equal(data, Decompress(Write(data, s => new Net.DeflateStream(s, Net.CompressionLevel.Fastest)), CompressionStreamHeader.NoHeader, 4096));
		}

		static byte[] Read(Stream stream)
		{
			MemoryStream output = new MemoryStream();
			stream.CopyTo(output);
			return output.ToArray();
		}

		static byte[] Write(byte[] data, Func<Stream, Stream> open)
		{
			MemoryStream output = new MemoryStream();
			using (Stream stream = open(output))
				stream.Write(data, 0, data.Length);
			return output.ToArray();
		}

		/// <summary>
		/// Counted from the end, 8 is the gzip CRC's first byte, 2 lies in the gzip size field and
		/// 1 is the zlib Adler-32's last byte.
		/// </summary>
		[Theory]
		[InlineData(CompressionStreamHeader.GZipHeader, 8)]
		[InlineData(CompressionStreamHeader.GZipHeader, 2)]
		[InlineData(CompressionStreamHeader.ZLibHeader, 1)]
		public void ADamagedTrailerRaisesCompressionException(CompressionStreamHeader header, int fromEnd)
		{
			byte[] data = Repetitive(5000);
			byte[] compressed = Compress(data, CompressionLevel.Normal, header, 5000);
			compressed[compressed.Length - fromEnd] ^= 1;
			Assert.Throws<CompressionException>(() => Decompress(compressed, header, 100));
		}

		[Fact]
		public void ADamagedHeaderRaisesCompressionException()
		{
			byte[] compressed = Compress(Repetitive(100), CompressionLevel.Normal, CompressionStreamHeader.GZipHeader, 100);
			compressed[0] = 0;
			Assert.Throws<CompressionException>(() => Decompress(compressed, CompressionStreamHeader.GZipHeader, 100));
			compressed = Compress(Repetitive(100), CompressionLevel.Normal, CompressionStreamHeader.ZLibHeader, 100);
			// Flipping a bit of the flag byte breaks the zlib header check: both bytes, read
			// big-endian, must be a multiple of 31.
			compressed[1] ^= 1;
			Assert.Throws<CompressionException>(() => Decompress(compressed, CompressionStreamHeader.ZLibHeader, 100));
		}

		[Fact]
		public void HigherLevelsCompressRepetitiveDataAndNoCompressionStores()
		{
			byte[] data = Repetitive(200000);
			Assert.True(Compress(data, CompressionLevel.Normal, CompressionStreamHeader.NoHeader, 65536).Length < data.Length / 20);
			// Each stored block adds 5 bytes (header byte, LEN and NLEN) and holds at most 32768
			// bytes: 200000 bytes take 7 blocks, 200035 bytes in all.
			Assert.Equal(data.Length + 5 * ((data.Length + 32767) / 32768), Compress(data, CompressionLevel.NoCompression, CompressionStreamHeader.NoHeader, 65536).Length);
		}
	}
}
