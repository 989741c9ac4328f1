using System;
using jallaTia.Web.HtmlFixer.TagTypes;
using System.IO;

namespace jallaTia.Web.HtmlFixer
{
	/// <summary>
	/// Node for representing an element (e.g.  for a,b,body)
	/// Can have sub-elements (aka children/childnodes) and attributes
	/// Can only have sub-elements if not empty e.g. [b]one sub[/b] 
	/// (Empty and b are default elements)
	/// </summary>
	public class HtmlElement
	{
		private string m_name;
		private HtmlElementCollection m_children;
		private HtmlAttributeCollection m_attributes;
		private bool m_isAllowed;
		private StripOptions m_stripOptions;
		private bool m_strip;
		internal bool m_isEmpty;
		
		internal HtmlTag m_tag;
		
		public HtmlElement(HtmlTag tag)
			:this(tag, new StripOptions())
		{
		}
		
		public HtmlElement(HtmlTag tag, StripOptions options)
		{
			m_children	= new HtmlElementCollection();
			m_attributes	= new HtmlAttributeCollection();
			m_name		= tag.TagName;
			m_isEmpty		= AllowedTags.isEmptyTag(m_name);
			m_tag		= tag;
			// The tag is given the same StripOptions instance as the element, so the tag and its
			// element render under identical options.
			m_tag.m_stripOptions = options;
			m_stripOptions	= options;
			
			// Check to see if tag is not one of the allowed ones
			m_strip		= !AllowedTags.isAllowedTag(m_name) && options.RemoveUnknownTags;
			
			if(m_tag.m_parameters != null)
			{
				foreach(TagParameter param in m_tag.m_parameters)
				{
					m_attributes.Add(new HtmlAttribute(param.m_paramName, param.m_paramValue));
				}
			}
		}
		public override bool Equals(System.Object obj)
		{
			if (!(obj is HtmlTag))
				return base.Equals(obj);
			// Only a HtmlTag compares by name, ignoring case; any other object falls back to the
			// base comparison.
			return(String.Compare(((HtmlTag)obj).TagName, m_name, true) == 0);
		}	
		/// <summary>
		/// Writes the contents of the element to a System.IO.TextWriter class
		/// </summary>
		/// <param name="writer">A System.IO.TextWriter class</param>
		public void RenderElement(TextWriter writer)
		{
			if( (m_tag) is StartTag )				/* start tag */
			{
				PrintElement(writer);
			}
			else if( (m_tag) is SpecialTag )		/* possibly a script/style? */
			{
				if (m_tag.TagName == "script")
				{
					if (!m_stripOptions.RemoveScripts)
						writer.Write(m_tag);
				}
				else if (m_tag.TagName == "style")
				{
					if (!m_stripOptions.RemoveStyleSheets)
						writer.Write(m_tag);
				}
				else if (m_tag.TagName == "doctype")
				{
					// Special tags whose name matches none of these cases are written nowhere.
					// Names are matched case-sensitively.
					if (m_stripOptions.AllowDOCTYPE)
						writer.Write(m_tag);
				}
				else if (m_tag.TagName == "CDATA")
				{
					if (m_stripOptions.AllowCDATA)
						writer.Write(m_tag);
				}
			}
			else if( (m_tag) is TextTag )		/* we have a text tag, escape it and print it out */
			{
				writer.Write(HtmlEncode(m_tag.ToString()));
			}
			else	/* CommentTag or EndTag */
			{
				writer.Write(m_tag);
			}
		}
		
		
		/// <summary>
		/// Writes the element to the writer
		/// </summary>
		/// <param name="writer"></param>
		private void PrintElement(TextWriter writer)
		{	
			//Write Start Element

			if(m_strip)
			{
				if(m_stripOptions.EncodeStrippedTags)
				{
					writer.Write(HtmlEncode(m_tag.ToString()));
				}
			}
			else
			{
				writer.Write(m_tag);
			}
			//render Children
			foreach(HtmlElement e in m_children)
			{
				// Children are rendered even when this element is stripped, so stripping removes
				// only the element's own tags, not its content.
				e.RenderElement(writer);
			}
			//Write End Element
			if(m_strip)
			{
				// Empty elements never get a closing tag, whether stripped or not.
				if(m_stripOptions.EncodeStrippedTags && !m_isEmpty)
				{
					writer.Write(HtmlEncode("</" + m_name + ">"));
				}
			}
			else
			{
				if (!m_isEmpty)
				{
					writer.Write("</" + m_name + ">");
				}
			}
		}
		private string HtmlEncode(string source)
		{
			// Only <, > and " are replaced; "<b>" becomes "&lt;b&gt;".
			return source.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}
		
		public string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				// m_isEmpty and m_strip are not recomputed here, and the closing tag uses this
				// name while the opening tag still comes from m_tag.
				m_name = value;
			}
		}
		
		private string ExtractInnerText(bool includeComments)
		{
			string innerText = "";
			if( (m_tag) is TextTag )
			{
				// Text and comment nodes return their own value without visiting children; other
				// nodes concatenate their children's text depth-first.
				return ((TextTag)m_tag).Value;
			}
			else if(includeComments && (m_tag) is CommentTag)
			{
				return ((CommentTag)m_tag).m_comment;
			}
			foreach(HtmlElement element in m_children)
			{
				innerText += element.ExtractInnerText(includeComments);
			}
			return innerText;
		}
		
		public string InnerTextWithoutComments
		{
			get
			{
				return ExtractInnerText(false);
			}
		}
		public string InnerTextWithComments
		{
			get
			{
				return ExtractInnerText(true);
			}
		}
		
		public bool IsEmpty
		{
			get
			{
				return m_isEmpty;
			}
		}
		
		public bool IsAllowed
		{
			get
			{
				return m_isAllowed;
			}
			set
			{
				m_isAllowed = value;
			}
		}
		
		public bool Strip
		{
			get
			{
				return m_strip;
			}
			set
			{
				m_strip = value;
			}
		}
		
		//children
		public HtmlElementCollection Children
		{
			get
			{
				return m_children;
			}
		}
		
		//attributes
		public HtmlAttributeCollection Attributes
		{
			get
			{
				return m_attributes;
			}
		}
		
	}
}
