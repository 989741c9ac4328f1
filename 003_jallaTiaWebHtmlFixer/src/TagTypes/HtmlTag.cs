using System;

namespace jallaTia.Web.HtmlFixer.TagTypes {
	/// <summary>
	/// Represents a html tag
	/// </summary>
	public class HtmlTag {
		/// <summary>
		/// Name or identifier of the tag
		/// </summary>
		protected string m_tagName;
		internal TagParameter[] m_parameters;
		internal bool m_isAllowed;
		/// <summary>
		/// Not set by these constructors; it must be assigned before StartTag.ToString runs, which
		/// reads it.
		/// </summary>
		internal StripOptions m_stripOptions;

		internal HtmlTag(string tagName) : this(tagName,null) {
		}

		internal HtmlTag(string tagName, TagParameter[] parameters) {
			m_tagName = tagName;
			m_parameters = parameters;
		}
		/// <summary>
		/// Test if a tag is equal to the this tag
		/// </summary>
		/// <param name="obj">The tag</param>
		/// <returns>True if it is equal</returns>
		public override bool Equals(object obj) {
			// Comparing with an HtmlElement matches names case-insensitively. Any other object
			// falls back to reference equality.
			if (!(obj is HtmlElement))
				return base.Equals(obj);
			return String.Compare(((HtmlElement)obj).Name,m_tagName,true) == 0;
		}
		/// <summary>
		/// Get/Set the Tag Name
		/// </summary>
		public string TagName{
			get{
				return m_tagName;
			}set{
				m_tagName=value;
			}
		}
	}
}
