/*
 * Models a markup schema in memory as plain objects with public fields: named element groups,
 * elements, named attribute sets and attributes, linked through the name-keyed collections.
 * Element constructors chain from the name-only form. Each longer overload calls the next shorter
 * one and then replaces one collection with the argument, so the given collections are stored as
 * passed and shared with the caller. Attribute can also be built from an XML node, which supplies
 * its type, use, fixedToDefault and default.
 */
#region using Directives

using System;
using System.Xml;

#endregion

namespace jallaTia.Web.HtmlFixer.MarkupSchema
{
    /// <summary>
    /// Summary description for ElementGroup.
    /// </summary>
    public class ElementGroup
    {
        public String Name = "";
        /// <summary>
        /// MarkupSchema fills this as each element names the group, and the Element objects here
        /// are the same instances held in MarkupSchema.Elements.
        /// </summary>
        public ElementCollection Elements = new ElementCollection();

        public ElementGroup(string groupName)
        {
            Name = groupName;
        }
    }


    /// <summary>
    /// Summary description for Element.
    /// </summary>
    public class Element
    {
        public string Name = "";
        public string Type = "";
        /// <summary>
        /// MaxOccurs and MinOccurs start at 1. No constructor here sets them, and neither does
        /// MarkupSchema.LoadSchema.
        /// </summary>
        public uint MaxOccurs = 1;
        public uint MinOccurs = 1;
        public AttributeCollection Attributes = new AttributeCollection();
        public ElementCollection ChildElements = new ElementCollection();
        public AttributeSetCollection AttributeSets = new AttributeSetCollection();
        public ElementGroupCollection ChildElementGroups = new ElementGroupCollection();

        public Element(string name)
        {
            Name = name;
        }

        public Element(string name, AttributeCollection attributes) : this(name)
        {
            Attributes = attributes;
        }

        public Element(string name, AttributeCollection attributes, ElementCollection childElements) : this(name, attributes)
        {
            ChildElements = childElements;
        }

        public Element(string name, AttributeCollection attributes, ElementCollection childElements, AttributeSetCollection attributeSets) : this(name, attributes, childElements)
        {
            AttributeSets = attributeSets;
        }

        public Element(string name, AttributeCollection attributes, ElementCollection childElements, AttributeSetCollection attributeSets, ElementGroupCollection childElementGroups) : this(name, attributes, childElements, attributeSets)
        {
            ChildElementGroups = childElementGroups;
        }
    }

    /// <summary>
    /// Summary description for AttributeSet.
    /// </summary>
    public class AttributeSet
    {
        public string Name = "";
        public AttributeCollection Attributes = new AttributeCollection();

        public AttributeSet(string setName)
        {
            Name = setName;
        }
    }

    /// <summary>
    /// Summary description for Attribute.
    /// </summary>
    public class Attribute
    {
        #region  Fields
        public string Name = "";
        public string Type = "";
        public bool FixedToDefault = false;
        /// <summary>
        /// Default has no initializer, so it stays null unless a constructor or the XML default
        /// attribute sets it.
        /// </summary>
        public string Default;
        public int MaxOccurs = 1;
        public int MinOccurs = 1;
        /// <summary>
        /// Use starts as Optional, the enum member with value 0, when nothing sets it.
        /// </summary>
        public AttributeUse Use;
        public string PossibleValues = "";
        #endregion

        #region Initialization
        public Attribute(string name)
        {
            Name = name;
        }

        public Attribute(string name, string type) : this(name)
        {
            Type = type;
        }

        public Attribute(string name, string type, AttributeUse use) : this(name, type)
        {
            Use = use;
        }

        public Attribute(string name, string type, AttributeUse use, bool fixedToDefault) : this(name, type, use)
        {
            FixedToDefault = fixedToDefault;
        }

        public Attribute(string name, string type, AttributeUse use, bool fixedToDefault, string defaultValue) : this(name, type, use, fixedToDefault)
        {
            Default = defaultValue;
        }

        /// <summary>
        /// Reads the node's own name attribute and passes the node to the two-argument constructor.
        /// If the node has no name attribute, the indexer gives null and InnerText fails.
        /// </summary>
        public Attribute(XmlNode xmlNode) : this(xmlNode.Attributes["name"].InnerText, xmlNode)
        {
        }

        /// <summary>
        /// This constructor does not chain, so the field initializers still set Type to "" and both
        /// occurs counts to 1 before the loop runs. Attribute names that the switch does not list,
        /// name among them, are ignored.
        /// </summary>
        public Attribute(string name, XmlNode xmlNode)
        {
            Name = name;

            for (var i = 0; i < xmlNode.Attributes.Count; i++)
            {
                var xmlAttr = xmlNode.Attributes[i];

                switch (xmlAttr.Name)
                {
                    case "type":
                    {
                        Type = xmlAttr.InnerText;
                    }
                        break;
                    case "use":
                    {
                        // Any value other than the three listed leaves Use unchanged, which means
                        // Optional here. The match is case-sensitive, so "Required" does not
                        // count.
                        switch (xmlAttr.InnerText)
                        {
                            case "optional": {
                                Use = AttributeUse.Optional;
                            }
                                break;
                            case "prohibited": {
                                Use = AttributeUse.Prohibited;
                            }
                                break;
                            case "required": {
                                Use = AttributeUse.Required;
                            }
                                break;
                        }
                    }
                        break;
                    case "fixedToDefault": {
                        // Only the exact text "true" sets the flag; "True" or "1" leave it false.
                        FixedToDefault = xmlAttr.InnerText == "true";
                    }
                        break;
                    case "default": {
                        Default = xmlAttr.InnerText;
                    }
                        break;
                }
            }
        }
        #endregion
    }

    public enum AttributeUse
    {
        Optional,
        Prohibited,
        Required
    }
} // namespace jallaTia.Web.HtmlFixer.MarkupSchema
