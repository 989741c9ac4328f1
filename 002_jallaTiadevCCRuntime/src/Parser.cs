/*
 * Runs a table-driven shift/reduce parse with backtracking over the symbols that a Lexer offers.
 * Initialize decodes the action and goto tables. Parse then loops: it asks the lexer for the
 * tokens allowed in the current state, then shifts on a positive action or reduces through
 * ReduceProduction on a negative one. When neither applies, it falls back to skipping tokens or to
 * unwinding. Where several tokens or actions fit, a choice point goes onto m_conflictStack, and
 * later shifts, reductions and skips are recorded there too, so that a dead end can be undone back
 * to the last untried alternative.
 */
using System;
using System.Text;
using System.Collections;
using jallaTia.devCC.Runtime.ParserHelpers;
using jallaTia.devCC.Runtime.Tracing;

namespace jallaTia.devCC.Runtime
{
	public abstract class Parser
	{

        /// <summary>
        /// The lexer is stored before Initialize, and Initialize runs from this base constructor,
        /// so table overrides execute before the derived constructor body.
        /// </summary>
        public Parser(Lexer lexer)
		{
			m_lexer = lexer;
			Initialize();
        }

        public int StartState
		{
			get
			{
				return m_startState;
			}
			set
			{
				m_startState = value;
			}
		}
        public Stack ParserStack
		{
			get
			{
				return m_stack;
			}
		}
		internal ParserTable m_actionTable;
		internal ParserTable m_gotoTable;
		internal Stack m_stack;
		internal Stack m_conflictStack;
        
		internal Lexer m_lexer;
		internal int m_startState;
		internal bool m_parsing;
        /// <summary>
        /// Caps how many choice points ClearConflictStack keeps, and so how far backtracking can
        /// reach.
        /// </summary>
        internal int m_conflictDepth = 5;
        internal void Initialize()
		{
			m_stack = new Stack();
			m_conflictStack = new Stack();
			m_actionTable = ParserTable.DeSerialize( GetActionTable(), GetEncoding() );
			m_gotoTable = ParserTable.DeSerialize( GetGotoTable(), GetEncoding() );
		}
        public virtual Encoding GetEncoding()
		{
			return Encoding.UTF8;
		}
        protected virtual string[] GetActionTable()
		{
			return null;
		}
        protected virtual string[] GetGotoTable()
		{
			return null;
		}
        /// <summary>
        /// Receives the production number already made positive; afterwards Parse peeks the stack
        /// and uses that symbol's state with the goto table.
        /// </summary>
        protected virtual Symbol ReduceProduction( int productionId, Stack parserStack )
		{
			return null;
		}
        public void StopParser()
		{
			m_parsing = false;
		}
        /// <summary>
        /// Keeps only the newest entries, up to and including the depth-th Conflict entry from the
        /// top, and drops everything older. With fewer than depth Conflict entries all are kept, so
        /// backtracking can never reach further than depth choice points.
        /// </summary>
        internal void ClearConflictStack( int depth )
        {
            int counter = 0;
            Stack tmp = new Stack();
            while( m_conflictStack.Count > 0 )
            {
                ConflictHelper helper = (ConflictHelper)m_conflictStack.Pop();
                tmp.Push( helper );
                if( helper.m_helperType == ConflictHelperType.Conflict )
                {
                    counter ++;
                    if( counter == depth )
                    {
                        break;
                    }
                }
            }
			
            // tmp received the newest entry first, so moving the entries back restores their
            // original order.
            m_conflictStack.Clear();
            while( tmp.Count > 0 )
            {
                m_conflictStack.Push( tmp.Pop() );
            }
        }

