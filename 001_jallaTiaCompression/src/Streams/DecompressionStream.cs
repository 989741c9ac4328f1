using System;
using System.IO;
using jallaTia.Compression.Core;
using jallaTia.Compression.Zip;

namespace jallaTia.Compression.Streams
{
	/// <summary>
	/// Inflates the base stream's data as it is read: raw deflate, or with a zlib or gzip header
	/// and trailer, whose checksum and size are verified. With an encryption configuration the
	/// input is decrypted with the keys that the caller set up.
	/// </summary>
	public class DecompressionStream : Stream
	{
		private Stream m_baseStream;
		private bool m_ownStream;
		private CompressionStreamHeader m_header;
		private byte[] m_buffer = new byte[4096];
		internal Inflate m_inflater;
		internal EncryptionConfiguration m_encryptionConfiguration;

		public DecompressionStream(Stream baseStream, bool ownStream)
			: this(baseStream, CompressionStreamHeader.NoHeader, ownStream)
		{
		}

		public DecompressionStream(Stream baseStream, CompressionStreamHeader header, bool ownStream)
		{
			m_baseStream = baseStream;
			m_ownStream = ownStream;
			m_header = header;
			m_inflater = new Inflate(header);
		}

		public Stream BaseStream
		{
			get { return m_baseStream; }
		}

		/// <summary>
		/// Gives 0 at the end of the data, or when a raw deflate base stream ends first; a zlib or
		/// gzip stream that ends before its trailer throws.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			for (;;)
			{
				int read = m_inflater.Read(buffer, offset, count);
				if (read > 0 || m_inflater.Done() || count == 0)
					return read;
				int length = m_baseStream.Read(m_buffer, 0, m_buffer.Length);
				if (length == 0)
				{
					if (m_header != CompressionStreamHeader.NoHeader)
						throw new CompressionException("Unexpected end of stream.");
					return 0;
				}
				if (m_encryptionConfiguration != null && m_encryptionConfiguration.m_encryptionType == EncryptionType.StandardEncryption)
				{
					TraditionalEncryption.DecryptBlock(m_buffer, 0, length);
				}
				m_inflater.SetInput(m_buffer, 0, length);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_ownStream)
				m_baseStream.Close();
			base.Dispose(disposing);
		}

		public override void Flush()
		{
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	}
}
