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
			if (value.Length>0) value = value.Substring(1);
			if (value.Length>0) value = value.Substring(0,value.Length-1);
			return value.Replace("''","'");
		}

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

		private string ConcatComment( CaptureCollection captures) {
			StringBuilder builder=new StringBuilder();
			for (int i=0;i<captures.Count;i++) {
				builder.Append(captures[i].Value);
			}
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
			NonTerminal ret=null;
			switch(productionId) {
				case 3:
				{
					ret=CreateProduction(NonTerminalType.StartProduction,parserStack,2);
ret.Value=ret[0].Value;
StopParser();

				}
				break;
				case 28:
				{
					ret=CreateProduction(NonTerminalType.TagList,parserStack,1);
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
					ret=CreateProduction(NonTerminalType.Tag_Star,parserStack,2);
ArrayList _ = new ArrayList();
_.Add(ret[0].Value);
if (ret[1].Count>0 && ret[1].Value!=null) _.AddRange((ICollection)ret [1].Value);
ret.Value=_.ToArray();


				}
				break;
				case 31:
				{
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
			return new string[]{};
		}

		/// <summary>
		/// Returns the goto table of the parser.
		/// </summary>
		protected override string[] GetGotoTable() { 
			return new string[]{};
		}
		
			
	}


}