        public Symbol Parse()
		{
			m_stack.Clear();
			// The bottom marker carries the start state; every later state is read from the symbol
			// on top.
			m_stack.Push( new Symbol( 0, m_startState, true ) );
			Symbol rootValue = null;
            ConflictHelper helper;
			Symbol[] expectedSymbols = m_lexer.Next( m_actionTable.GetRow( m_startState ) );
			Symbol currentSymbol = null;

			m_parsing = true;
            

			while( m_parsing )
			{
				Symbol previousSymbol = (Symbol)m_stack.Peek();
				ArrayList candidates = new ArrayList();
				// Each lexer result is expanded into one candidate per id it matched, sharing its
				// text and Regex; only ids with an action in the current state, or symbols marked
				// LexerSkip, are kept.
				foreach( Symbol expectedSymbol in expectedSymbols )
				{
					for( int i = 0; i < expectedSymbol.m_allIds.Length; i++ )
					{
						Symbol sym = m_lexer.CreateSymbol( expectedSymbol.m_allIds[i], expectedSymbol.m_allIds, (string)expectedSymbol.m_value );
						sym.Regex = expectedSymbol.Regex;
						if( m_actionTable.Exists( previousSymbol.ParserState, sym.Id ) || sym.LexerSkip )
						{
							candidates.Add( sym );
						}
					}
				}
				
				int parserAction = 0;
				int[] parserActions = null;
				Symbol[] currentSymbols = (Symbol[])candidates.ToArray( typeof( Symbol ) );
				// 0: select symbol, 1: resolve actions, 2: apply action, 3: recover
				int step = currentSymbols.Length > 0 ? 0 : 3;
				for( ; ; )
				{
					if( step == 0 )
					{
						currentSymbol = currentSymbols[0];

						// Several candidates form a token choice point: the first is tried now and
						// the rest are kept in a TokenSelect entry.
						if( currentSymbols.Length > 1 )
						{
							ClearConflictStack( m_conflictDepth );
							Trace.TraceToDebug( @"Conflict Stack Cleared" );
							helper = new ConflictHelper( currentSymbols );
                            m_conflictStack.Push( helper );
                            Trace.TraceToDebug( @"Pushed {0}", helper );
						}

                        // A non-null array from GetActions is treated as alternatives: the first
                        // is applied and the rest are kept in a Conflict entry; with null,
                        // GetInt32 gives the single action.
                        parserActions = m_actionTable.GetActions( previousSymbol.ParserState, currentSymbol.Id );
						step = 1;
					}
					if( step == 1 )
					{
                        if( parserActions != null )
                        {
                            ClearConflictStack(m_conflictDepth);
                            Trace.TraceToDebug(@"Conflict Stack Cleared");
                            parserAction = parserActions[0];
                            helper = new ConflictHelper(parserActions, currentSymbol);
                            m_conflictStack.Push(helper);
                            Trace.TraceToDebug(@"Pushed {0}", helper);
                        }
                        else
                        {
                            parserAction = m_actionTable.GetInt32(previousSymbol.ParserState, currentSymbol.Id);
                        }
						step = 2;
					}
					if( step == 2 )
					{
						// A positive action shifts to that state: the symbol is pushed and
						// consumed in the lexer, and the next tokens are fetched with the new
						// state's row.
						if( parserAction > 0 )
						{
							currentSymbol.m_parserState = parserAction;
							m_stack.Push( currentSymbol );
                            if( m_conflictStack.Count > 0 )
                            {
                                helper = new ConflictHelper( parserAction, currentSymbol );
                                m_conflictStack.Push( helper );
                                Trace.TraceToDebug( @"Pushed {0}", helper );
                            }

                            Trace.TraceToDebug( @"Shifted. {0}", currentSymbol );
							m_lexer.Accept( currentSymbol );
							expectedSymbols = m_lexer.Next( m_actionTable.GetRow( parserAction ) );
							break;
						}
						// A negative action reduces by production -action, so -4 calls
						// ReduceProduction(4, ...); the result takes its state from the goto
						// table, using the state now on top.
						if( parserAction < 0 )
						{
							rootValue = ReduceProduction( -parserAction, m_stack );
							previousSymbol = (Symbol)m_stack.Peek();
							rootValue.m_parserState = m_gotoTable.GetInt32( previousSymbol.m_parserState, rootValue.m_id );
							m_stack.Push( rootValue );
                            if( m_conflictStack.Count > 0 )
                            {
                                helper = new ConflictHelper( parserAction, rootValue );
                                m_conflictStack.Push( helper );
                                Trace.TraceToDebug( @"Pushed {0}", helper );
                            }
							Trace.TraceToDebug( @"Reduced. {0}", rootValue );
							break;
						}
					}

					// No action applied, so the first skippable symbol is consumed and lexing
					// repeats in the same state; this is recorded as an ErrorToken entry so that
					// backtracking can put it back.
					if( expectedSymbols != null )
					{

						bool found = false;
						foreach( Symbol expectedSymbol in expectedSymbols )
						{
							if( expectedSymbol.LexerSkip )
							{
                                if( m_conflictStack.Count > 0 )
                                {
                                    helper = new ConflictHelper( ConflictHelperType.ErrorToken, int.MinValue, expectedSymbol );
                                    m_conflictStack.Push( helper );
                                    Trace.TraceToDebug( @"Pushed {0}", helper );
                                }
                                Trace.TraceToDebug( @"Skipped {0}", expectedSymbol );

								m_lexer.Accept( expectedSymbol );
								expectedSymbols = m_lexer.Next( m_actionTable.GetRow( previousSymbol.ParserState ) );
								found = true;
								break;
							}
						}
						if( found )
						{
							break;
						}

						// If the lexer reported end of input and nothing else applies, parsing
						// ends normally.
						found = true;
						foreach( Symbol expectedSymbol in expectedSymbols )
						{
							if( expectedSymbol.m_id == m_lexer.m_eofToken )
							{
								found = false;
								break;
							}
						}
						if( !found )
						{
							StopParser();
							break;
						}
					}

					// Otherwise it unwinds: entries are undone newest first until one still offers
					// an alternative, which sets step so the loop resumes there.
					step = -1;
	                while( step < 0 && m_conflictStack.Count > 0 )
	                {
	                    helper = (ConflictHelper)m_conflictStack.Pop();
	                    switch( helper.m_helperType )
	                    {
	                        // A recorded shift is undone by popping the stack and moving the lexer
	                        // back by the length of the token.
	                        case ConflictHelperType.Shift:
	                            m_stack.Pop();
	                            m_lexer.Revoke( helper.m_symbol );
	                            Trace.TraceToDebug( @"Popped from conflict {0}", helper.m_symbol );
	                            break;
	                        // A reduction is undone by replacing the reduced symbol with its
	                        // children.
	                        case ConflictHelperType.Reduce:
	                            m_stack.Pop();
								foreach( Symbol child in helper.m_symbol )
								{
									m_stack.Push( child );
								}
								break;
	                        case ConflictHelperType.ErrorToken:
	                            m_lexer.Revoke( helper.m_symbol );
	                            Trace.TraceToDebug( @"Popped from conflict stack {0}", helper.m_symbol );
	                            break;
	                        // Retries with the untried tokens at step 0, which records a new
	                        // choice point if more than one remains.
	                        case ConflictHelperType.TokenSelect:
	                            currentSymbols = helper.m_remainingTokens;
	                            previousSymbol = (Symbol)m_stack.Peek();
	                            step = 0;
	                            break;
	                        // Relexes for the state now on top and retries the untried actions;
	                        // several go through step 1 again to be recorded, while a single one
	                        // is applied directly.
	                        case ConflictHelperType.Conflict:
	                            previousSymbol = (Symbol)m_stack.Peek();
	                            expectedSymbols = m_lexer.Next( m_actionTable.GetRow( previousSymbol.ParserState ) );
	                            if( helper.m_remainingActions.Length > 1 )
	                            {
	                                parserActions = helper.m_remainingActions;
	                                step = 1;
	                            }
	                            else
	                            {
	                                parserAction = helper.m_remainingActions[ 0 ];
	                                step = 2;
	                            }
	                            break;
	                    }
	                }
					// Nothing is left to try, so the syntax error stops the parse.
					if( step < 0 )
					{
		                Trace.TraceToDebug( @"Syntax Error {0}", currentSymbol );
						StopParser();
						break;
					}
				}
            }
            // The result is the symbol from the most recent reduction, or null if none happened.
            return rootValue;
        }

