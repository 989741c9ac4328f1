/*
 * Builds the output text of a start tag by filtering its attributes through StripOptions and
 * AllowedTags, while TagParameter writes each kept attribute. m_stripOptions must be set before
 * ToString runs on a tag that has parameters, because it is read there.
 */
using System;
namespace jallaTia.Web.HtmlFixer.TagTypes {
	/// <summary>
	/// Represents a start tag
	/// </summary>
	/// <remarks>Example :
	/// &lt;hr /&gt;
	/// &lt;b&gt;...
	/// &lt;a href="xxx"&gt;</remarks>
	public class StartTag : HtmlTag {
		internal bool m_isEmpty;
		

		internal StartTag(string tagName, TagParameter[] parameters) : base(tagName,parameters) {
			m_isAllowed=AllowedTags.isAllowedTag(m_tagName);
			m_isEmpty=AllowedTags.isEmptyTag(m_tagName);
		}
	
		/// <summary>
		/// Generate the tag in Xml Style
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			string returnVal = "<" + m_tagName ;
			if(m_parameters != null) {
				// A link tag with rel="stylesheet" returns an empty string, so the whole tag
				// disappears from the output.
				if (m_stripOptions.RemoveStyleSheets && string.Compare(m_tagName,"link",true)==0)
					foreach(TagParameter tp in m_parameters)
						if (string.Compare(tp.m_paramName,"rel",true)==0 && string.Compare(tp.m_paramValue,"stylesheet",true)==0)
							return "";
				foreach(TagParameter tp in m_parameters)
				{
					if (m_stripOptions.RemoveInlineStyles && string.Compare(tp.m_paramName,"style",true)==0)
						continue;
					// Known attributes, or any attribute when RemoveUnknownAttributes is off, pass
					// this check. Non-event attributes are written here and event attributes are
					// written below.
					if (AllowedTags.isAllowedAttribute(m_tagName,tp.m_paramName) || !m_stripOptions.RemoveUnknownAttributes) {
						
						
						if (!AllowedTags.isAllowedEventAttribute(m_tagName,tp.m_paramName))	{
							// This changes the parameter itself, so later renders also show
							// type="button".
							if (string.Compare(m_tagName,"input",true)==0 && string.Compare(tp.m_paramName,"type",true)==0 && string.Compare(tp.m_paramValue,"submit",true)==0 && m_stripOptions.RemoveSubmitButtons)
								tp.m_paramValue="button";
							if ((m_stripOptions.RemoveNameAndIDAttributes) && (string.Compare(tp.m_paramName,"id",true)==0 || string.Compare(tp.m_paramName,"name",true)==0))
								continue;
							returnVal +=" "+ tp;
						}
					} 
					// Event attributes are written only when RemoveInlineEventAttributes is off.
					if(AllowedTags.isAllowedEventAttribute(m_tagName,tp.m_paramName) && !m_stripOptions.RemoveInlineEventAttributes) {
						returnVal +=" "+ tp;
					}
				}
			}

			// The "self-closing" flag comes from AllowedTags.isEmptyTag, so for example hr renders
			// as "<hr />".
			if(m_isEmpty)
				returnVal += " />";
			else
				returnVal += ">";

			return returnVal;
		}
	}

	/// <summary>
	/// Represents a tag parameter or attribute
	/// </summary>
	/// <remarks>Example:<br/>
	/// href="someurl.aspx"
	/// class="someClass"
	/// </remarks>
	public class TagParameter {
		internal string m_paramName;
		internal string m_paramValue;
		internal TagParameter(string paramName) : this(paramName,"") {
		}
	
		internal TagParameter(string paramName, string paramValue) {
			m_paramName=paramName;
			m_paramValue=paramValue;
		}
		/// <summary>
		/// Generate the tag in Xml Style
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			string returnVal = m_paramName;
			// Adding "" makes a null value behave like an empty one, so the attribute is written
			// with no value. A value like a"b becomes ="a&quot;b".
			if(( "" + m_paramValue) != "")
				returnVal += "=\"" + m_paramValue.Replace("\"", "&quot;") + "\"";
			return returnVal;
		}
	}
}
