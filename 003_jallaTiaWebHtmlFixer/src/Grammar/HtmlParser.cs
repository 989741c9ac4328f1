using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;
using jallaTia.devCC.Runtime;
using jallaTia.Web.HtmlFixer.TagTypes;

namespace jallaTia.Web.HtmlFixer.Grammar {
	/// <summary>
	/// A non terminal symbol of the html grammar
	/// </summary>
	public class  NonTerminal :Symbol  {
		internal NonTerminalType  m_nonTerminalType; 
		/// <summary>
		/// Creates an instance of the NonTerminal class
		/// </summary>
		/// <param name="nonTerminalId">The id of this class</param>
		public NonTerminal(int nonTerminalId) : base (nonTerminalId,new Symbol[0]) {
			IsTerminal=false;
			// The id is cast straight to the enum, so every id passed in must be a NonTerminalType
			// value.
			m_nonTerminalType=(NonTerminalType)nonTerminalId;
			Initialize();
		}

		/// <summary>
		/// The type of nonterminal this instance represents
		/// </summary>
		public NonTerminalType NonTerminalType {
			get {
				return m_nonTerminalType;
			}
			set {
				m_nonTerminalType=value;
			}
		}
		/// <summary>
		/// Initializes this instance
		/// </summary>
		internal void Initialize() {
		}
		/// <summary>
		/// Returns a string containing the NonTerminal type and the first line of its value
		/// </summary>
		/// <returns></returns>
		public override string ToString() { 
			// Concatenating with "" turns a null Value into an empty string; ReadLine then returns
			// null, which Format prints as nothing.
			return string.Format("NonTerminal:{0} [{1}]",NonTerminalType,new StringReader(String.Concat("",Value)).ReadLine());
		}
	}

	/// <summary>
	/// The parser class using the ReduceProduction methods to build
	/// the parse tree or resulting type. 
	///	The ReduceProduction method is called just before the production
	///	reduction on the symbol stack
	/// </summary>
	public class HtmlParser : Parser {
		/// <summary>
		/// Creates an instance of the HtmlParser class and initializes the Lexer
		/// </summary>
		public HtmlParser() : base(new HtmlLexer()){
			// Parsing begins in state 1 of the action and goto tables; both constructors must
			// agree.
			StartState=1;
		}
		/// <summary>
		/// Creates an instance of the HtmlParser class and initializes it with a Lexer
		/// </summary>
		/// <param name="lexer"></param>
		public HtmlParser(HtmlLexer lexer) : base(lexer){
			StartState=1;
		}

		#region Helper Methods
		/// <summary>
		/// Removes the surrounding double quotes of a string and unescapes doubled double quotes
		/// </summary>
		/// <param name="value">The string</param>
		/// <returns></returns>
		public string UnQuoteD(string value) {
			// The first and last characters are removed without checking that they are quotes.
			// Example: "say ""hi""" becomes say "hi".
			if (value==null) return value;
			if (value.Length>0) value = value.Substring(1);
			if (value.Length>0) value = value.Substring(0,value.Length-1);
			return value.Replace("\"\"","\"");
		}
		/// <summary>
		/// Removes the surrounding single quotes of a string and unescapes doubled single quotes
		/// </summary>
		/// <param name="value">The string</param>
		/// <returns></returns>
		public string UnQuoteS(string value) {
			if (value==null) return value;
			// Same rule as UnQuoteD, for single quotes: 'it''s' becomes it's.
			if (value.Length>0) value = value.Substring(1);
			if (value.Length>0) value = value.Substring(0,value.Length-1);
			return value.Replace("''","'");
		}

		/// <summary>
		/// Names and values are paired by capture index, so attrval needs at least as many captures
		/// as attrname. No attributes gives an empty array, not null.
		/// </summary>
		private TagParameter[] ExtractParameters(GroupCollection collection) {
			Group attributes=collection["attrname"];
			Group attrValues=collection["attrval"];
			TagParameter[] retVals=new TagParameter[attributes.Captures.Count];
			for (int i=0;i<retVals.Length;i++) {
				string paramValue=attrValues.Captures[i].Value;
				retVals[i]=new TagParameter(attributes.Captures[i].Value,paramValue);
			}
			return retVals;
		}

		/// <summary>
		/// The joined captures lose their final character; no captures gives an empty string.
		/// </summary>
		private string ConcatComment( CaptureCollection captures) {
			StringBuilder builder=new StringBuilder();
			for (int i=0;i<captures.Count;i++) {
				builder.Append(captures[i].Value);
			}
			if (builder.Length>0)
				builder.Remove(builder.Length-1,1);
			return builder.ToString();
		}
		#endregion
		/// <summary>
		/// Handles a reduction to a new symbol
		/// </summary>
		/// <param name="productionId">The id of the production to reduce by</param>
		/// <param name="parserStack">The parse stack</param>
		/// <returns>The reduced symbol</returns>
		
