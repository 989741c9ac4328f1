namespace jallaTia.Web.HtmlFixer
{
	using System.Collections;

	/// <summary>
	/// Collection of HTMLAttribute objects.
	/// </summary>
	public class HtmlAttributeCollection : IEnumerable
	{
		/// <summary>
		/// Keeps insertion order and allows duplicates.
		/// </summary>
		private ArrayList m_children;

		/// <summary>
		/// Constructor.
		/// </summary>
		public HtmlAttributeCollection()
		{
			m_children = new ArrayList();
		}

		/// <summary>
		/// Add attribute definition to a collection.
		/// </summary>
		/// <param name="attr">Attribute to add</param>
		public void Add(HtmlAttribute attr)
		{
			m_children.Add(attr);
		}

		/// <summary>
		/// Remove attribute definition from a collection.
		/// </summary>
		/// <param name="attr">Attribute to remove</param>
		public void Remove(HtmlAttribute attr)
		{
			// Removes the first equal item and does nothing if it is absent.
			m_children.Remove(attr);
		}

		/// <summary>
		/// Clear the collection
		/// </summary>
		public void Clear()
		{
			m_children.Clear();
		}

		/// <summary>
		/// Number of elements in the collection
		/// </summary>
		public int Count
		{
			get { return m_children.Count;}
		}

		/// <summary>
		/// Access elements by index.
		/// </summary>
		public HtmlAttribute this[int index]
		{
			// An index outside 0..Count-1 throws ArgumentOutOfRangeException.
			get { return (HtmlAttribute)m_children[index];}
		}

		/// <summary>
		/// Enumeration support.
		/// </summary>
		/// <returns>new IEnumerator</returns>
		public IEnumerator GetEnumerator() 
		{ 
			// Adding or removing while enumerating makes the next MoveNext throw.
			return m_children.GetEnumerator();
		} 
	}
}
