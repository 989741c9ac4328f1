/*
 * Loads a markup schema from XML into three name-keyed collections and then answers which
 * elements, attributes and child elements it allows. Every LoadSchema overload parses its source
 * into an XmlDocument and hands it to the XmlDocument overload. That overload reads element groups
 * first, then attribute sets, then elements, because elements look up groups, sets and earlier
 * elements by name. The Is methods read those collections afterwards and expect the element they
 * are asked about to be loaded.
 */
#region using Directives

using System;
using System.IO;
using System.Xml;

#endregion

namespace jallaTia.Web.HtmlFixer.MarkupSchema
{
    /// <summary>
    /// Summary description for MarkupSchema.
    /// </summary>
    public class MarkupSchema
    {
        public ElementGroupCollection ElementGroups = new ElementGroupCollection();
        public AttributeSetCollection AttributeSets = new AttributeSetCollection();
        public ElementCollection Elements = new ElementCollection();

        public MarkupSchema()
        {
        }

        public void LoadSchema(string filename)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(filename);
            LoadSchema(xmlDocument);
        }

        public void LoadSchema(XmlReader reader)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(reader);
            LoadSchema(xmlDocument);
        }

        public void LoadSchema(TextReader txtReader)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(txtReader);
            LoadSchema(xmlDocument);
        }

        public void LoadSchema(Stream inStream)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(inStream);
            LoadSchema(xmlDocument);
        }

        /// <summary>
        /// Loading twice into the same instance throws ArgumentException at the first repeated
        /// name, because each collection's Add rejects a key that is already present.
        /// </summary>
        public void LoadSchema(XmlDocument xmlDocument)
        {
            foreach (XmlNode xmlNode in xmlDocument.SelectNodes("/MarkupSchema/ElementGroups/ElementGroup"))
            {
                ElementGroups.Add(xmlNode.Attributes["name"].InnerText);
            }

            foreach (XmlNode xmlNode in xmlDocument.SelectNodes("/MarkupSchema/AttributeSets/AttributeSet"))
            {
                var attributeSetName = xmlNode.Attributes["name"].InnerText;
                AttributeSets.Add(attributeSetName);
                foreach (XmlNode xmlAttributeNode in xmlNode.SelectNodes("Attribute"))
                {
                    AttributeSets[attributeSetName].Attributes.Add(new Attribute(xmlAttributeNode));
                }
            }

            foreach (XmlNode xmlNode in xmlDocument.SelectNodes("/MarkupSchema/Elements/Element"))
            {
                var elementName = xmlNode.Attributes["name"].InnerText;
                Elements.Add(elementName);

                for (var i = 0; i < xmlNode.Attributes.Count; i++)
                {
                    var xmlAttr = xmlNode.Attributes[i];
                    switch (xmlAttr.Name)
                    {
                        case "groups":
                        {
                            // Names are split on commas with no trimming. So groups="block,inline"
                            // works, but "block, inline" looks up " inline", gets null and fails.
                            // Each listed group must be declared under ElementGroups.
                            foreach (var groupName in xmlAttr.InnerText.Split(','))
                            {
                                ElementGroups[groupName].Elements.Add(Elements[elementName]);
                            }
                        }
                            break;
                    }
                }

                foreach (XmlNode xmlAttributeSetNode in xmlNode.SelectNodes("AttributeSet"))
                {
                    Elements[elementName].AttributeSets.Add(AttributeSets[xmlAttributeSetNode.Attributes["name"].InnerText]);
                }

                foreach (XmlNode xmlAttributeNode in xmlNode.SelectNodes("Attribute"))
                {
                    // Only the name is kept for an element's own Attribute nodes. Their type, use
                    // and default are not read, unlike the nodes inside an AttributeSet.
                    Elements[elementName].Attributes.Add(new Attribute(xmlAttributeNode.Attributes["name"].InnerText));
                }

                foreach (XmlNode xmlChildElementGroupNode in xmlNode.SelectNodes("ChildElementGroup"))
                {
                    // Stores the shared ElementGroup object, so elements that join the group later
                    // in the file still count for IsAllowedChildElement.
                    Elements[elementName].ChildElementGroups.Add(ElementGroups[xmlChildElementGroupNode.Attributes["name"].InnerText]);
                }

                foreach (XmlNode xmlChildElementNode in xmlNode.SelectNodes("ChildElement"))
                {
                    // The child must be declared earlier in the file, or be the element itself. A
                    // later child is not yet in Elements, so the lookup gives null and Add fails
                    // on its Name.
                    Elements[elementName].ChildElements.Add(Elements[xmlChildElementNode.Attributes["name"].InnerText]);
                }
            }
        }

        public bool IsElement(string element)
        {
            return Elements.Contains(element);
        }

        /// <summary>
        /// Checks the element's attribute sets first and then its own attributes. For example, if
        /// an element uses set "core" and that set lists "id", the answer for "id" is true. An
        /// element that was never loaded makes Elements[element] null, so call IsElement first.
        /// </summary>
        public bool IsAllowedAttribute(string element, string attribute)
        {
            foreach (AttributeSet attributeSet in Elements[element].AttributeSets)
            {
                if (attributeSet.Attributes.Contains(attribute))
                {
                    return true;
                }
            }

            return Elements[element].Attributes.Contains(attribute);
        }

        public bool IsAllowedChildElement(string element, string childElement)
        {
            foreach (ElementGroup elementGroup in Elements[element].ChildElementGroups)
            {
                if (elementGroup.Elements.Contains(childElement)) return true;
            }

            return Elements[element].ChildElements.Contains(childElement);
        }

        /// <summary>
        /// Only the element's direct ChildElementGroups names are checked; the members of those
        /// groups are not searched.
        /// </summary>
        public bool IsAllowedElementGroup(string element, string childElementGroup)
        {
            return Elements[element].ChildElementGroups.Contains(childElementGroup);
        }
    }
}