		protected override Symbol ReduceProduction(int productionId, Stack parserStack) { 
			// Productions without a case return null.
			NonTerminal ret=null;
			switch(productionId) {
				case 3:
				{
					// The start production pops two symbols and keeps only the first one's value.
					// StopParser ends the parse after this reduction.
					ret=CreateProduction(NonTerminalType.StartProduction,parserStack,2);
ret.Value=ret[0].Value;
StopParser();

				}
				break;
				case 28:
				{
					ret=CreateProduction(NonTerminalType.TagList,parserStack,1);
// Tag_Star yields an object array; it is converted to HtmlTag[] here.
ret.Value=ChangeArrayType(ret[0].Value,typeof(HtmlTag));

				}
				break;
				case 32:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 33:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 34:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 35:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 36:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 37:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 38:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 39:
				{
					ret=CreateProduction(NonTerminalType.Tag,parserStack,1);
ret.Value=ret[0].Value;

				}
				break;
				case 40:
				{
					ret=CreateProduction(NonTerminalType.TagStart,parserStack,1);
// An "empty" group holding "/" marks a self-closing tag.
TagParameter[] prms=ExtractParameters(ret[0].Match.Groups);
if (ret[0].Match.Groups["empty"].Value=="/")
	ret.Value=new EmptyTag(ret[0].Match.Groups["tagname"].Value,prms);
else
	ret.Value=new StartTag(ret[0].Match.Groups["tagname"].Value,prms);

				}
				break;
				case 41:
				{
					ret=CreateProduction(NonTerminalType.TagDocType,parserStack,1);
ret.Value=new SpecialTag("doctype", (string)ret[0].Value);

				}
				break;
				case 42:
				{
					ret=CreateProduction(NonTerminalType.TagEnd,parserStack,1);
ret.Value=new EndTag(ret[0].Match.Groups["tagname"].Value);

				}
				break;
				case 43:
				{
					ret=CreateProduction(NonTerminalType.TagScript,parserStack,1);
// Script with a body; case 44 is the same tag without content.
ret.Value=new SpecialTag("script",ExtractParameters(ret[0].Match.Groups),ret[0].Match.Groups["content"].Value);

				}
				break;
				case 44:
				{
					ret=CreateProduction(NonTerminalType.TagScript,parserStack,1);
ret.Value=new SpecialTag("script",ExtractParameters(ret[0].Match.Groups));

				}
				break;
				case 45:
				{
					ret=CreateProduction(NonTerminalType.TagStyle,parserStack,1);
ret.Value=new SpecialTag("style",ExtractParameters(ret[0].Match.Groups),ret[0].Match.Groups["content"].Value);

				}
				break;
				case 46:
				{
					ret=CreateProduction(NonTerminalType.TagStyle,parserStack,1);
ret.Value=new SpecialTag("style",ExtractParameters(ret[0].Match.Groups));

				}
				break;
				case 47:
				{
					ret=CreateProduction(NonTerminalType.TagCDATA,parserStack,1);
ret.Value=new SpecialTag("CDATA",ret[0].Match.Groups["content"].Value);

				}
				break;
				case 48:
				{
					ret=CreateProduction(NonTerminalType.TagCDATA,parserStack,1);
// CDATA with no content gets an empty string rather than null.
ret.Value=new SpecialTag("CDATA","");

				}
				break;
				case 49:
				{
					ret=CreateProduction(NonTerminalType.TagComment,parserStack,1);
ret.Value=new CommentTag(ConcatComment(ret[0].Match.Groups["comment"].Captures));

				}
				break;
				case 50:
				{
					ret=CreateProduction(NonTerminalType.TagText,parserStack,1);
ret.Value=new TextTag((string)ret[0].Value);

				}
				break;
				case 51:
				{
					ret=CreateProduction(NonTerminalType.TagText,parserStack,1);
ret.Value=new TextTag((string)ret[0].Value);

				}
				break;
				case 30:
				{
					// The list is right-recursive: the head tag is placed first and the already
					// reduced tail is appended. Example: tags A B C give [A], then [B,A]... no,
					// [C], then [B,C], then [A,B,C].
					ret=CreateProduction(NonTerminalType.Tag_Star,parserStack,2);
ArrayList _ = new ArrayList();
_.Add(ret[0].Value);
// The empty tail from production 31 has no children and a null value, so nothing is appended for
// it.
if (ret[1].Count>0 && ret[1].Value!=null) _.AddRange((ICollection)ret [1].Value);
ret.Value=_.ToArray();


				}
				break;
				case 31:
				{
					// Empty production: no children are popped and Value stays null.
					ret=CreateProduction(NonTerminalType.Tag_Star,parserStack,0);
} break;
				
				case 29:
					
					break;
				
				
			}
			return ret;
		}
		/// <summary>
		/// Creates a new (or initalized) Symbol of the specified
		/// production type
		/// </summary>
		/// <param name="productionId">The NonTerminalType of the NonTerminal to create</param>
		/// <param name="parserStack">The parse stack</param>
		/// <param name="numberOfChildren">The number of child symbols to associate with this production</param>
		/// <returns></returns>
		protected NonTerminal CreateProduction(NonTerminalType productionId, Stack parserStack, int numberOfChildren) {
			// Children are popped rightmost first, so the list is reversed to put the leftmost
			// symbol at index 0.
			NonTerminal newSymbol=new NonTerminal((int)productionId);
			for(int i = 0; i<numberOfChildren; i++) {
				newSymbol.Add(parserStack.Pop() as Symbol);
			}
			newSymbol.Reverse();
			return newSymbol;
		}


