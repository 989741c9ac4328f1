using System;
using System.IO;
using System.Collections;
using System.Text;
using jallaTia.Web.HtmlFixer.Grammar;
using jallaTia.Web.HtmlFixer.TagTypes;

namespace jallaTia.Web.HtmlFixer {
	/// <summary>
	/// Including Strip Options
	/// </summary>
	public class StripOptions {
		/// <summary>
		/// Remove Style Sheets (includes sheets of <c>&lt;link rel="stylesheet" ...&gt;</c> and <c>&lt;style&gt;</c> tags)
		/// </summary>
		public bool RemoveStyleSheets=true;
		/// <summary>
		/// Remove Scripts (includes <c>&lt;script&gt;</c> tags)
		/// </summary>
		public bool RemoveScripts=true;
		/// <summary>
		/// Remove event handlers (such as onclick, onblur, onchange)
		/// </summary>
		public bool RemoveInlineEventAttributes=true;
		/// <summary>
		/// Remove unknown attributes
		/// </summary>
		public bool RemoveUnknownAttributes=true;
		/// <summary>
		/// Remove submit buttons
		/// </summary>
		public bool RemoveSubmitButtons=true;
		/// <summary>
		/// Remove inline style attributes (for example <c>style="some styles"</c>)
		/// </summary>
		public bool RemoveInlineStyles=false;
		/// <summary>
		/// Remove unknown tags. Example: <c>&lt;blink&gt;I'm blinking here. It is very annoying :)&lt;/blink&gt;</c>
		/// </summary>
		public bool RemoveUnknownTags=false;
		/// <summary>
		/// Remove Id and Name attributes
		/// </summary>
		public bool RemoveNameAndIDAttributes=true;
		/// <summary>
		/// Encode stripped tags. If false, unknown tags are stripped but the content is still present.
		/// </summary>
		public bool EncodeStrippedTags=false;
		/// <summary>
		/// Allow &lt;!DOCTYPE /&gt;
		/// </summary>
		public bool AllowDOCTYPE=false;
		/// <summary>
		/// Allow &lt;![CDATA[ ]]&gt;
		/// </summary>
		public bool AllowCDATA=false;
	}
	/// <summary>
	/// Strips unwanted tags and attributes from Html code and transforms it
	/// to XHTML compliant code
	/// </summary>
	public class HtmlStripper {
		
		
		/// <summary>
		/// Created once per stripper; every Load appends to it and nothing clears it, so Strip
		/// renders all loaded documents.
		/// </summary>
		private HtmlElementCollection m_elements;
		private HtmlLexer m_lexer;
		private StripOptions m_options;
		/// <summary>
		/// The event handler of the ElementFound event
		/// </summary>
		public delegate void ElementFoundEventHandler(object sender, ElementFoundEventArgs e);
		/// <summary>
		/// Occurs when an element is found in a document
		/// </summary>
		public event ElementFoundEventHandler OnElementFound;

		/// <summary>
		/// Create an instance of the HtmlStripper class
		/// </summary>
		public HtmlStripper() : this(new StripOptions()) {
		}
		/// <summary>
		/// Create an instance of the HtmlStripper class with StripOptions
		/// </summary>
		/// <param name="options">The StripOptions</param>
		public HtmlStripper(StripOptions options) {
			m_lexer = new HtmlLexer();
			m_elements = new HtmlElementCollection();
			m_options = options;
		}
		/// <summary>
		/// Load html from a string
		/// </summary>
		/// <param name="source">The source document</param>
		public void Load(string source) {
			// A null source throws from the StringReader constructor before the lexer starts.
			TextReader textReader = new StringReader(source);
			m_lexer.Start(textReader);
			Load();
		}
		/// <summary>
		/// Load a document from a file with a specific text encoding
		/// </summary>
		/// <param name="filePath">Path of the file</param>
		/// <param name="encoding">Text encoding (UTF-8, ANSI etc.)</param>
		public void Load(string filePath, Encoding encoding) {
			m_lexer.Start(filePath,encoding);
			Load();
		}
		
