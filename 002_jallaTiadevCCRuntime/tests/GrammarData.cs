using System;
using System.Collections;
using System.IO;
using jallaTia.devCC.Runtime;

namespace jallaTia.devCC.Runtime.Tests
{
	/// <summary>
	/// Writes recognizers and parser tables in the serialized forms the runtime reads.
	/// </summary>
	public static class GrammarData
	{
		public static string Recognizer( object[][] tokens, string[] charsets, object[][] states )
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( stream );
			writer.Write( tokens.Length );
			foreach( object[] token in tokens )
			{
				writer.Write( (int)token[0] );
				writer.Write( (string)token[1] );
				writer.Write( (string)token[2] );
			}
			writer.Write( (ushort)charsets.Length );
			for( int i = 0; i < charsets.Length; i++ )
			{
				writer.Write( (ushort)i );
				writer.Write( (ushort)charsets[i].Length );
				foreach( char ch in charsets[i] )
				{
					writer.Write( (ushort)ch );
				}
			}
			writer.Write( 1 );
			writer.Write( "default" );
			writer.Write( 1 );
			// A state: its number, its actions, then edges as (char or charset index, target).
			foreach( object[] state in states )
			{
				writer.Write( (int)state[0] );
				int[] actions = (int[])state[1];
				writer.Write( actions.Length );
				foreach( int action in actions )
				{
					writer.Write( action );
				}
				writer.Write( (ushort)( ( state.Length - 2 ) / 2 ) );
				for( int i = 2; i < state.Length; i += 2 )
				{
					if( state[i] is char )
					{
						writer.Write( (ushort)(char)state[i] );
					}
					else
					{
						writer.Write( ushort.MaxValue );
						writer.Write( (ushort)(int)state[i] );
					}
					writer.Write( (int)state[i + 1] );
				}
			}
			return Convert.ToBase64String( stream.ToArray() );
		}

		/// <summary>
		/// Rows as { row, column, value, column, value, ... }; an int[] value is a cell with several
		/// actions.
		/// </summary>
		public static string Table( params object[][] rows )
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( stream );
			foreach( object[] row in rows )
			{
				writer.Write( (int)row[0] );
				writer.Write( ( row.Length - 1 ) / 2 );
				for( int i = 1; i < row.Length; i += 2 )
				{
					writer.Write( (int)row[i] );
					if( row[i + 1] is int[] )
					{
						int[] actions = (int[])row[i + 1];
						writer.Write( int.MinValue );
						writer.Write( actions.Length );
						foreach( int action in actions )
						{
							writer.Write( action );
						}
					}
					else
					{
						writer.Write( (int)row[i + 1] );
					}
				}
			}
			return Convert.ToBase64String( stream.ToArray() );
		}
	}

	/// <summary>
	/// A generated lexer's shape: it hands its recognizer and marks skippable tokens.
	/// </summary>
	public class TestLexer : Lexer
	{
		[ThreadStatic] public static string NextRecognizer;
		[ThreadStatic] public static int SkipToken;

		public TestLexer( string source )
		{
			EofToken = 1;
			Start( new StringReader( source ) );
		}

		protected override string[] GetRecognizer()
		{
			return new string[]{ NextRecognizer };
		}

		protected override bool IsSkipable( int tokenId )
		{
			return tokenId == SkipToken;
		}

		public override Symbol CreateSymbol( int symbolId, int[] allIds, string tokenText )
		{
			Symbol symbol = base.CreateSymbol( symbolId, allIds, tokenText );
			symbol.LexerSkip = IsSkipable( symbolId );
			return symbol;
		}
	}

	/// <summary>
	/// A generated parser's shape. Production p pops Lengths[p] symbols into a symbol of id 2
	/// whose value is the production id, or the sum of its numbers when Sum is set; production 1
	/// is the start production.
	/// </summary>
	public class TestParser : Parser
	{
		[ThreadStatic] public static string NextActions;
		[ThreadStatic] public static string NextGotos;
		public int[] Lengths;
		public bool Sum;

		public TestParser( Lexer lexer, params int[] lengths ) : base( lexer )
		{
			StartState = 1;
			Lengths = lengths;
		}

		protected override string[] GetActionTable()
		{
			return new string[]{ NextActions };
		}

		protected override string[] GetGotoTable()
		{
			return new string[]{ NextGotos };
		}

		protected override Symbol ReduceProduction( int productionId, Stack parserStack )
		{
			Symbol[] parts = new Symbol[ Lengths[ productionId ] ];
			for( int i = parts.Length - 1; i >= 0; i-- )
			{
				parts[i] = (Symbol)parserStack.Pop();
			}
			Symbol symbol = new Symbol( productionId == 1 ? 2 : 6, parts );
			symbol.Value = productionId;
			if( Sum )
			{
				int sum = 0;
				foreach( Symbol part in parts )
				{
					sum += part.Value is int ? (int)part.Value : part.Id == 3 ? int.Parse( (string)part.Value ) : 0;
				}
				symbol.Value = sum;
			}
			if( productionId == 1 )
			{
				StopParser();
			}
			return symbol;
		}
	}
}
