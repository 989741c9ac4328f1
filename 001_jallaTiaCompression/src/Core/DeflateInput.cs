using System;

namespace jallaTia.Compression.Core
{
	/// <summary>
	/// Tracks the caller's current input slice. Position and Length advance together as bytes are
	/// taken.
	/// </summary>
	internal class DeflateInput
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DeflateInput()
		{
		}
		/// <summary>
		/// Accessor for input buffer placed in deflate
		/// </summary>
		public byte[] Buffer
		{
			get
			{
				return m_buffer;
			}
			set
			{
				m_buffer = value;
			}
		}
		/// <summary>
		/// Accesses for position placed in deflate
		/// </summary>
		public int Position
		{
			get
			{
				return m_position;
			}
			set
			{
				m_position = value;
			}
		}
		/// <summary>
		/// Accesses for input length placed in deflater
		/// </summary>
		public int Length
		{
			get
			{
				return m_length;
			}
			set
			{
				m_length = value;
			}
		}
		/// <summary>
		/// Consumes input 
		/// </summary>
		/// <param name="count">How much input data is consumed from deflater</param>
		public void Consume(int count)
		{
			m_position	+= count;
			m_length	-= count;
		}
		// input buffer
		byte[]		m_buffer;
		// current position
		int			m_position;
		// input length
		int			m_length;
	}
}
