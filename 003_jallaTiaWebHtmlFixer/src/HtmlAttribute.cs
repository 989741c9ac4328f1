using System;

namespace jallaTia.Web.HtmlFixer
{
    /// <summary>
    /// Represents an attribute ex. href="/default.htm"
    /// </summary>
    public class HtmlAttribute
    {
        /// <summary>
        /// Name and value are stored exactly as passed; nothing here checks, trims or lower-cases
        /// them.
        /// </summary>
        private string m_attrName;
        private string m_attrValue;

        /// <summary>
        /// Initializes the class HtmlAttribute
        /// </summary>
        /// <param name="attrName">The name of the attribute.</param>
        /// <param name="attrValue">The value of the attribute.</param>
        public HtmlAttribute(string attrName, string attrValue)
        {
            m_attrName = attrName;
            m_attrValue = attrValue;
        }


        /// <summary>
        /// Gets the AttributeName.
        /// An attribute consist of an AttributeName and an AttributeValue,
        /// ex:
        /// "AttributeName=AttributeValue"
        /// </summary>
        public string AttributeName
        {
            get
            {
                return m_attrName;
            }
        }

        /// <summary>
        /// Gets the AttributeValue.
        /// An attribute consist of an AttributeName and an AttributeValue,
        /// ex:
        /// "AttributeName=AttributeValue"
        /// </summary>
        public string AttributeValue
        {
            get
            {
                return m_attrValue;
            }
        }

        #region  System.Object Overrides
        /// <summary>
        /// Returns a String representing the object. If AttributeValue != ""
        /// the result will be "AttributeName=AttributeValue", else only
        /// "AttributeName".
        /// </summary>
        /// <returns>
        /// Type: System.String
        /// The resulting String.
        /// </returns>
        public override string ToString()
        {
            string expr = m_attrName;
            // Only the empty string drops the value. A null value is not equal to "", so it still
            // gets the quoted form, and concatenation turns the null into nothing: name="".
            if (m_attrValue != "")
            {
                // For example, name href and value /default.htm give href="/default.htm". Quotes
                // inside the value are not escaped.
                expr = expr + "=\"" + m_attrValue + "\"";
            }
            return expr;
        }
        #endregion
    }
} // namespace jallaTia.Web.HtmlFixer
