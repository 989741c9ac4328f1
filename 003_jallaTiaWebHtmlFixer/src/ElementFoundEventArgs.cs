using System;

namespace jallaTia.Web.HtmlFixer {
	/// <summary>
	/// Element found event arguments used for the <see cref="HtmlStripper.OnElementFound"/> event
	/// </summary>
	public class ElementFoundEventArgs : EventArgs {
		private bool m_strip;
		private string m_elementName;
		/// <summary>
		/// Creates an instance of the ElementFoundEventArgs class
		/// </summary>
		/// <param name="elementName">The name of the element</param>
		/// <param name="strip">Specifies if the element is to be stripped</param>
		public ElementFoundEventArgs(string elementName, bool strip) {
			m_elementName=elementName;
			// The strip flag starts as the element's own decision; handlers may overwrite it, and
			// the raiser copies it back afterwards.
			m_strip=strip;
		}
		/// <summary>
		/// Set or gets specifying whether or not the element is to be stripped
		/// </summary>
		public bool Strip {
			set {
				m_strip=value;
			}
			get{
				return m_strip;
			}
		}
		/// <summary>
		/// The name of the element found (in its original case)
		/// </summary>
		public string ElementName{
			get{
				return m_elementName;
			}
		}
		/// <summary>
		/// The name of the element found (in all lower case letters)
		/// </summary>
		public string ElementNameLowerCase{
			get{
				// Invariant culture keeps the lowered name the same whatever the current culture
				// is.
				return m_elementName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			}
		}
	}
}
