/*
 * Records one step of the parser's backtracking history. Shift and Reduce entries, chosen by the
 * sign of the action, hold the symbol to undo. Conflict entries keep the actions not yet tried,
 * and TokenSelect entries the tokens not yet tried, each without the first one, which is being
 * tried now.
 */
using System.Collections;

namespace jallaTia.devCC.Runtime.ParserHelpers
{
	internal class ConflictHelper
	{
		internal ConflictHelperType m_helperType;
		internal int m_action;
		internal Symbol m_symbol;
		internal Symbol[] m_remainingTokens;
		internal int[] m_remainingActions;

		public ConflictHelper( int action, Symbol symbol ) : this( action < 0 ? ConflictHelperType.Reduce : ConflictHelperType.Shift , action, symbol )
		{
		}

		public ConflictHelper( ConflictHelperType helperType, int action, Symbol symbol )
		{
			m_helperType = helperType;
			m_action = action;
			m_symbol = symbol;
		}

		/// <summary>
		/// With actions {5, -2, -7}, m_action is 5 and m_remainingActions is {-2, -7}.
		/// </summary>
		public ConflictHelper( int[] allActions, Symbol symbol ) : this( ConflictHelperType.Conflict, allActions[0], symbol )
		{
			ArrayList tmp = new ArrayList( allActions );
			tmp.RemoveAt(0);
			m_remainingActions = (int[])tmp.ToArray( typeof( int ) );
		}


		public ConflictHelper( Symbol[] tokens ) : this( ConflictHelperType.TokenSelect, int.MinValue, tokens[0] )
		{
			ArrayList tmp = new ArrayList( tokens );
			tmp.RemoveAt( 0 );
			m_remainingTokens = (Symbol[])tmp.ToArray( typeof( Symbol ) );
		}

		public override string ToString()
		{
			return string.Format( @"Conflict {0} action:{1} symbol:{2} remaning-action:{3}", m_helperType, m_action, m_symbol, m_remainingActions == null ? null : string.Join( ",", m_remainingActions ) );
		}
	}
}