        /// <summary>
        /// A null or blank type name defaults to string. For example, "42" with "int" becomes 42
        /// through Convert.ToInt32; an unknown name, or a value already of that type, is returned
        /// as given.
        /// </summary>
        public object ConvertValue( object value, string targetType )
		{
            targetType = ("" + targetType).Trim();
            if( targetType.Length == 0 )
            {
                targetType = "string";
            }
            switch( targetType )
            {
                case "string":
                case "String":
                    return value.ToString();
                case "int":
                case "Int32":
                    if( !( value is int ) )
                    {
                        return Convert.ToInt32( value );
                    }
                    break;
                case "short":
                case "Int16":
                    if( !( value is short ) )
                    {
                        return Convert.ToInt16( value );
                    }
                    break;
                case "double":
                case "Double":
                    if( !( value is double ) )
                    {
                        return Convert.ToDouble( value );
                    }
                    break;
            }
			return value;
		}
        public Symbol[] ResolveStarSymbol( Symbol starSymbol )
		{
			ArrayList symbols = new ArrayList();
			// Walks a right-nested list in which each node holds an item at index 0 and the rest
			// at index 1, stopping at null or at a node with fewer than two children; node(a,
			// node(b, empty)) yields [a, b].
			for( Symbol symbol = starSymbol; symbol != null && symbol.Count >= 2; symbol = symbol[1] )
			{
				symbols.Add( symbol[0] );
			}
			return (Symbol[])symbols.ToArray( typeof( Symbol ) );
		}
        /// <summary>
        /// The first child is the first item, and the second child, if present, is a star-shaped
        /// list of the rest.
        /// </summary>
        public Symbol[] ResolvePlusSymbol( Symbol plusSymbol )
		{
			ArrayList symbols = new ArrayList();
            if( plusSymbol != null && plusSymbol.Count > 0 )
            {
                symbols.Add( plusSymbol[ 0 ] );
                if( plusSymbol.Count > 1 )
                {
                    symbols.AddRange( ResolveStarSymbol( plusSymbol[ 1 ] ) );
                }
            }
            return (Symbol[])symbols.ToArray( typeof( Symbol ) );
		}
        public object GetOptionalSymbolValue( Symbol optionalSymbol )
		{
            if( optionalSymbol == null || optionalSymbol.Count == 0 )
            {
                return null;
            }
            return optionalSymbol[ 0 ].Value;
		}
        /// <summary>
        /// Copies the elements into a new array of the given element type; a null or non-array
        /// input gives null.
        /// </summary>
        public Array ChangeArrayType( object array, Type type )
		{
			if( array is Array == false )
			{
				return null;
			}
			if( array == null )
			{
				return null;
			}

			Array src = (Array)array;
			Array dest = Array.CreateInstance( type, src.Length );
			Array.Copy( src, dest, src.Length );
			return dest;
		}
	}
}
