/*
 * Turns a source text into candidate tokens for a parser, using a recognizer that a subclass
 * supplies as base64 strings. DeSerializeRecognizer decodes it into token patterns, charsets and
 * state objects keyed by state id. Each pattern is either a compiled regular expression or the
 * name of a state machine. Start loads the whole input into m_source and resets the position. Next
 * tries every permitted pattern at the current position, restores the position and returns all
 * matches; the caller then moves the position with Accept, or undoes a move with Revoke.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using jallaTia.devCC.Runtime.LexerHelpers;
using jallaTia.devCC.Runtime.Tracing;

namespace jallaTia.devCC.Runtime
{
	
	public abstract class Lexer
	{
		internal Hashtable m_dfaStates = new Hashtable();
		internal Hashtable m_charsets = new Hashtable();
		internal Hashtable m_dfas = new Hashtable();
		/// <summary>
		/// Maps each token id to either a compiled Regex or the name of a state machine that is
		/// looked up in m_dfas.
		/// </summary>
		internal Hashtable m_tokenPatterns = new Hashtable();
        internal int m_column;
		internal int m_line = 1;
		internal int m_pos;
		internal string m_source = "";
		internal int m_eofToken;
		/// <summary>
		/// The error id defaults to int.MaxValue and the end-of-input id to 0; subclasses can
		/// change both through the properties below.
		/// </summary>
		internal int m_errorToken = int.MaxValue;
        protected bool m_useSystemRegex = false;
		ArrayList m_skipableTokens = new ArrayList();
        ArrayList m_allTokens = new ArrayList();
        /// <summary>
        /// Initialize runs from this base constructor, so overrides of GetRecognizer and IsSkipable
        /// execute before the derived constructor body has run.
        /// </summary>
        public Lexer()
		{
			Initialize();
		}
        public int Line
		{
			get
			{
				return m_line;
			}
		}
        public int Column
		{
			get
			{
				return m_column;
			}
		}
        protected int EofToken
		{
			get
			{
				return m_eofToken;
			}
			set
			{
				m_eofToken = value;
			}
		}
        protected int ErrorToken
		{
			get
			{
				return m_errorToken;
			}
			set
			{
				m_errorToken = value;
			}
		}
        public void Start( TextReader reader )
		{
			m_source = reader.ReadToEnd();
			m_pos = 0;
			m_line = 1;
			m_column = 0;
		}
        public void Start( Stream stream, Encoding encoding )
		{
			Start( new StreamReader( stream, encoding ) );
		}
        public void Start( Stream stream )
		{
			Start( new StreamReader( stream ) );
		}
        public void Start( String filepath, Encoding encoding )
		{
			StreamReader reader = new StreamReader( filepath, encoding );
			try
			{
				Start( reader );
			}
			finally
			{
				reader.Close();
			}
		}
        public void Start( String filepath )
		{
			StreamReader reader = new StreamReader( filepath );
			try
			{
				Start( reader );
			}
			finally
			{
				reader.Close();
			}
		}
        protected virtual void Initialize()
		{
			DeSerializeRecognizer( GetRecognizer() );
		}
        protected virtual string[] GetRecognizer()
		{
			return null;
		}
        protected virtual bool IsSkipable( int tokenId )
		{
			return false;
		}
        public void DeSerializeRecognizer( string serializedRecognizer )
		{
			DeSerializeRecognizer( new string[]{serializedRecognizer} );
		}
        /// <summary>
        /// Each string is base64-decoded and its bytes appended in order, so a recognizer may be
        /// split across several strings; a null array or null entries are skipped.
        /// </summary>
        public void DeSerializeRecognizer( string[] serializedRecognizer )
		{
			MemoryStream stream = new MemoryStream();
			if( serializedRecognizer != null )
			{
				foreach( string encodedString in serializedRecognizer )
				{
					if( encodedString != null )
					{

						byte[] buffer = Convert.FromBase64String( encodedString );
						stream.Write( buffer, 0, buffer.Length );
					}
				}
			}
			stream.Seek( 0, SeekOrigin.Begin );
			DeSerializeRecognizer( stream );
		}
        public virtual Encoding GetEncoding()
		{
			return Encoding.UTF8;
		}
        public void DeSerializeRecognizer( Stream stream )
		{
			DeSerializeRecognizer( new BinaryReader( stream, GetEncoding() ) );
		}
        /// <summary>
        /// Expects, in order: an Int32 token count with id, pattern and type per token; an optional
        /// UInt16-counted charset section; an Int32 count of machine name and start state pairs;
        /// then state objects until the stream ends.
        /// </summary>
        public void DeSerializeRecognizer( BinaryReader reader )
		{
			m_charsets.Clear();
			m_dfaStates.Clear();
			m_tokenPatterns.Clear();
            m_skipableTokens.Clear();
            m_allTokens.Clear();

			int count = reader.ReadInt32();
			for( int i = 0; i < count; i++ )
			{
				int token = reader.ReadInt32();
                m_allTokens.Add( token );
				if( IsSkipable( token ) )
				{
					m_skipableTokens.Add( token );
				}
				string pattern = reader.ReadString();
				string type = reader.ReadString();
				// A token becomes a Regex only when its type is "System", compared
				// case-insensitively, and its pattern is non-empty; any other type string is kept
				// as a state machine name.
				if( string.Compare( type, @"System", true, CultureInfo.InvariantCulture ) == 0 && pattern != null && pattern.Length > 0 )
				{
                  	m_tokenPatterns[ token ] = new Regex( pattern, RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.Singleline );
                }
                else
                {
                    m_tokenPatterns[ token ] = type;
                }
			}
            if( reader.PeekChar() > -1 )
			{
				count = reader.ReadUInt16();
				for( int i = 0; i < count; i++ )
				{
					Charset charset = new Charset( reader );
					m_charsets[ charset.m_charsetId ] = charset;
				}
			}

			count = reader.ReadInt32();
			ArrayList buffer = new ArrayList();
			for( int i = 0; i < count; i++ )
			{
				string dfaName = reader.ReadString();
				int startState = reader.ReadInt32();
				buffer.Add( new object[]{dfaName, startState} );
			}

			while( reader.PeekChar() > -1 )
			{
				Dfa dfa = new Dfa( this );
				dfa.DeSerialize( reader );
				m_dfaStates[ dfa.m_state ] = dfa;
            }

			// ReMap runs only after every state is in m_dfaStates, so each state sees the complete
			// table.
			foreach( Dfa dfa in m_dfaStates.Values )
			{
				dfa.ReMap();
			}
            

			m_dfas.Clear();
			// Binds each machine name to the state object with its start id; an id with no state
			// gives a null entry, since the Hashtable indexer returns null for a missing key.
			foreach( object[] tuple in buffer )
			{
				m_dfas[ tuple[0] ] = m_dfaStates[ tuple[1] ];
			}

			
		}
        public char Peek()
		{
			return m_source[ m_pos ];
		}
        public char Get()
		{
			return m_source[ m_pos++ ];
		}
        public void Advance()
		{
			m_pos ++;
		}
        public void Rewind()
		{
			if( m_pos > 0 )
			{
				m_pos --;
			}
		}
        public bool Eof()
		{
			return m_pos >= m_source.Length;
		}
        /// <summary>
        /// Returns the text from start up to the current position; start 3 with m_pos 7 gives four
        /// characters, and a start at or past the position gives an empty string.
        /// </summary>
        public string GetLexeme( int start )
		{
			if( start < m_pos )
			{
				return Eof() ? m_source.Substring( start ) : m_source.Substring( start, m_pos - start );
			}
			return "";
		}
        public Symbol[] Next()
		{
			return Next( (Hashtable)null );
		}
        /// <summary>
        /// Always restores m_pos before returning, so a call consumes nothing. The result lists
        /// matched tokens in ascending id order, then at most one error symbol, then at most one
        /// end-of-input symbol; with the input exhausted, only the end-of-input symbol is returned.
        /// </summary>
        public Symbol[] Next( Hashtable expectedTokens )
		{
			Symbol errorSymbol = null;
			Symbol eofSymbol = null;
			Hashtable done = new Hashtable();
			int start = m_pos;
			ArrayList foundedTokens = new ArrayList();

			if( Eof() )
			{	
				eofSymbol = CreateSymbol( m_eofToken, "" );//Eof reaches.
			}
			else
			{
				foreach( DictionaryEntry entry in m_tokenPatterns )
				{
					int token = (int)entry.Key;
                    // With an expected set, a token is tried only if the set's keys hold its id or
                    // it is skippable; a null set allows every token.
                    if( expectedTokens != null && IsSkipable( token ) == false && expectedTokens.ContainsKey( token ) == false )
                    {
                        continue;
                    }
					if( entry.Value is Regex )
					{
						Regex regex = entry.Value as Regex;
						Match match = regex.Match( m_source, start );
                        
						// Regex.Match can succeed further along the text, so a match counts only
						// if it begins exactly at start and is non-empty.
						if( match.Success && match.Index == start && match.Value.Length > 0 )
						{
							Symbol symbol = CreateSymbol( token, match.Value );
							symbol.Regex = regex;
							foundedTokens.Add( symbol );
						}
						else if( errorSymbol != null )
						{
							errorSymbol = CreateSymbol( m_errorToken, "" + Peek() );
						}
                        continue;
                    }
					else
					{
						string dfaName = (string)entry.Value;
						// Several token ids can share one state machine; done makes each named
						// machine run at most once per call.
						if( done.ContainsKey( dfaName ) )
						{
							continue;
						}
						Dfa dfa = m_dfas[ dfaName ] as Dfa;
						if( dfa != null )
						{
							done[ dfaName ] = true;
							m_pos = start;
							Symbol symbol = Next( dfa );
							if( symbol.m_id == m_errorToken )
							{
								errorSymbol = symbol;
							}
							else if( symbol.m_id == m_eofToken )
							{
                                eofSymbol = symbol;
							}
							else
							{
								foundedTokens.Add( symbol );
							}
						}
						else if( errorSymbol != null )
						{
							errorSymbol = CreateSymbol( m_errorToken, "" + Peek() );
						}
						continue;
					}
				}

				if( foundedTokens.Count == 0 )
				{
					errorSymbol = CreateSymbol( m_errorToken, @"" + Peek() );
				}
			}
			m_pos = start;
			foundedTokens.Sort();

            
            if( errorSymbol != null )
            {
                foundedTokens.Add( errorSymbol );
            }

			if( eofSymbol != null )
			{
				foundedTokens.Add( eofSymbol );
			}

			return (Symbol[])foundedTokens.ToArray( typeof( Symbol ) );
		}

        /// <summary>
        /// Moves past the symbol by the length of its value, which must be a string; end-of-input
        /// symbols leave the position unchanged, and Revoke undoes exactly this step.
        /// </summary>
        public void Accept( Symbol token )
		{
			if( token != null && token.m_id != m_eofToken )
			{
                Trace.TraceToDebug( @"[{0}] accepted. {1}", token.m_value, m_pos );
				m_pos += ((string)token.m_value).Length;
			}
		}
        public void Revoke( Symbol token )
		{
			if( token != null && token.m_id != m_eofToken )
			{
                Trace.TraceToDebug( @"[{0}] revoked. {1}", token.m_value, m_pos );
				m_pos -= ((string)token.m_value).Length;
			}
		}
        /// <summary>
        /// Keeps visited states on a stack. A state with ShortestActions ends the token at once; on
        /// a dead end it rewinds one character per popped state until one has AbsoluteActions,
        /// giving the longest match. Take input "ac" where the state after 'a' has actions and 'c'
        /// has no transition: it pushes that state, fails on 'c', rewinds to position 1, pops the
        /// state and returns "a".
        /// </summary>
        internal Symbol Next( Dfa currentDfa )
		{
			if( Eof() )
			{
				return CreateSymbol(m_eofToken, null );
			}

			int start = m_pos;
			Dfa dfa = currentDfa;
			Stack dfaStack = new Stack();
			dfaStack.Push( dfa );

			while( dfaStack.Count > 0 )
			{
				dfa = (Dfa)dfaStack.Peek();

				if( Eof() )
				{
					if( dfa.AbsoluteActions.Length > 0 )
					{
						// The first id in the action list becomes the symbol's id, and the whole
						// list goes along so the parser can try the others.
						return CreateSymbol( dfa.AbsoluteActions[ 0 ], dfa.AbsoluteActions, GetLexeme( start ) );
					}

					// No character was read past the top state, so it is dropped without a Rewind.
					dfaStack.Pop();
					while( dfaStack.Count > 0 )
					{
						Rewind();
						dfa = (Dfa)dfaStack.Pop();
						if( dfa.AbsoluteActions.Length > 0 )
						{
							return CreateSymbol( dfa.AbsoluteActions[ 0 ], dfa.AbsoluteActions, GetLexeme( start ) );
						}
					}
					if( Eof() )
					{
						return CreateSymbol( m_eofToken, null );
					}
					else
					{
						return CreateSymbol( m_errorToken, "" + Peek() );
					}
				}

				char ch = Get();
				Dfa nextState = dfa.Next( ch );
				
				if( nextState != null )
				{
					if( nextState.ShortestActions.Length > 0 )
					{
						return CreateSymbol( nextState.ShortestActions[ 0 ], nextState.ShortestActions, GetLexeme( start ) );
					}
					dfaStack.Push( nextState );
					continue;
				}

				while( dfaStack.Count > 0 )
				{
					Rewind();
					dfa = (Dfa)dfaStack.Pop();
					if( dfa.AbsoluteActions.Length > 0 )
					{
						return CreateSymbol( dfa.AbsoluteActions[ 0 ], dfa.AbsoluteActions, GetLexeme( start ) );
					}
				}
				return CreateSymbol( m_errorToken,""+ch );
			}	
			return CreateSymbol( m_errorToken, "" );
		}
        /// <summary>
        /// Virtual so that a subclass can return its own Symbol objects; this form makes the id the
        /// only entry of the id list.
        /// </summary>
        public virtual Symbol CreateSymbol( int symbolId, string tokenText )
		{
			return CreateSymbol( symbolId, new int[]{ symbolId }, tokenText );
		}
        public virtual Symbol CreateSymbol( int symbolId, int[] allIds, string tokenText )
		{
			return new Symbol( symbolId, allIds, tokenText );
		}
	}
}