		/// <summary>
		/// Load a document from a stream
		/// </summary>
		/// <param name="stream">The stream</param>
		public void Load(Stream stream) {
			m_lexer.Start(stream);
			Load();
		}
		/// <summary>
		/// Load a document from a stream with a specific text encoding (ANSI, UTF-8 etc.)
		/// </summary>
		/// <param name="stream">The stream</param>
		/// <param name="encoding">The text encoding</param>
		public void Load(Stream stream, Encoding encoding) {
			m_lexer.Start(stream, encoding);
			Load();
		}
		/// <summary>
		/// Load a document from a <c ref="System.IO.TextReader"/>
		/// </summary>
		/// <param name="reader">The system.IO.TextReader</param>
		public void Load(TextReader reader) {
			m_lexer.Start(reader);
			Load();
		}
		
		private void Load() {
			// A new parser is made per load over the shared lexer, so the lexer must have been
			// started first.
			CustomHtmlParser parser = new CustomHtmlParser(m_lexer);
			HtmlTag[] htmlTags = parser.Parse();
			BuildXHTMLTree(htmlTags);
		}
		/// <summary>
		/// Gets the strip results after processing
		/// </summary>
		/// <returns>A string containing the document transformed</returns>
		public string Strip() {
			TextWriter writer = new StringWriter(new StringBuilder());
			foreach(HtmlElement element in m_elements) {
				element.RenderElement(writer);
			}
			string output = writer.ToString();
			writer.Close();
			return output;
		}
		/// <summary>
		/// A stack holds the open elements. Text and comments go into the innermost open element,
		/// or to the top level when none is open. Null or empty input adds nothing.
		/// </summary>
		private void BuildXHTMLTree(HtmlTag[] tags) {
			if(tags!=null && tags.Length>0) {
				Stack elementStack = new Stack();
				foreach(HtmlTag tag in tags) {
					if(tag is TextTag || tag is CommentTag) {
						HtmlElement element = new HtmlElement(tag,m_options);
						if(elementStack.Count>0) {
							((HtmlElement)elementStack.Peek()).Children.Add(element);
						} else {
							m_elements.Add(element);
						}
					} else if(tag is StartTag || tag is SpecialTag) {
						HtmlElement element = new HtmlElement(tag,m_options);
						// Handlers see the default strip decision and may change it; it is applied
						// before the element is pushed.
						ElementFoundEventArgs e = new ElementFoundEventArgs(tag.TagName,element.Strip);
						if(OnElementFound!=null) OnElementFound(this,e);
						element.Strip=e.Strip;
						elementStack.Push(element);
						// Empty and special tags have no separate end tag in this tree, so they
						// are closed at once.
						if(element.IsEmpty || tag is SpecialTag) {
							CreateElement(elementStack,tag.TagName);
						}
					} else if(tag is EndTag) {
						// End tags of empty elements are ignored because those elements were
						// already closed. Any other end tag closes only if the stack holds a
						// matching open element.
						if(elementStack.Count!=0 && !AllowedTags.isEmptyTag(tag.TagName) && elementStack.Contains(tag)) {
							CreateElement(elementStack,tag.TagName);
						}
					}
				}
				// Elements still open at the end of input are closed innermost first, so every
				// element ends up in the tree.
				while(elementStack.Count>0) {
					CreateElement(elementStack,((HtmlElement)elementStack.Peek()).Name);
				}
			}
		}

		/// <summary>
		/// Closes elements from the top of the stack until one named tagToClose is closed, and
		/// attaches each closed element to its parent. Example: with html, b, i open, closing b
		/// first puts i into b, then b into html. An empty stack does nothing.
		/// </summary>
		private void CreateElement(Stack elementStack, string tagToClose) {
			
			if(elementStack.Count!=0) {
				HtmlElement element = elementStack.Peek() as HtmlElement;
				// Names compare case-insensitively, so </B> closes <b>.
				if(String.Compare(element.Name,tagToClose,true)==0) {
					HtmlElement newElement = elementStack.Pop() as HtmlElement;
					if(elementStack.Count>0) {
						element = elementStack.Peek() as HtmlElement;
						element.Children.Add(newElement);
					} else {
						m_elements.Add(newElement);
					}
					
					return;
				} else {
					CreateElement(elementStack,element.Name);
					// After closing the top element, the same name is tried again against the new
					// top.
					CreateElement(elementStack,tagToClose);
				}
			}
		}
		/// <summary>
		/// Gets the HtmlElementCollection
		/// </summary>
		public HtmlElementCollection Elements{
			get{
				return m_elements;
			}
		}
	}
}
