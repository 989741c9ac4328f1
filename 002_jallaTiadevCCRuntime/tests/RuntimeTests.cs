/*
 * Tests the devCC lexer and parser runtime against hand-built grammars. GrammarData encodes a
 * recognizer and parse tables into TestLexer's and TestParser's thread-static fields, which the
 * next lexer or parser built on that thread returns from its table methods. Each helper therefore
 * sets those fields immediately before constructing its objects. LexerTests covers DFA matching
 * and the Next, Accept and Revoke calls. ParserTests covers shifting, reducing, skipping, syntax
 * errors and backtracking over several matching tokens or several actions in one cell.
 * ReductionHelperTests calls the parser's helpers directly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using jallaTia.devCC.Runtime;
using Xunit;

namespace jallaTia.devCC.Runtime.Tests
{
	public class LexerTests
	{
		// DFA "default": 'a' -> 2 (token 10), then 'b' -> 3 (no action), 'c' -> 7 (token 11);
		// state 2's default edge -> 5 (token 13); charset {x,y} -> 4 (token 12); '<' -> 6 with a
		// shortest action (token 14) and a further '<' edge. Token 9 is the regex "x".
		static TestLexer Lex( string source )
		{
			TestLexer.NextRecognizer = GrammarData.Recognizer(
				new object[][]{
					new object[]{ 9, "x", "System" }, new object[]{ 10, "", "default" }, new object[]{ 11, "", "default" },
					new object[]{ 12, "", "default" }, new object[]{ 13, "", "default" }, new object[]{ 14, "", "default" } },
				new string[]{ "xy" },
				new object[][]{
					new object[]{ 1, new int[0], 'a', 2, 0, 4, '<', 6 },
					new object[]{ 2, new[]{ 10 }, 'b', 3, '\uFFFD', 5 },
					new object[]{ 3, new int[0], 'c', 7 },
					new object[]{ 4, new[]{ 12 } },
					new object[]{ 5, new[]{ 13 } },
					new object[]{ 6, new[]{ -14 }, '<', 8 },
					new object[]{ 7, new[]{ 11 } },
					new object[]{ 8, new[]{ 15 } } } );
			return new TestLexer( source );
		}

		static string First( string source )
		{
			// Next returns every token that matches at the position. Only the first is shown, as
			// "id:text".
			Symbol symbol = Lex( source ).Next()[0];
			return symbol.Id + ":" + symbol.Value;
		}

		[Fact]
		public void LexerGivesTheTokensAtThePositionAndMovesOverThem()
		{
			TestLexer lexer = Lex( "abcy" );
			Symbol[] tokens = lexer.Next();
			// The longest match wins: "abc" reaches state 7, so token 10 for "a" is not returned.
			Assert.Equal( new[]{ 11 }, tokens.Select( t => t.Id ) );
			Assert.Equal( "abc", tokens[0].Value );
			lexer.Accept( tokens[0] );
			Assert.Equal( "y", lexer.Next()[0].Value );
			// Revoke moves the position back to before the accepted token.
			lexer.Revoke( tokens[0] );
			Assert.Equal( "abc", lexer.Next()[0].Value );
		}

		[Fact]
		public void DfaRulesLongestBackOffShortestCharsetDefaultAndError()
		{
			// 'a' reaches accepting state 2, 'b' reaches state 3 with no action, and 'x' has no
			// edge from state 3, so the match falls back to "a".
			Assert.Equal( "10:a", First( "abx" ) );		// backs off to the last accepting state
			Assert.Equal( "10:a", First( "ab" ) );		// and so at the end of the input
			Assert.Equal( "14:<", First( "<<" ) );		// a shortest action returns at once
			Assert.Equal( "12:y", First( "y" ) );		// charset edge
			Assert.Equal( "13:a%", First( "a%" ) );		// default edge
			Symbol[] error = Lex( "q" ).Next();
			Assert.Single( error );
			// With no edge for 'q' from the start state, Next returns one error symbol of id
			// int.MaxValue carrying the character.
			Assert.Equal( int.MaxValue, error[0].Id );
			Assert.Equal( "q", error[0].Value );
		}

		[Fact]
		public void NextSortsByIdThenEndOfFileAndAcceptAtEndDoesNotMove()
		{
			TestLexer lexer = Lex( "x" );
			Symbol[] tokens = lexer.Next();
			// "x" matches regex token 9 and charset token 12. Both come back, ordered by id.
			Assert.Equal( new[]{ 9, 12 }, tokens.Select( t => t.Id ) );
			lexer.Accept( tokens[1] );
			Symbol[] end = lexer.Next();
			Assert.Equal( new[]{ 1 }, end.Select( t => t.Id ) );
			lexer.Accept( end[0] );
			Assert.True( lexer.Eof() );
		}
	}

	public class ParserTests
	{
		// S -> E EOF (1); E -> E + NUM (2) | NUM (3), with NUM and '+' from a DFA and \s+ skipped.
		static Symbol ParseSum( string source )
		{
			// The digit charset loops in state 2 to form NUM (token 3). '+' returns at once as
			// token 4, and whitespace matches \s+ as token 5, which is skipped.
			TestLexer.NextRecognizer = GrammarData.Recognizer(
				new object[][]{ new object[]{ 3, "", "default" }, new object[]{ 4, "", "default" }, new object[]{ 5, @"\s+", "System" } },
				new string[]{ "0123456789" },
				new object[][]{
					new object[]{ 1, new int[0], 0, 2, '+', 3 },
					new object[]{ 2, new[]{ 3 }, 0, 2 },
					new object[]{ 3, new[]{ -4 } } } );
			TestLexer.SkipToken = 5;
			// A positive cell shifts to that state and a negative one reduces by that production.
			// State 2 reduces NUM to E on EOF or '+', the goto sends E (id 6) from state 1 to
			// state 3, and row 4 reduces S -> E EOF.
			TestParser.NextActions = GrammarData.Table(
				new object[]{ 1, 3, 2 }, new object[]{ 2, 1, -3, 4, -3 }, new object[]{ 3, 1, 4, 4, 5 },
				new object[]{ 4, 1, -1 }, new object[]{ 5, 3, 6 }, new object[]{ 6, 1, -2, 4, -2 } );
			TestParser.NextGotos = GrammarData.Table( new object[]{ 1, 6, 3 } );
			// Lengths are indexed by production: production 1 pops 2 symbols, production 2 pops 3,
			// production 3 pops 1. Index 0 belongs to no production.
			TestParser parser = new TestParser( new TestLexer( source ), 0, 2, 3, 1 );
			parser.Sum = true;
			return parser.Parse();
		}

		// Tokens: 3 = "i", 4 = "if", 6 = "x" (regexes). S -> "if" "x" EOF (1); S -> "i" "x" EOF (2).
		static Symbol ParseChoice( string source, object firstCell )
		{
			// No charsets or DFA states are used, all three tokens are regexes, and nothing is
			// skipped. Rows 9 to 12 accept "i" "i" "i" EOF as production 3.
			TestLexer.NextRecognizer = GrammarData.Recognizer(
				new object[][]{ new object[]{ 3, "i", "System" }, new object[]{ 4, "if", "System" }, new object[]{ 6, "x", "System" } },
				new string[0], new object[0][] );
			TestLexer.SkipToken = 0;
			TestParser.NextActions = GrammarData.Table(
				new object[]{ 1, 3, firstCell, 4, 3 }, new object[]{ 2, 6, 7 }, new object[]{ 3, 6, 4 },
				new object[]{ 4, 1, 5 }, new object[]{ 5, 1, -1 }, new object[]{ 7, 1, 8 }, new object[]{ 8, 1, -2 },
				new object[]{ 9, 3, 10 }, new object[]{ 10, 3, 11 }, new object[]{ 11, 1, 12 }, new object[]{ 12, 1, -3 } );
			TestParser.NextGotos = GrammarData.Table( new object[]{ 1, 2, 1 } );
			return new TestParser( new TestLexer( source ), 0, 3, 3, 4 ).Parse();
		}

		[Fact]
		public void ParserShiftsReducesSkipsAndReturnsTheStartSymbol()
		{
			Symbol result = ParseSum( "12 + 30+4" );
			Assert.Equal( 2, result.Id );
			// 12 reduces to an E worth 12. E + 30 gives 42, E + 4 gives 46, and the start
			// production carries 46 up.
			Assert.Equal( 46, result.Value );
		}

		[Fact]
		public async Task SyntaxErrorStopsTheParseWithTheLastReducedSymbol()
		{
			// The 10-second limit makes a parser that loops on the error fail instead of hang.
			Task<Symbol> parse = Task.Run( () => ParseSum( "12++" ) );
			Assert.Same( parse, await Task.WhenAny( parse, Task.Delay( TimeSpan.FromSeconds( 10 ) ) ) );
			// After "12+", state 5 has no action on a second '+'. The result is the last reduced
			// symbol, E worth 12.
			Assert.Equal( 6, parse.Result.Id );
			Assert.Equal( 12, parse.Result.Value );
			// State 1 has no action on '+' and nothing has been reduced yet, so Parse returns
			// null.
			Assert.Null( ParseSum( "+" ) );
		}

		[Fact]
		public void TwoTokensMatchingAtOnceBacktrackToTheSecond()
		{
			// "i" is tried first, fails on 'f', and "if" then parses.
			Assert.Equal( 1, ParseChoice( "ifx", 2 ).Value );
			Assert.Equal( 2, ParseChoice( "ix", 2 ).Value );
		}

		[Fact]
		public void ACellWithTwoActionsBacktracksToTheSecondWhenTheFirstFails()
		{
			// On "i": shift 9 (expects "i" "i") first, then shift 2 (expects "x").
			Assert.Equal( 2, ParseChoice( "ix", new[]{ 9, 2 } ).Value );
			// "iii" fits the first action: shift to 9, then 10 and 11, then reduce by production
			// 3, whose value is 3.
			Assert.Equal( 3, ParseChoice( "iii", new[]{ 9, 2 } ).Value );
			// Both actions on "i" fail, and the earlier choice of "if" is still there to try.
			Assert.Equal( 1, ParseChoice( "ifx", new[]{ 9, 2 } ).Value );
		}
	}

	public class ReductionHelperTests
	{
		/// <summary>
		/// A parser over empty input with no tables, used only to reach the reduction helpers.
		/// </summary>
		sealed class Helpers : TestParser
		{
			public Helpers() : base( new TestLexer( "" ) ) { }
		}

		static Symbol Leaf( object value )
		{
			return new Symbol( 3, value );
		}

		[Fact]
		public void StarPlusOptionalConvertAndArrayHelpers()
		{
			TestLexer.NextRecognizer = GrammarData.Recognizer( new object[0][], new string[0], new object[0][] );
			TestParser.NextActions = TestParser.NextGotos = null;
			Helpers parser = new Helpers();
			// A star list is a right-nested chain of id-7 symbols ending in an empty one.
			// ResolveStarSymbol flattens it to its leaves in order.
			Symbol star = new Symbol( 7, Leaf( "a" ), new Symbol( 7, Leaf( "b" ), new Symbol( 7 ) ) );
			Assert.Equal( new object[]{ "a", "b" }, parser.ResolveStarSymbol( star ).Select( s => s.Value ) );
			Symbol plus = new Symbol( 8, Leaf( "p" ), star );
			// A plus symbol is its first item followed by an optional star chain.
			Assert.Equal( new object[]{ "p", "a", "b" }, parser.ResolvePlusSymbol( plus ).Select( s => s.Value ) );
			Assert.Equal( new object[]{ "p" }, parser.ResolvePlusSymbol( new Symbol( 8, Leaf( "p" ) ) ).Select( s => s.Value ) );
			Assert.Equal( "v", parser.GetOptionalSymbolValue( new Symbol( 9, Leaf( "v" ) ) ) );
			Assert.Null( parser.GetOptionalSymbolValue( new Symbol( 9 ) ) );
			Assert.Equal( 42, parser.ConvertValue( "42", "int" ) );
			// With a null type name, the value is turned into its string.
			Assert.Equal( "7", parser.ConvertValue( 7, null ) );
			Assert.Equal( 2.5, parser.ConvertValue( "2.5", "double" ) );
			Array strings = parser.ChangeArrayType( new object[]{ "x", "y" }, typeof( string ) );
			Assert.IsType<string[]>( strings );
			Assert.Null( parser.ChangeArrayType( "not an array", typeof( string ) ) );
		}
	}
}
