/*
 * Serves both as a token from the lexer and as a node of the parse tree. Terminals carry their
 * text in m_value and every id the lexer matched in m_allIds. Nonterminals keep their production
 * parts as children, in a list created on first use by the indexer, Add or enumeration. CompareTo
 * orders symbols by id so the lexer can sort its matches.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;

namespace jallaTia.devCC.Runtime
{
	public class Symbol : IEnumerable, IComparable
	{
		internal int m_id;
		internal int[] m_allIds;
		internal int m_parserState;
		internal object m_value;
		internal bool m_lexerSkip;
		internal bool m_isTerminal = true;
		internal ArrayList m_children;
		internal Regex m_regex;

        public Symbol( int id, int[] allIds, object value )
        {
            m_id = id;
			m_allIds = allIds;
			m_value = value;
		}

		public Symbol( int id, object value )
		{
			m_id = id;
			m_value = value;
		}

		public Symbol( int id, params Symbol[] productionParts )
		{
			m_id = id;
			m_isTerminal = false;
			EnsureChildrens();
			if( productionParts != null )
			{
				m_children.AddRange( productionParts );
			}
		}

		/// <summary>
		/// Parser uses this form for the bottom-of-stack marker that carries the start state.
		/// </summary>
		internal Symbol( int id, int parserState, bool isTerminal )
		{
			m_id = id;
			m_parserState = parserState;
			m_isTerminal = isTerminal;
		}

		public int Id
		{
			get
			{
				return m_id;
			}
		}

		public bool IsTerminal
		{
			get
			{
				return m_isTerminal;
			}
			set
			{
				m_isTerminal = value;
			}
		}

		public object Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}

		public bool LexerSkip
		{
			get
			{
				return m_lexerSkip;
			}
			set
			{
				m_lexerSkip = value;
			}
		}
		public int ParserState
		{
			get
			{
				return m_parserState;
			}
			set
			{
				m_parserState = value;
			}
		}
		public int Count
		{
			get
			{
				return m_children == null ? 0 : m_children.Count;
			}
		}
		public Regex Regex
		{
			get
			{
				return m_regex;
			}
			set
			{
				m_regex = value;
			}
		}
		/// <summary>
		/// Reruns the stored Regex over the value, so Regex must be set and the value must be a
		/// string.
		/// </summary>
		public Match Match
		{
			get
			{
				return Regex.Match( (string)m_value );
			}
		}
		public Symbol this[ int index ]
		{
			get
			{
				return (Symbol)EnsureChildrens()[ index ];
			}
			set
			{
				EnsureChildrens()[ index ] = value;
			}
		}
        internal ArrayList EnsureChildrens()
        {
            if( m_children == null )
            {
                m_children = new ArrayList();
            }
            return m_children;
        }
        public void Clear()
        {
            m_children = null;
        }
		public void Add( Symbol symbol )
		{
			EnsureChildrens().Add( symbol );
		}
		public Symbol[] GetChildren()
		{
            if( m_children == null )
            {
                return new Symbol[0];
            }
			return (Symbol[])m_children.ToArray( typeof( Symbol ) );
		}
		public IEnumerator GetEnumerator()
		{
			return EnsureChildrens().GetEnumerator();
		}
		public void Reverse()
		{
            if( m_children != null )
            {
                m_children.Reverse();
            }
		}
		/// <summary>
		/// Only the first line of the value is shown, so a multi-line lexeme stays on one output
		/// line.
		/// </summary>
		public override string ToString()
		{
            return String.Format( "Symbol {0} [{1}]", m_id, new StringReader( "" + m_value ).ReadLine() );
		}

		/// <summary>
		/// The result is the id difference, so ids 3 and 7 give -4; any argument that is not a
		/// Symbol yields 1.
		/// </summary>
		public int CompareTo( object symbol )
		{
			if( symbol is Symbol )
			{
				 return m_id - ((Symbol)symbol).m_id;
			}
			else
			{
				return 1;
			}
		}
	}
}
