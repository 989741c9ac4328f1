namespace jallaTia.Web.HtmlFixer.TagTypes {
	/// <summary>
	/// Represents a comment
	/// </summary>
	/// <remarks>Example: &lt;!- -This is a comment- -&gt;</remarks>
	public class CommentTag : HtmlTag {
		internal string m_comment;
		/// <summary>
		/// m_comment holds only the text between the delimiters, which ToString adds back.
		/// </summary>
		internal CommentTag(string comment) : base("COMMENT_TAG") {
			m_comment=comment;
		}
		/// <summary>
		/// Returns the element as it was defined
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			return "<!--"+m_comment+"-->";
		}
	}
}
