using System;
using System.IO;
using jallaTia.Compression.Core;
using jallaTia.Compression.Zip;

namespace jallaTia.Compression.Streams
{
	/// <summary>
	/// Deflates what is written to it into the base stream: raw deflate, or with a zlib or gzip
	/// header and trailer. Finish (or Close) ends the data. With an encryption configuration the
	/// output is encrypted with the keys that the caller set up.
	/// </summary>
	public class CompressionStream : Stream
	{
		private Stream m_baseStream;
		private bool m_ownStream;
		private bool m_finished;
		private byte[] m_buffer = new byte[65536];
		internal Deflate m_deflater;
		internal EncryptionConfiguration m_encryptionConfiguration;

		public CompressionStream(Stream baseStream, CompressionLevel level, bool ownStream)
			: this(baseStream, level, CompressionStreamHeader.NoHeader, ownStream)
		{
		}

		public CompressionStream(Stream baseStream, CompressionLevel level, CompressionStreamHeader header, bool ownStream)
		{
			m_baseStream = baseStream;
			m_ownStream = ownStream;
			m_deflater = new Deflate(level, header, null);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			m_deflater.Feed(buffer, offset, count);
			do
			{
				WriteOutput(m_deflater.GetOutput(m_buffer));
			}
			while (m_deflater.HasPendingInput() || m_deflater.Full);
		}

		/// <summary>
		/// Writes the last block and the trailer.
		/// </summary>
		public void Finish()
		{
			if (m_finished)
				return;
			int length;
			while (!m_deflater.Finish(m_buffer, out length))
			{
				WriteOutput(length);
			}
			WriteOutput(length);
			m_finished = true;
		}

		private void WriteOutput(int length)
		{
			if (m_encryptionConfiguration != null && m_encryptionConfiguration.m_encryptionType == EncryptionType.StandardEncryption)
			{
				TraditionalEncryption.EncryptBlock(m_buffer, 0, length);
			}
			m_baseStream.Write(m_buffer, 0, length);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Finish();
				if (m_ownStream)
					m_baseStream.Close();
			}
			base.Dispose(disposing);
		}

		public override void Flush()
		{
			m_baseStream.Flush();
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
