/*
 * Carries an error message, which is null when the parameterless constructor is used.
 */
using System;

namespace jallaTia.Compression.Zip
{
	public class ZipErrorEventArgs : EventArgs
	{
		String m_message;

		public ZipErrorEventArgs()
		{
		}

		public ZipErrorEventArgs(string message)
		{
			m_message = message;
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
