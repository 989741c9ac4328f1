using System;

namespace jallaTia.Compression.Zip
{
	/// <summary>
	/// Progress as a position within a total length, with a message.
	/// </summary>
	public class ZipProgressEventArgs : EventArgs
	{
		private long m_position;
		private long m_length;
		private string m_message;

		public ZipProgressEventArgs()
		{
		}

		public ZipProgressEventArgs(long position, long length, string message)
		{
			m_position = position;
			m_length = length;
			m_message = message;
		}

		public long Position
		{
			get
			{
				return m_position;
			}
		}

		public long Length
		{
			get
			{
				return m_length;
			}
		}

		public string Message
		{
			get
			{
				return m_message;
			}
		}
	}
}