		/// <summary>
		/// Returns the action table of the parser.
		/// </summary>
		protected override string[] GetActionTable() { 
			// The action and goto tables, StartState and the production ids in ReduceProduction
			// must be kept in step; changing one alone breaks parsing.
			return new string[]{
				"AQAAAA0AAAABAAAA4f///wQAAAAOAAAABwAAAA8AAAAIAAAAEAAAAAkAAAARAAAACgAAABIAAAALAAAAEwAAAAwAAAAUAAAADQAA",
				"ABUAAAAOAAAAFgAAAA8AAAAXAAAAEAAAABgAAAARAAAAGQAAAAMAAAABAAAAAQAAABoAAAAEAAAADQAAAAEAAADh////BAAAAA4A",
				"AAAHAAAADwAAAAgAAAAQAAAACQAAABEAAAAKAAAAEgAAAAsAAAATAAAADAAAABQAAAANAAAAFQAAAA4AAAAWAAAADwAAABcAAAAQ",
				"AAAAGAAAABEAAAAZAAAABQAAAA0AAAABAAAA4P///wQAAADg////BwAAAOD///8IAAAA4P///wkAAADg////CgAAAOD///8LAAAA",
				"4P///wwAAADg////DQAAAOD///8OAAAA4P///w8AAADg////EAAAAOD///8RAAAA4P///wYAAAANAAAAAQAAAN////8EAAAA3///",
				"/wcAAADf////CAAAAN////8JAAAA3////woAAADf////CwAAAN////8MAAAA3////w0AAADf////DgAAAN////8PAAAA3////xAA",
				"AADf////EQAAAN////8HAAAADQAAAAEAAADe////BAAAAN7///8HAAAA3v///wgAAADe////CQAAAN7///8KAAAA3v///wsAAADe",
				"////DAAAAN7///8NAAAA3v///w4AAADe////DwAAAN7///8QAAAA3v///xEAAADe////CAAAAA0AAAABAAAA3f///wQAAADd////",
				"BwAAAN3///8IAAAA3f///wkAAADd////CgAAAN3///8LAAAA3f///wwAAADd////DQAAAN3///8OAAAA3f///w8AAADd////EAAA",
				"AN3///8RAAAA3f///wkAAAANAAAAAQAAANz///8EAAAA3P///wcAAADc////CAAAANz///8JAAAA3P///woAAADc////CwAAANz/",
				"//8MAAAA3P///w0AAADc////DgAAANz///8PAAAA3P///xAAAADc////EQAAANz///8KAAAADQAAAAEAAADb////BAAAANv///8H",
				"AAAA2////wgAAADb////CQAAANv///8KAAAA2////wsAAADb////DAAAANv///8NAAAA2////w4AAADb////DwAAANv///8QAAAA",
				"2////xEAAADb////CwAAAA0AAAABAAAA2v///wQAAADa////BwAAANr///8IAAAA2v///wkAAADa////CgAAANr///8LAAAA2v//",
				"/wwAAADa////DQAAANr///8OAAAA2v///w8AAADa////EAAAANr///8RAAAA2v///wwAAAANAAAAAQAAANn///8EAAAA2f///wcA",
				"AADZ////CAAAANn///8JAAAA2f///woAAADZ////CwAAANn///8MAAAA2f///w0AAADZ////DgAAANn///8PAAAA2f///xAAAADZ",
				"////EQAAANn///8NAAAAAQAAAAEAAADk////DgAAAA0AAAABAAAA1////wQAAADX////BwAAANf///8IAAAA1////wkAAADX////",
				"CgAAANf///8LAAAA1////wwAAADX////DQAAANf///8OAAAA1////w8AAADX////EAAAANf///8RAAAA1////w8AAAANAAAAAQAA",
				"ANX///8EAAAA1f///wcAAADV////CAAAANX///8JAAAA1f///woAAADV////CwAAANX///8MAAAA1f///w0AAADV////DgAAANX/",
				"//8PAAAA1f///xAAAADV////EQAAANX///8QAAAADQAAAAEAAADU////BAAAANT///8HAAAA1P///wgAAADU////CQAAANT///8K",
				"AAAA1P///wsAAADU////DAAAANT///8NAAAA1P///w4AAADU////DwAAANT///8QAAAA1P///xEAAADU////EQAAAA0AAAABAAAA",
				"0////wQAAADT////BwAAANP///8IAAAA0////wkAAADT////CgAAANP///8LAAAA0////wwAAADT////DQAAANP///8OAAAA0///",
				"/w8AAADT////EAAAANP///8RAAAA0////xIAAAANAAAAAQAAANL///8EAAAA0v///wcAAADS////CAAAANL///8JAAAA0v///woA",
				"AADS////CwAAANL///8MAAAA0v///w0AAADS////DgAAANL///8PAAAA0v///xAAAADS////EQAAANL///8TAAAADQAAAAEAAADR",
				"////BAAAANH///8HAAAA0f///wgAAADR////CQAAANH///8KAAAA0f///wsAAADR////DAAAANH///8NAAAA0f///w4AAADR////",
				"DwAAANH///8QAAAA0f///xEAAADR////FAAAAA0AAAABAAAA0P///wQAAADQ////BwAAAND///8IAAAA0P///wkAAADQ////CgAA",
				"AND///8LAAAA0P///wwAAADQ////DQAAAND///8OAAAA0P///w8AAADQ////EAAAAND///8RAAAA0P///xUAAAANAAAAAQAAANj/",
				"//8EAAAA2P///wcAAADY////CAAAANj///8JAAAA2P///woAAADY////CwAAANj///8MAAAA2P///w0AAADY////DgAAANj///8P",
				"AAAA2P///xAAAADY////EQAAANj///8WAAAADQAAAAEAAADP////BAAAAM////8HAAAAz////wgAAADP////CQAAAM////8KAAAA",
				"z////wsAAADP////DAAAAM////8NAAAAz////w4AAADP////DwAAAM////8QAAAAz////xEAAADP////FwAAAA0AAAABAAAA1v//",
				"/wQAAADW////BwAAANb///8IAAAA1v///wkAAADW////CgAAANb///8LAAAA1v///wwAAADW////DQAAANb///8OAAAA1v///w8A",
				"AADW////EAAAANb///8RAAAA1v///xgAAAANAAAAAQAAAM7///8EAAAAzv///wcAAADO////CAAAAM7///8JAAAAzv///woAAADO",
				"////CwAAAM7///8MAAAAzv///w0AAADO////DgAAAM7///8PAAAAzv///xAAAADO////EQAAAM7///8ZAAAADQAAAAEAAADN////",
				"BAAAAM3///8HAAAAzf///wgAAADN////CQAAAM3///8KAAAAzf///wsAAADN////DAAAAM3///8NAAAAzf///w4AAADN////DwAA",
				"AM3///8QAAAAzf///xEAAADN////GgAAAAEAAAABAAAA/f///xsAAAABAAAAAQAAAOL///8=",
			};
		}

		/// <summary>
		/// Returns the goto table of the parser.
		/// </summary>
		protected override string[] GetGotoTable() { 
			return new string[]{
				"AQAAAAwAAAACAAAAAgAAABIAAAADAAAAEwAAAAQAAAAUAAAABQAAABUAAAAGAAAAFgAAAAcAAAAXAAAACAAAABgAAAAJAAAAGQAA",
				"AAoAAAAaAAAACwAAABsAAAAMAAAAHQAAAA0AAAAEAAAACgAAABMAAAAEAAAAFAAAAAUAAAAVAAAABgAAABYAAAAHAAAAFwAAAAgA",
				"AAAYAAAACQAAABkAAAAKAAAAGgAAAAsAAAAbAAAADAAAAB0AAAAbAAAA",
			};
		}
		
			
	}


}
