using System;
using System.Text;

namespace jallaTia.Web.HtmlFixer.StyleSheets {
	/// <summary>
	/// Filters style sheets and inline styles
	/// </summary>
	public class StyleSheets {
		/// <summary>
		/// Filters the declarations of an inline style with the default options
		/// </summary>
		/// <param name="cssString">The inline style</param>
		/// <returns>The filtered declarations</returns>
		public static string ProcessStyleSheetInline(string cssString) {
			return ProcessStyleSheetInline(cssString,new StyleSheetProcessOptions(true));
		}
		/// <summary>
		/// Filters the declarations of an inline style
		/// </summary>
		/// <param name="cssString">The inline style</param>
		/// <param name="processOptions">The options deciding which properties are kept</param>
		/// <returns>The filtered declarations</returns>
		public static string ProcessStyleSheetInline(string cssString, StyleSheetProcessOptions processOptions) {
			string strReturn = string.Empty;
			
			// Inline style sheets normal styles are delimited with ; and values are delimited with :
			string[] styles=cssString.Split(';');
			foreach(string style in styles) {
				string theStyle = style.Trim();
				// A limit of 2 keeps colons inside the value, for example url(a:b).
				string[] attValue=theStyle.Split(new char[]{':'}, 2);
				// Pieces without a colon are dropped, including the empty piece after a trailing
				// semicolon.
				if(attValue.Length>=2) {
					string attr=attValue[0].Trim();
					string val=attValue[1].Trim();
					// Longhands such as margin-top fall under their shorthand's name.
					switch(attr.ToLowerInvariant().Split('-')[0]) {
						// Properties not named in this switch are always kept.
						case "position":
							if (!processOptions.AllowPosition) continue;
							break;
						case "border":
						case "padding":
						case "margin":
							if (!processOptions.AllowBox) continue;
							break;
					}
					strReturn += attr + ":" + val + ";";
				}
			}

			// Example: "color: red; position:absolute" with the defaults gives "color:red".
			return strReturn.TrimEnd(';');
		}
		/// <summary>
		/// Filters the declaration blocks of a style sheet with the default options
		/// </summary>
		/// <param name="cssString">The style sheet</param>
		/// <returns>The filtered style sheet</returns>
		public static string ProcessStyleSheet(string cssString) {
			return ProcessStyleSheet(cssString,new StyleSheetProcessOptions(true));
		}
		/// <summary>
		/// Filters the declaration blocks of a style sheet
		/// </summary>
		/// <param name="cssString">The style sheet</param>
		/// <param name="processOptions">The options deciding which properties are kept</param>
		/// <returns>The filtered style sheet</returns>
		public static string ProcessStyleSheet(string cssString, StyleSheetProcessOptions processOptions) {
			// Text outside braces is copied unchanged; each block between braces goes through
			// ProcessStyleSheetInline. Braces inside quotes do not open or close blocks.
			StringBuilder output=new StringBuilder();

			StringBuilder inline=new StringBuilder();
			char protectionChar = '\0';
			int openBracketPosition = -1;
			int index=0;
			bool isOpenBracket=false;
			foreach(char chr in cssString.ToCharArray()) {
				
				if (chr=='\"' || chr=='\'') {
					if (protectionChar==chr)
						protectionChar='\0';
					else if  (protectionChar=='\0') {
						// A quote with no later match is dropped and does not start protection.
						if (cssString.IndexOf(chr,index+1)==-1) {
							index++;
							continue;
						}
						else
							protectionChar=chr;
					}
				} else if (protectionChar=='\0') {
					if (chr=='{') {
						inline=new StringBuilder();
						openBracketPosition=index;
						isOpenBracket=true;
					} else if (chr=='}' && openBracketPosition!=-1) {
						string styles=inline.ToString().TrimStart();
						output.Append(ProcessStyleSheetInline(styles,processOptions));
						openBracketPosition=-1;
					}
				}

				// The '{' itself goes to output because of isOpenBracket. The '}' also goes to
				// output, since openBracketPosition is reset before this check.
				if (isOpenBracket || openBracketPosition==-1) {
					output.Append(chr);
				} else {
					inline.Append(chr);
				}
				isOpenBracket=false;
				index++;
			}
			return output.ToString();
		}
	}
}
