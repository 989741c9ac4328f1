/*
 * Tests drive HtmlStripper end to end. They load markup, adjust options or the element tree, then
 * compare the string from Strip. Other tests check that the grammar-based HtmlParser returns the
 * same tags as CustomHtmlParser when both read one document through an HtmlLexer. The rest cover
 * the CSS property filter and a MarkupSchema loaded from five kinds of source. Each stripper,
 * lexer and schema is made fresh and used for one load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using jallaTia.devCC.Runtime;
using jallaTia.Web.HtmlFixer;
using jallaTia.Web.HtmlFixer.Grammar;
using jallaTia.Web.HtmlFixer.MarkupSchema;
using jallaTia.Web.HtmlFixer.StyleSheets;
using jallaTia.Web.HtmlFixer.TagTypes;
using Xunit;

namespace jallaTia.Web.HtmlFixer.Tests
{
	public class StripperTests
	{
		/// <summary>
		/// Falls back to a new StripOptions so every call without options uses the defaults; the
		/// result is whatever Strip renders after a single Load.
		/// </summary>
		static string Strip(string html, StripOptions options = null)
		{
			HtmlStripper stripper = new HtmlStripper(options ?? new StripOptions());
			stripper.Load(html);
			return stripper.Strip();
		}

		[Fact]
		public void StripGivesWellFormedMarkupAndTheElementTree()
		{
			HtmlStripper stripper = new HtmlStripper();
			stripper.Load("<div id=\"d\" class=\"k\">Hi <b>there</b><!--note--><br></div>");
			// The default output drops id but keeps class, the comment and the text, and writes br
			// self-closed; yet the tree still holds id, so the filtering happens at render time.
			Assert.Equal("<div class=\"k\">Hi <b>there</b><!--note--><br /></div>", stripper.Strip());
			HtmlElement div = stripper.Elements[0];
			Assert.Equal("div", div.Name);
			Assert.Equal(new[] { "id=\"d\"", "class=\"k\"" }, div.Attributes.Cast<HtmlAttribute>().Select(a => a.ToString()));
			// The four children are the text "Hi ", b, the comment and br; only br counts as
			// empty.
			Assert.Equal(4, div.Children.Count);
			Assert.True(div.Children[3].IsEmpty);
			Assert.False(div.Children[1].IsEmpty);
			// The two inner-text forms differ only by the comment's text, "note".
			Assert.Equal("Hi therenote", div.InnerTextWithComments);
			Assert.Equal("Hi there", div.InnerTextWithoutComments);
		}

		[Fact]
		public void UnclosedAndMisnestedTagsAreClosedInOrder()
		{
			// The misplaced </b> closes the open i first, and the unclosed b and p are closed at
			// the end in reverse order of opening.
			Assert.Equal("<p><b>bold <i>both</i></b> rest</p>", Strip("<p><b>bold <i>both</b> rest"));
			// </ul> closes the open li with it, and the stray </li> after it produces nothing.
			Assert.Equal("<ul><li>one</li></ul>", Strip("<ul><li>one</ul></li>"));
		}

		[Fact]
		public void AnEmptyCommentIsKept()
		{
			// The three-dash form is read as a comment with no text and written back in the full
			// "<!---->" form.
			Assert.Equal("<p>a<!---->b</p>", Strip("<p>a<!--->b</p>"));
		}

		[Fact]
		public void RemovingAChildDropsItFromTheOutput()
		{
			HtmlStripper stripper = new HtmlStripper();
			stripper.Load("<p><b>x</b><i>y</i></p>");
			HtmlElementCollection children = stripper.Elements[0].Children;
			// Strip renders from the element tree rather than the loaded text, so the removed b no
			// longer appears.
			children.Remove(children[0]);
			Assert.Equal("<p><i>y</i></p>", stripper.Strip());
		}

		[Fact]
		public void OnElementFoundDecidesStrip()
		{
			HtmlStripper stripper = new HtmlStripper();
			// The handler compares the lower-cased name, so the upper-case B matches; a stripped
			// element loses its tags but keeps its text "x".
			stripper.OnElementFound += (sender, e) => e.Strip = e.ElementNameLowerCase == "b";
			stripper.Load("<p><B>x</B><i>y</i></p>");
			Assert.Equal("<p>x<i>y</i></p>", stripper.Strip());
		}

		/// <summary>
		/// Each row names a public bool field of StripOptions, an input, the output under defaults,
		/// and the output with just that field flipped. The rows also show that unquoted values get
		/// quoted, attribute-name case is kept, and submit or STYLESHEET values match regardless of
		/// case.
		/// </summary>
		[Theory]
		[InlineData("RemoveStyleSheets", "<style type=\"text/css\">p { color: red }</style>", "", "<style type=\"text/css\">p { color: red }</style>")]
		[InlineData("RemoveScripts", "<script>go()</script>", "", "<script>go()</script>")]
		[InlineData("RemoveInlineEventAttributes", "<p onclick=\"x()\">t</p>", "<p>t</p>", "<p onclick=\"x()\">t</p>")]
		[InlineData("RemoveUnknownAttributes", "<p zork=\"1\">t</p>", "<p>t</p>", "<p zork=\"1\">t</p>")]
		[InlineData("RemoveSubmitButtons", "<input type=\"submit\">", "<input type=\"button\" />", "<input type=\"submit\" />")]
		[InlineData("RemoveSubmitButtons", "<INPUT TYPE=SUBMIT value=Go>", "<INPUT TYPE=\"button\" value=\"Go\" />", "<INPUT TYPE=\"SUBMIT\" value=\"Go\" />")]
		[InlineData("RemoveStyleSheets", "<link rel=\"STYLESHEET\" href=\"s.css\"><link rel=\"icon\" href=\"i.png\">", "<link rel=\"icon\" href=\"i.png\" />", "<link rel=\"STYLESHEET\" href=\"s.css\" /><link rel=\"icon\" href=\"i.png\" />")]
		[InlineData("RemoveInlineStyles", "<p style=\"color:blue\">t</p>", "<p style=\"color:blue\">t</p>", "<p>t</p>")]
		[InlineData("RemoveUnknownTags", "<blink>t</blink>", "<blink>t</blink>", "t")]
		[InlineData("RemoveNameAndIDAttributes", "<a name=\"n\" href=\"h\">t</a>", "<a href=\"h\">t</a>", "<a name=\"n\" href=\"h\">t</a>")]
		[InlineData("AllowDOCTYPE", "<!DOCTYPE html>", "", "<!DOCTYPE html>")]
		[InlineData("AllowCDATA", "<![CDATA[ raw ]]>", "", "<![CDATA[ raw ]]>")]
		public void EachStripOptionHasItsEffect(string field, string html, string byDefault, string toggled)
		{
			Assert.Equal(byDefault, Strip(html));
			StripOptions options = new StripOptions();
			// GetField finds only a public field with this exact name; a misspelt row yields null
			// and SetValue then throws.
			System.Reflection.FieldInfo option = typeof(StripOptions).GetField(field);
			option.SetValue(options, !(bool)option.GetValue(options));
			Assert.Equal(toggled, Strip(html, options));
		}

		[Fact]
		public void EncodeStrippedTagsKeepsStrippedTagsAsText()
		{
			StripOptions options = new StripOptions();
			options.RemoveUnknownTags = true;
			options.EncodeStrippedTags = true;
			// With both options set, the unknown tag is written as escaped text instead of being
			// dropped.
			Assert.Equal("&lt;blink&gt;t&lt;/blink&gt;", Strip("<blink>t</blink>", options));
		}

		[Fact]
		public void LoadReadsFilesStreamsAndReadersInTheirEncoding()
		{
			// The é is stored as a different byte in Latin-1 than in UTF-8, so a load that decoded
			// with the wrong encoding would change the output.
			string html = "<p>caf\u00e9</p>";
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, Encoding.Latin1.GetBytes(html));
				HtmlStripper stripper = new HtmlStripper();
				stripper.Load(path, Encoding.Latin1);
				Assert.Equal(html, stripper.Strip());
				stripper = new HtmlStripper();
				stripper.Load(new MemoryStream(Encoding.Latin1.GetBytes(html)), Encoding.Latin1);
				Assert.Equal(html, stripper.Strip());
				stripper = new HtmlStripper();
				// A stream given without an encoding is read as UTF-8 here.
				stripper.Load(new MemoryStream(Encoding.UTF8.GetBytes(html)));
				Assert.Equal(html, stripper.Strip());
				stripper = new HtmlStripper();
				stripper.Load(new StringReader(html));
				Assert.Equal(html, stripper.Strip());
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void TeamPlainRestrictedTags()
		{
			// Matching ignores case, as "BODY" shows.
			Assert.True(AllowedTags.isTeamPlainRestrictedTag("BODY"));
			Assert.True(AllowedTags.isTeamPlainRestrictedTag("meta"));
			Assert.False(AllowedTags.isTeamPlainRestrictedTag("p"));
		}
	}

	public class HtmlParserTests
	{
		/// <summary>
		/// The document packs in the hard cases: a DOCTYPE, a processing instruction, "&lt;" inside
		/// a script, self-closed script and style, CDATA, the three-dash comment, and a bare "&lt;"
		/// in text.
		/// </summary>
		const string Document = "<!DOCTYPE html><?php echo 1; ?><html><script type=\"t\">a<b</script><script src=\"s\"/>" +
			"<style media=\"m\">p{}</style><style/><![CDATA[ c ]]><p class=\"k\">x</p><!-- n --><!---> 1 < 2 <br/></html>";

		static string[] Render(HtmlTag[] tags)
		{
			// Scripts and styles are kept and CDATA and DOCTYPE allowed, so every tag is rendered
			// and none is dropped from the comparison.
			StripOptions all = new StripOptions();
			all.RemoveScripts = all.RemoveStyleSheets = false;
			all.AllowCDATA = all.AllowDOCTYPE = true;
			return tags.Select(tag =>
			{
				StringWriter writer = new StringWriter();
				new HtmlElement(tag, all).RenderElement(writer);
				// Prefixing the tag name makes the comparison catch a tag rendered right but typed
				// wrong.
				return tag.TagName + " " + writer;
			}).ToArray();
		}

		[Fact]
		public void ParseGivesTheDocumentsTagsAsCustomHtmlParserDoes()
		{
			HtmlLexer lexer = new HtmlLexer();
			lexer.Start(new StringReader(Document));
			// Parse returns the start symbol; its Value carries the HtmlTag array.
			Symbol start = new HtmlParser(lexer).Parse();
			Assert.Equal((int)NonTerminalType.StartProduction, start.Id);
			// A second lexer on a new reader is needed because the first one's input has been
			// consumed.
			lexer = new HtmlLexer();
			lexer.Start(new StringReader(Document));
			string[] expected = Render(new CustomHtmlParser(lexer).Parse());
			Assert.Equal(expected, Render((HtmlTag[])start.Value));
			Assert.Contains("style <style media=\"m\">p{}</style>", expected);
			Assert.Contains("CDATA <![CDATA[ c ]]>", expected);
		}
	}

	public class StyleSheetTests
	{
		[Fact]
		public void StyleSheetsKeepPropertiesAsTheOptionsSay()
		{
			const string inline = "color: red; position: absolute; margin: 0";
			// Under the defaults, position is dropped while color and margin stay, and the result
			// is written without spaces and joined by ";".
			Assert.Equal("color:red;margin:0", StyleSheets.StyleSheets.ProcessStyleSheetInline(inline));
			StyleSheetProcessOptions options = new StyleSheetProcessOptions(true);
			options.AllowPosition = true;
			options.AllowBox = false;
			// With position allowed and box disabled, the result flips: position stays and margin
			// goes.
			Assert.Equal("color:red;position:absolute", StyleSheets.StyleSheets.ProcessStyleSheetInline(inline, options));
			// Names match regardless of case, so "MARGIN-top" and border-left-width both fall
			// under the disabled box group.
			Assert.Equal("color:red", StyleSheets.StyleSheets.ProcessStyleSheetInline("MARGIN-top: 1px; border-left-width: 0; color: red", options));
			Assert.Equal("margin-top:1px", StyleSheets.StyleSheets.ProcessStyleSheetInline("Position: fixed; margin-top: 1px"));
			// Each rule becomes selector, " {", filtered properties, "}"; the braces inside the
			// quoted attribute value do not end the selector.
			Assert.Equal("p {color:red}a[title=\"{x}\"] {margin:1}",
				StyleSheets.StyleSheets.ProcessStyleSheet("p { color: red; position: fixed }a[title=\"{x}\"] { margin: 1 }"));
		}
	}

	public class MarkupSchemaTests
	{
		/// <summary>
		/// b gets id only through the core set, p allows align and the inline group as children,
		/// and ul allows li.
		/// </summary>
		const string Schema = @"<MarkupSchema>
  <ElementGroups><ElementGroup name=""inline""/><ElementGroup name=""block""/></ElementGroups>
  <AttributeSets><AttributeSet name=""core""><Attribute name=""id"" type=""ID"" use=""required""/></AttributeSet></AttributeSets>
  <Elements>
    <Element name=""b"" groups=""inline""><AttributeSet name=""core""/></Element>
    <Element name=""li""/>
    <Element name=""p"" groups=""block""><Attribute name=""align""/><ChildElementGroup name=""inline""/></Element>
    <Element name=""ul"" groups=""block""><ChildElement name=""li""/></Element>
  </Elements>
</MarkupSchema>";

		[Fact]
		public void LoadSchemaFromEachSourceAndAskIt()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, Schema);
			System.Xml.XmlDocument document = new System.Xml.XmlDocument();
			document.LoadXml(Schema);
			// Each entry loads the same schema from another source: a path, an XmlReader, a
			// TextReader, a stream and an XmlDocument.
			Action<MarkupSchema.MarkupSchema>[] loads = {
				s => s.LoadSchema(path),
				s => s.LoadSchema(System.Xml.XmlReader.Create(new StringReader(Schema))),
				s => s.LoadSchema(new StringReader(Schema)),
				s => s.LoadSchema(new MemoryStream(Encoding.UTF8.GetBytes(Schema))),
				s => s.LoadSchema(document) };
			foreach (Action<MarkupSchema.MarkupSchema> load in loads)
			{
				MarkupSchema.MarkupSchema schema = new MarkupSchema.MarkupSchema();
				load(schema);
				Assert.True(schema.IsElement("p"));
				Assert.False(schema.IsElement("q"));
				Assert.True(schema.IsAllowedAttribute("b", "id"));
				Assert.True(schema.IsAllowedAttribute("p", "align"));
				// id comes to b only through the core set, so p, which does not list it, refuses
				// it.
				Assert.False(schema.IsAllowedAttribute("p", "id"));
				Assert.True(schema.IsAllowedChildElement("p", "b"));
				Assert.False(schema.IsAllowedChildElement("p", "li"));
				Assert.True(schema.IsAllowedChildElement("ul", "li"));
				Assert.True(schema.IsAllowedElementGroup("p", "inline"));
				Assert.False(schema.IsAllowedElementGroup("ul", "inline"));
				Assert.Equal(AttributeUse.Required, schema.AttributeSets["core"].Attributes["id"].Use);
				// Each collection is its own enumerator of its values too.
				System.Collections.IEnumerator[] collections = { schema.ElementGroups, schema.Elements, schema.AttributeSets, schema.AttributeSets["core"].Attributes };
				// The expected counts match the schema: 2 groups, 4 elements, 1 set and 1
				// attribute in it.
				Assert.Equal(new[] { 2, 4, 1, 1 }, collections.Select(values =>
				{
					int count = 0;
					for (; values.MoveNext(); count++)
						Assert.NotNull(values.Current);
					// After Reset, MoveNext succeeding shows enumeration starts again from the
					// first value.
					values.Reset();
					Assert.True(values.MoveNext());
					return count;
				}));
			}
			File.Delete(path);
		}
	}
}
