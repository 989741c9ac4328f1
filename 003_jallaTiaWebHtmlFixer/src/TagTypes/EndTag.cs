namespace jallaTia.Web.HtmlFixer.TagTypes {
	/// <summary>
	/// An end tag
	/// </summary>
	/// <remarks>Example : &lt;/b&gt;, &lt;/a&gt;...</remarks>
	public class EndTag : HtmlTag {
		internal EndTag(string tagName) : base(tagName) {
			// Uses the same allowed list as StartTag, so a tag's start and end agree.
			m_isAllowed=AllowedTags.isAllowedTag(m_tagName);
		}

		/// <summary>
		/// Generate the tag in Xml Style
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			return "</"+m_tagName+">";
		}
	}
}
