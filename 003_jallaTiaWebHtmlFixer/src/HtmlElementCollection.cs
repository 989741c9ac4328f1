/*
 * Wraps an ArrayList to give an ordered, index-addressable list of HtmlElement objects with typed
 * access and enumeration.
 */
namespace jallaTia.Web.HtmlFixer
{
	using System.Collections;
	public class HtmlElementCollection : IEnumerable
	{
		private ArrayList m_children;
		public HtmlElementCollection()
		{
			m_children = new ArrayList();
		}

		public void Add(HtmlElement htmlElement)
		{
			m_children.Add(htmlElement);
		}

		public void Remove(HtmlElement htmlElement)
		{
			// ArrayList.Remove drops only the first equal item and does nothing when the item is
			// absent.
			m_children.Remove(htmlElement);
		}

		public void Clear()
		{
			m_children.Clear();
		}

		public int Count
		{
			get { return m_children.Count;}
		}

		public HtmlElement this[int index]
		{
			get { return (HtmlElement)m_children[index];}
		}

		/// <returns>new IEnumerator</returns>
		public IEnumerator GetEnumerator() 
		{ 
			return m_children.GetEnumerator();
		} 
	}
}
