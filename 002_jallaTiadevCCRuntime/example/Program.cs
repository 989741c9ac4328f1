using System;
using System.Collections;
using System.IO;
using jallaTia.devCC.Runtime;

namespace jallaTia.devCC.Runtime.Example
{
	/// <summary>
	/// A tiny grammar, S -> E EOF; E -> E + NUM | NUM, whose lexer and parser hand the runtime
	/// their own serialized recognizer and tables, as a generated grammar does.
	/// </summary>
	public class SumLexer : Lexer
	{
		public const int Eof = 1, Start = 2, Number = 3, Plus = 4, Space = 5, Sum = 6;

		public SumLexer()
		{
			EofToken = Eof;
		}

		// Tokens 3 and 4 run the DFA "default" (a digit charset edge and a '+' edge); 5 is the
		// regex \s+. Then the digit charset, the start state and the DFA states.
		protected override string[] GetRecognizer()
		{
			return new string[]{
				"AwAAAAMAAAAAB2RlZmF1bHQEAAAAAAdkZWZhdWx0BQAAAANccysGU3lzdGVtAQAAAAoAMAAxADIAMwA0ADUANgA3ADgAOQAB",
				"AAAAB2RlZmF1bHQBAAAAAQAAAAAAAAACAP//AAACAAAAKwADAAAAAgAAAAEAAAADAAAAAQD//wAAAgAAAAMAAAABAAAA/P///wAA"};
		}

		protected override bool IsSkipable( int tokenId )
		{
			return tokenId == Space;
		}

		public override Symbol CreateSymbol( int symbolId, int[] allIds, string tokenText )
		{
			Symbol symbol = base.CreateSymbol( symbolId, allIds, tokenText );
			symbol.LexerSkip = IsSkipable( symbolId );
			return symbol;
		}
	}

	public class SumParser : Parser
	{
		public SumParser( Lexer lexer ) : base( lexer )
		{
			StartState = 1;
		}

		protected override string[] GetActionTable()
		{
			return new string[]{
				"AQAAAAEAAAADAAAAAgAAAAIAAAACAAAAAQAAAP3///8EAAAA/f///wMAAAACAAAAAQAAAAQAAAAEAAAABQAAAAQAAAABAAAAAQAA",
				"AP////8FAAAAAQAAAAMAAAAGAAAABgAAAAIAAAABAAAA/v///wQAAAD+////"};
		}

		protected override string[] GetGotoTable()
		{
			return new string[]{ "AQAAAAEAAAAGAAAAAwAAAA==" };
		}

		protected override Symbol ReduceProduction( int productionId, Stack parserStack )
		{
			Symbol symbol;
			switch( productionId )
			{
				case 1:		// S -> E EOF
					parserStack.Pop();
					symbol = new Symbol( SumLexer.Start, (Symbol)parserStack.Pop() );
					symbol.Value = symbol[0].Value;
					StopParser();
					return symbol;
				case 2:		// E -> E + NUM
					Symbol number = (Symbol)parserStack.Pop();
					Symbol plus = (Symbol)parserStack.Pop();
					Symbol sum = (Symbol)parserStack.Pop();
					symbol = new Symbol( SumLexer.Sum, sum, plus, number );
					symbol.Value = (int)sum.Value + int.Parse( (string)number.Value );
					return symbol;
				default:	// E -> NUM
					symbol = new Symbol( SumLexer.Sum, (Symbol)parserStack.Pop() );
					symbol.Value = int.Parse( (string)symbol[0].Value );
					return symbol;
			}
		}
	}

	public class Program
	{
		public static int Main( string[] args )
		{
			string source = args.Length > 0 ? args[0] : "1 + 2";
			SumLexer lexer = new SumLexer();
			lexer.Start( new StringReader( source ) );
			Symbol result = new SumParser( lexer ).Parse();
			if( result == null || result.Id != SumLexer.Start )
			{
				Console.WriteLine( "Syntax error in '{0}'", source );
				return 1;
			}
			Console.WriteLine( result.Value );
			return 0;
		}
	}
}
