namespace jallaTia.Compression.Core
{
	/// <summary>
	/// A running checksum over the bytes given to Compute.
	/// </summary>
	internal interface IChecksumGenerator
	{
		uint Checksum { get; }
		void Reset();
		void Compute(byte[] buffer, int offset, int length);
		void Compute(byte value);
	}

	/// <summary>
	/// The header and trailer around deflate data: none (raw deflate), zlib's or gzip's.
	/// </summary>
	public enum CompressionStreamHeader
	{
		NoHeader,
		ZLibHeader,
		GZipHeader,
	}

	/// <summary>
	/// Reads a stream header and trailer around deflate data; each read returns false while the
	/// input lacks bytes, and resumes on the next call.
	/// </summary>
	internal interface IInflateStreamDecoder
	{
		bool ReadHeader();
		bool ReadFooter();
		bool Verify(uint checksum, int size, bool throwException);
	}
}
