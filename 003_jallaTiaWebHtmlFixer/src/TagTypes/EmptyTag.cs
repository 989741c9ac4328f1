/*
 * A StartTag subtype that adds no state or behavior of its own.
 */
namespace jallaTia.Web.HtmlFixer.TagTypes
{
	public class EmptyTag : StartTag
	{
		/// <summary>
		/// Being internal, only this assembly can create instances.
		/// </summary>
		internal EmptyTag(string tagName, TagParameter[] parameters)
			: base(tagName, parameters)
		{ }

		public override string ToString()
		{
			return base.ToString();
		}
	}
}
