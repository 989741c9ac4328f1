/*
 * Reads one charset from the recognizer stream: a UInt16 id, a UInt16 count, then that many UTF-16
 * code units stored as keys of m_alphabet.
 */
using System.Collections;
using System.IO;

namespace jallaTia.devCC.Runtime.LexerHelpers
{
	public class Charset
	{
		internal int m_charsetId;
		internal Hashtable m_alphabet = new Hashtable();

		public Charset( BinaryReader reader )
		{
			m_charsetId = reader.ReadUInt16();
			int count = reader.ReadUInt16();
			for( int i = 0; i < count; i++ )
			{
				m_alphabet[ (char)reader.ReadUInt16() ] = true;
			}
		}
	}
}
