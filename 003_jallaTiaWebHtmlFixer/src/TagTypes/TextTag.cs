/*
 * Plain text node whose string form is its value, unchanged.
 */
namespace jallaTia.Web.HtmlFixer.TagTypes
{
	/// <summary>
	/// Plain text content.
	/// </summary>
	public class TextTag : HtmlTag
	{
		public TextTag(string value)
			:base("TEXT_TAG")
		{m_value = value;}

		override public string ToString()
		{
			return m_value;
		}

		public string Value
		{
			// Concatenating with "" turns a null value into an empty string.
			get {return m_value+"";}
			set {m_value = value;}
		}
		string m_value;
	}
}
