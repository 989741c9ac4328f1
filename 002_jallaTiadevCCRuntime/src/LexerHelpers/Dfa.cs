using System;
using System.Collections;
using System.IO;

namespace jallaTia.devCC.Runtime.LexerHelpers
{
	class Dfa
	{
		internal int m_state = 0;
		internal int[] m_actions = null;
		internal Hashtable m_map = new Hashtable();
		internal Hashtable m_charsetMap = new Hashtable();
		internal Lexer m_lexer;

		public Dfa(Lexer lexer)
		{
			this.m_lexer = lexer;
		}

		public int[] AbsoluteActions 
		{
			get
			{
				return GetAbsoluteActions(m_actions);
			}
		}
		public int[] ShortestActions
		{
			get
			{
				if (m_actions == null)
				{
					return new int[0];
				}
				// Keeps only the negative actions, negated and in ascending order: {-3, 2, -1}
				// gives {1, 3}.
				ArrayList m = new ArrayList();
				foreach (int i in m_actions)
				{
					if (i < 0)
					{
						m.Add(-i);
					}
				}
				m.Sort();
				return (int[]) m.ToArray(typeof(int));
			}
		}

		public Dfa Next(char ch) 
		{
			if (m_map.ContainsKey(ch)) 
			{
				return (Dfa)m_map[ch];
			}
			foreach (DictionaryEntry de in m_charsetMap) 
			{
				Charset charset = (Charset)de.Key;
				if (charset.m_alphabet.ContainsKey(ch)) 
				{
					return (Dfa)de.Value;
				}
			}
			if (m_map.ContainsKey('\uFFFD')) 
			{
				return (Dfa)m_map['\uFFFD'];
			}
			return null;
		}

		public void DeSerialize(BinaryReader reader)
		{
			this.m_state = reader.ReadInt32();
			Int32 actions = reader.ReadInt32();
			m_actions = new int[actions];
			for (int i = 0; i < actions; i++) 
			{
				m_actions[i] = reader.ReadInt32();
			}
			// Sorted ascending, so any negative actions come first.
			Array.Sort(m_actions);
			Int32 edgeCount = reader.ReadUInt16();
			for (Int32 i = 0; i < edgeCount; i++) 
			{
				UInt16 key = reader.ReadUInt16();
				// UInt16.MaxValue marks a charset edge; the next UInt16 is an index into
				// m_lexer.m_charsets.
				if (key == UInt16.MaxValue) 
				{
					Int32 charset = reader.ReadUInt16();
					Charset c = m_lexer.m_charsets[charset] as Charset;
					this.m_charsetMap[c] = reader.ReadInt32();
				} 
				else 
				{
					this.m_map[unchecked((char)key)] = reader.ReadInt32();
				}
			}
		}

		public void ReMap() 
		{
			Hashtable copy = new Hashtable();
			foreach (DictionaryEntry d in m_map) 
			{
				Dfa state = (Dfa)m_lexer.m_dfaStates[d.Value];
				// Edges whose target number has no entry in m_dfaStates are dropped.
				if (state != null) 
				{
					copy[d.Key] = state;
				}
			}
			this.m_map = copy;
			copy = new Hashtable();
			foreach (DictionaryEntry de in m_charsetMap) 
			{
				Dfa state = (Dfa) m_lexer.m_dfaStates[de.Value];
				if (state != null) 
				{
					copy[de.Key] = state;
				}
			}
			this.m_charsetMap = copy;
		}

		public static int[] GetAbsoluteActions(int[] actions)
		{
			if (actions == null)
			{
				return null;
			}
			// Null passes through; {-3, 2} becomes {3, 2}.
			int[] ret = new int[actions.Length];
			for (int i=0; i < ret.Length; i++)
			{
				ret[i] = Math.Abs(actions[i]);
			}
			return ret;
		}
	}
}
