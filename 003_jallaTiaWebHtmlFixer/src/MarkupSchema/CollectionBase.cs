/*
 * Provides four collections of schema objects, for element groups, elements, attribute sets and
 * attributes, and all four follow one pattern over DictionaryBase's inner Hashtable. Each object
 * is stored under its Name, and the string indexer casts the stored value back to the class type.
 * Each class offers two ways to walk its values. GetEnumerator hands out a fresh enumerator over
 * the values. The class's own IEnumerator members instead keep a single cursor in a field, and
 * every caller shares it.
 */
#region using Directives

using System;
using System.Collections;

#endregion

namespace jallaTia.Web.HtmlFixer.MarkupSchema
{
    /// <summary>
    /// Summary description for ElementGroupCollection.
    /// </summary>
    public class ElementGroupCollection : DictionaryBase, IEnumerator, IEnumerable
    {
        /// <summary>
        /// The getter returns null for a name that is not stored, because the Hashtable indexer
        /// does. The setter adds the name or replaces its value, unlike Add. Keys compare
        /// case-sensitively, so "Body" and "body" are separate entries.
        /// </summary>
        public ElementGroup this[string groupName]
        {
            get
            {
                return (ElementGroup) InnerHashtable[groupName];
            }
            set
            {
                InnerHashtable[groupName] = value;
            }
        }

        /// <summary>
        /// Creates a new, empty ElementGroup. Hashtable.Add throws ArgumentException if the name is
        /// already a key.
        /// </summary>
        public void Add(string groupName)
        {
            InnerHashtable.Add(groupName, new ElementGroup(groupName));
        }

        /// <summary>
        /// The key is read from group.Name at the time of the call, so renaming the group later
        /// leaves it stored under the old key.
        /// </summary>
        public void Add(ElementGroup group)
        {
            InnerHashtable.Add(group.Name, group);
        }

        public bool Contains(object key)
        {
            return InnerHashtable.ContainsKey(key);
        }

        #region  IEnumerable Member
        /// <summary>
        /// This is the shared cursor for MoveNext, Current and Reset, kept apart from the
        /// enumerators that GetEnumerator returns. Any add or replace in the table invalidates it,
        /// and MoveNext then throws InvalidOperationException until Reset is called.
        /// </summary>
        private IEnumerator m_enumerator;

        /// <summary>
        /// Hides DictionaryBase.GetEnumerator, so a foreach over this type yields ElementGroup
        /// values rather than DictionaryEntry pairs. The loops in MarkupSchema rely on this.
        /// </summary>
        public new IEnumerator GetEnumerator()
        {
            return InnerHashtable.Values.GetEnumerator();
        }

        public void Reset()
        {
            m_enumerator = InnerHashtable.GetEnumerator();
        }

        public object Current => ((DictionaryEntry) m_enumerator.Current).Value;

        /// <summary>
        /// The ??= creates the cursor on first use, so a walk can start without calling Reset. Once
        /// MoveNext returns false, Reset is needed to walk again.
        /// </summary>
        public bool MoveNext()
        {
            return (m_enumerator ??= InnerHashtable.GetEnumerator()).MoveNext();
        }
        #endregion
    }


    /// <summary>
    /// Summary description for ElementCollection.
    /// </summary>
    public class ElementCollection : DictionaryBase, IEnumerator, IEnumerable
    {
        /// <summary>
        /// The same rules apply as in ElementGroupCollection: a missing name gives null, the setter
        /// adds or replaces, and Add throws on a name already present.
        /// </summary>
        public Element this[string elementName]
        {
            get
            {
                return (Element) InnerHashtable[elementName];
            }
            set
            {
                InnerHashtable[elementName] = value;
            }
        }

        public void Add(string elementName)
        {
            InnerHashtable.Add(elementName, new Element(elementName));
        }

        public void Add(Element element)
        {
            InnerHashtable.Add(element.Name, element);
        }

        public bool Contains(object key)
        {
            return InnerHashtable.ContainsKey(key);
        }

        #region  IEnumerable Member
        private IEnumerator m_enumerator;

        public new IEnumerator GetEnumerator()
        {
            return InnerHashtable.Values.GetEnumerator();
        }

        public void Reset()
        {
            m_enumerator = InnerHashtable.GetEnumerator();
        }

        public object Current => ((DictionaryEntry) m_enumerator.Current).Value;

        public bool MoveNext()
        {
            return (m_enumerator ??= InnerHashtable.GetEnumerator()).MoveNext();
        }
        #endregion
    }

    /// <summary>
    /// Summary description for AttributeSetCollection.
    /// </summary>
    public class AttributeSetCollection : DictionaryBase, IEnumerator, IEnumerable
    {
        public AttributeSet this[string setName]
        {
            get
            {
                return (AttributeSet) InnerHashtable[setName];
            }
            set
            {
                InnerHashtable[setName] = value;
            }
        }

        public void Add(string setName)
        {
            InnerHashtable.Add(setName, new AttributeSet(setName));
        }

        public void Add(AttributeSet setObject)
        {
            InnerHashtable.Add(setObject.Name, setObject);
        }

        public bool Contains(object key)
        {
            return InnerHashtable.ContainsKey(key);
        }

        #region  IEnumerable Member
        private IEnumerator m_enumerator;

        public new IEnumerator GetEnumerator()
        {
            return InnerHashtable.Values.GetEnumerator();
        }

        public void Reset()
        {
            m_enumerator = InnerHashtable.GetEnumerator();
        }

        public object Current => ((DictionaryEntry) m_enumerator.Current).Value;

        public bool MoveNext()
        {
            return (m_enumerator ??= InnerHashtable.GetEnumerator()).MoveNext();
        }
        #endregion
    }

    /// <summary>
    /// Summary description for AttributeCollection.
    /// </summary>
    public class AttributeCollection : DictionaryBase, IEnumerator, IEnumerable
    {
        public Attribute this[string attributeName]
        {
            get
            {
                return (Attribute) InnerHashtable[attributeName];
            }
            set
            {
                InnerHashtable[attributeName] = value;
            }
        }

        /// <summary>
        /// The new Attribute comes from the name-only constructor, so its Type is empty and its Use
        /// is Optional.
        /// </summary>
        public void Add(string attributeName)
        {
            InnerHashtable.Add(attributeName, new Attribute(attributeName));
        }

        public void Add(Attribute attribute)
        {
            InnerHashtable.Add(attribute.Name, attribute);
        }

        public bool Contains(object key)
        {
            return InnerHashtable.ContainsKey(key);
        }


        #region  IEnumerable Member
        private IEnumerator m_enumerator;

        public new IEnumerator GetEnumerator()
        {
            return InnerHashtable.Values.GetEnumerator();
        }

        public void Reset()
        {
            m_enumerator = InnerHashtable.GetEnumerator();
        }

        public object Current => ((DictionaryEntry) m_enumerator.Current).Value;

        public bool MoveNext()
        {
            return (m_enumerator ??= InnerHashtable.GetEnumerator()).MoveNext();
        }
        #endregion
    }
}
