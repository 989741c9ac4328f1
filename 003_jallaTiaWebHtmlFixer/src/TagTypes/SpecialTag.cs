	/*
	 * Holds a script, style, CDATA or doctype piece of markup and writes it back as text, with the
	 * strip options deciding whether each kind is emitted at all.
	 */
	using System;
namespace jallaTia.Web.HtmlFixer.TagTypes
{
	public class SpecialTag : HtmlTag
	{
		internal SpecialTag(string type, string content)
			: this(type, null, content)
		{}
		internal SpecialTag(string type, TagParameter[] parameters)
			: this(type, parameters, "")
		{}
		internal SpecialTag(string type, TagParameter[] parameters, string content)
			: base(type)
		{m_parameters = parameters; m_content = content;}
		
		override public string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// The match is case-sensitive, and only these four names produce output. Any other
			// name, or a kind turned off by the strip options, yields an empty string.
			switch (m_tagName)
			{
				case "script": 
					if (m_stripOptions.RemoveScripts)
						break;
					sb.Append("<script");
					// Example: for a script with content "x=1", this writes each parameter after a
					// space, then ">x=1", before the closing tag is added.
					PrintInnerContent(sb);
					sb.Append("</script>");
					break;
				case "style": 
					if (m_stripOptions.RemoveStyleSheets)
						break;
					sb.Append("<style");
					PrintInnerContent(sb);
					sb.Append("</style>");
					break;
				case "CDATA": 
					if (!m_stripOptions.AllowCDATA)
						break;
					sb.Append("<![CDATA[" + m_content + "]]>");
					break;
				case "doctype":
					if (m_stripOptions.AllowDOCTYPE)
						sb.Append(m_content);
					break;
			}
			return sb.ToString();
		}

		internal string m_content;
		internal string m_innerContent;
		private void PrintInnerContent(System.Text.StringBuilder target)
		{
			if (m_parameters != null)
			{
				// special case for doctypes
				if (m_tagName=="doctype")
				{
					foreach (TagParameter param in m_parameters)
					{
						// A parameter other than html or public, compared without regard to case,
						// is wrapped in quotes in place, changing the stored parameter itself.
						if (String.Compare(param.m_paramName, "html", true) != 0 &&
							String.Compare(param.m_paramName, "public", true) != 0)
							param.m_paramName = "\"" + param.m_paramName + "\"";
						target.Append(" " + param.m_paramName);
					}
				}
				else
				{
					foreach (TagParameter param in m_parameters)
						target.Append(" " + param);
				}
			}
			target.Append(">" + m_content);
		}
	}

}
