/*
 * Holds static lookup tables that decide which HTML tags, attributes, event attributes and
 * parent-child pairs the fixer keeps. Initialize builds them once. The tag and attribute lists
 * come from the AddTag calls, while the allowed-children table is read from an XHTML transitional
 * schema embedded in the assembly. Every query method calls Initialize first, lowercases its
 * arguments with the invariant culture and then does a lookup, so every table key must be stored
 * in lower case. Outside the initialization helpers the tables are only read.
 */
namespace jallaTia.Web.HtmlFixer
{
	using System;
	using System.Collections;
	using System.Reflection;
	using System.IO;
	using System.Xml;
	public class AllowedTags
	{
		#region private data members
		/// <summary>
		/// Maps a tag name to its ElementInfo. Once this is non-null, Initialize treats the tables
		/// as already built.
		/// </summary>
		private static Hashtable sm_allowedTags;
		/// <summary>
		/// Attribute names accepted on any tag name, even one not in sm_allowedTags; only the keys
		/// are consulted.
		/// </summary>
		private static Hashtable sm_commonAttributes;
		/// <summary>
		/// Maps a parent tag name to an ArrayList of the child tag names it allows, filled from the
		/// embedded schema.
		/// </summary>
		private static Hashtable sm_allowedChildrenTable;
		/// <summary>
		/// The parsed schema, kept so that ExtractChildElements can find xs:group definitions by
		/// name while it walks.
		/// </summary>
		private static XmlDocument sm_transXhtml;
		/// <summary>
		/// Tag names reported by isTeamPlainRestrictedTag; only the keys are consulted.
		/// </summary>
		private static Hashtable sm_TPRestrictedTags;
		#endregion

		#region private methods
		// The type initializer runs once, and other threads wait for it, so no caller sees the
		// tables half filled.
		static AllowedTags()
		{
			Initialize();
		}

		/// <summary>
		/// Both lists start empty and are never replaced, so they are never null.
		/// </summary>
		private class ElementInfo
		{
			// <member name="m_allowedAttributes">Attributes allowed for this tag</member>
			internal ArrayList m_allowedAttributes = new ArrayList();
			// <member name="m_eventAttributes">Event attributes allowed for this tag</member>
			internal ArrayList m_eventAttributes = new ArrayList();
		}
		
		/// <summary>
		/// Initializes the list of tags/attributes.
		/// </summary>
		/// <seealso cref="http://htmlhelp.com/reference/html40/block.html"/>
		private static void Initialize()
		{
			// After the first run this check turns the calls from every query method into cheap
			// no-ops.
			if (sm_allowedTags == null)
			{
				// The tables must exist before the helpers below run, because
				// InitializeAllowedChildren writes into sm_allowedChildrenTable.
				sm_allowedTags = new Hashtable();
				sm_commonAttributes = new Hashtable();
				sm_allowedChildrenTable = new Hashtable();
				InitializeAllowedChildren();
				InitializeEmptyTags();
				InitializeTeamPlainRestrictedTags();
				
				AddTag("?xml", new string[] { "version" } );

				// Example: "a" gets its eleven listed attributes, the ten common mouse and key
				// events because the third argument is true, and onfocus and onblur as extra
				// events.
				AddTag("a", new string[] {"charset", "coords", "href", "hreflang", "name", "rel", "rev", "shape", "tabindex", "target", "type"}, true, new string[] {"onfocus", "onblur"});
				AddTag("area", new string[] {"alt", "coords", "href", "nohref", "shape", "target"}, true, new string[] {"onfocus", "onblur"});
				AddTag("base", new string[] {"href", "target" });
				AddTag("basefont", new string[] {"color", "face", "size"});

				AddTag("blockquote", new string[] {"cite"}, true);
				AddTag("body", new string[] {"alink", "background", "bgcolor", "link", "text", "vlink"}, true, new string[] {"onload", "onunload" });

				AddTag("br", new string[] {"clear"} );
				AddTag("button", new string[] {"disabled", "name", "type", "value"}, true, new string[] {"onfocus", "onblur"} );

				AddTag("caption", new string[] {"align"}, true);
				AddTag("col", new string[] {"align", "char", "charoff", "span", "valign", "width"}, true);
				AddTag("colgroup", new string[] {"align", "char", "charoff", "span", "valign", "width"}, true);

				AddTag("dd", null, true);
				AddTag("del", new string[] {"cite", "datetime"}, true); 
				AddTag("dt", null, true);

				AddTag("dir", new string[] {"compact"}, true, new string[] {"onfocus", "onblur"});
				AddTag("div", new string[] {"align"}, true);
				AddTag("dl", new string[] {"compact"}, true);

				AddTag("fieldset", null, true, new string[] {"accesskey"});
				AddTag("font", new string[] {"color", "face", "size"});
				AddTag("form", new string[] {"action", "accept", "accept-charset", "enctype", "method", "name", "target" }, true, new string[] {"onsubmit", "onreset"});
				AddTag("frame", new string[] {"frameborder", "longdesc", "marginheight", "marginwidth", "name", "noresize", "scrolling", "src"});
				AddTag("frameset", new string[] {"cols", "rows"});
				AddTag("h1", new string[] {"align"}, true);
				AddTag("h2", new string[] {"align"}, true);
				AddTag("h3", new string[] {"align"}, true);
				AddTag("h4", new string[] {"align"}, true);
				AddTag("h5", new string[] {"align"}, true);
				AddTag("h6", new string[] {"align"}, true);
				AddTag("head", new string[] {"profile"});

				AddTag("iframe", new string[] {"align", "frameborder", "height", 
												  "longdesc", "marginheight", "marginwidth", 
												  "name", "scrolling", "src", "width"});
				AddTag("hr", new string[] {"align", "noshade", "size", "width" }, true);
				AddTag("html", new string[] {"xmlns"} );
				
				AddTag("applet", new string[] {"align", "alt", "archive", "code", "codebase", "hspace", "name", "object", "vspace"}, true, new string[] {"accesskey", "tabindex"});
				
				AddTag("img", new string[] {"align", "alt", "border", "height", "hspace", "ismap", "longdesc", 
											"name", "src", "usemap", "vspace", "width",
											"alt2", "src2" },
											true );
				AddTag("input", new string[] {"accept", 
												 "align", 
												 "alt", 
												 "checked", 
												 "disabled", 
												 "maxlength", 
												 "name", 
												 "readonly", 
												 "size", 
												 "src", 
												 "type",
												 "value"}, true, new string[] { "accesskey", "tabindex", "onfocus", "onblur", "onselect", "onchange" });
				
				AddTag("ins", new string[] {"cite", "datetime"}, true);

				AddTag("label", new string[] {"for"}, true, new string[] {"accesskey", "onfocus", "onblur", "onclick"});
				AddTag("legend", new string[] {"align"}, true, new string[] {"accesskey"});
				AddTag("li", new string[] {"type", "value"}, true);
				AddTag("link", new string[] {"charset", "href", "hreflang", "media", "rel", "rev", "target", "type"}, true );

				AddTag("map", new string[] {"name", "id"}, true, new string[] {"onfocus", "onblur", "tabindex", "accesskey"});
				AddTag("menu", new string[] {"compact"}, true, new string[] {"onfocus", "onblur"});
				AddTag("meta", new string[] {"content", "http-equiv", "name", "scheme"});
				AddTag("noframes");
				AddTag("noscript");
				AddTag("object", new string[] {"align", "archive", "border", "classid", "codebase", "codetype", "data", "declare", "height", "hspace", 
												 "name", "standby", "type", "usemap", "vspace", "width"}, true, new string[] {"accesskey", "tabindex"});
				AddTag("ol", new string[] {"compact", "start", "type"}, true);
				AddTag("optgroup", new string[] {"label", "disabled"}, true, new string[] {"tabindex"});
				AddTag("option", new string[] {"disabled", "label", "selected", "value"}, true);
				AddTag("param", new string[] {"name", "type", "value", "valuetype"} );
				AddTag("p", new string[] {"align"}, true);
				AddTag("pre", new string[] {"width"}, true);
				AddTag("q", new string[] {"cite"}, true);				
				AddTag("script", new string[] {"type", "charset", "defer", "language", "src"});
				// Because select is passed false, it gets only its three listed events and none of
				// the common mouse and key events.
				AddTag("select", new string[] {"disabled", "multiple", "name", "size"}, false, new string[] {"onfocus", "onblur", "onchange"});
				AddTag("style", new string[] {"type", "media"});

				AddTag("table", new string[] {"align", "border", "bgcolor", "cellpadding", "cellspacing", "frame", "rules", "summary", "width", "caption" }, true);
				AddTag("tbody", new string[] {"align", "char", "charoff", "valign"}, true);
				AddTag("td", new string[] {"abbr", "align", "axis", "bgcolor", "char", "charoff", "colspan", "headers", 
											  "height", "nowrap", "rowspan", "scope", "valign", "width"}, true );
				AddTag("textarea", new string[] {"cols", "rows", "disabled", "name", "readonly"}, true, new string[] {"onfocus", "onblur", "onselect", "onchange"});
				AddTag("tfoot", new string[] {"align", "char", "charoff", "valign"}, true);
				AddTag("th", new string[] {"abbr", "align", "axis", "bgcolor", "char", "charoff", "colspan", "headers", 
											  "height", "nowrap", "rowspan", "scope", "valign", "width"}, true );
				AddTag("thead", new string[] {"align", "char", "charoff", "valign"}, true);
				AddTag("title");
				AddTag("tr", new string[] {"align", "bgcolor", "char", "charoff", "valign" }, true);
				AddTag("ul", new string[] {"compact", "type"}, true);
				// These tags get no attributes of their own, only the common event list, so they
				// accept just the common attributes and those events.
				AddTags(new string[] {"abbr", "acronym", "address", "b", "bdo", "big", 
										 "center", "cite", "code", 
										 "dfn", "em", "i", "kbd", "s", "samp", 
										 "small", "span", "strike", 
										 "strong", "sub", "sup", 
										 "tt", "u", "var"});
				
				// These are checked before any per-tag list, so they pass on every tag name.
				AddCommonAttributes(new string[] {"dir", "lang", "title", "style", "id", "class", "contenteditable", "xml:lang"});
			}
		}

		private static void InitializeAllowedChildren()
		{
			// If the resource name does not match, the stream is null and the StreamReader
			// constructor throws, which fails the whole type initializer.
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("jallaTia.Web.HtmlFixer.Rules.xhtml1-transitional.xml");
			sm_transXhtml = new XmlDocument();
			// A null resolver keeps the loader from fetching any external DTD or entity the schema
			// refers to.
			sm_transXhtml.XmlResolver = null;
			sm_transXhtml.LoadXml(new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd());
			stream.Close();
			
			// Each xs:element becomes a key named by the value of its first attribute, whatever
			// that attribute is called, and its nested content is walked to collect the children
			// it allows.
			foreach (XmlNode node in sm_transXhtml.GetElementsByTagName("xs:element"))
			{
				if (node.Attributes[0].Name=="name")
				{
					if (node.Attributes[0].Value=="span")
					{// ATTENTION: there is an error in XHTML DTD, One of the <xs:element> tags that defines "span" tag does not have "name" attribute...
						ExtractChildElements(node.Attributes[0].Value, node.ChildNodes);
					}
				}
				ExtractChildElements(node.Attributes[0].Value, node.ChildNodes);
			}
		}

		/// <summary>
		/// Walks a schema subtree recursively and appends every referenced element name to the list
		/// for parentName, creating that list on first use. Lists are merged, so an element defined
		/// twice collects children from both definitions. A child can appear more than once, which
		/// does not change Contains.
		/// </summary>
		private static void ExtractChildElements(string parentName, XmlNodeList children)
		{
			ArrayList elementList;
			if (sm_allowedChildrenTable.ContainsKey(parentName))
			{
				elementList = sm_allowedChildrenTable[parentName] as ArrayList;
			}
			else
			{
				elementList = new ArrayList();
				sm_allowedChildrenTable.Add(parentName, elementList);
			}

			foreach (XmlNode node in children)
			{
				if (node.Name=="xs:element")
				{
					// A child xs:element names the allowed child in its ref attribute.
					elementList.Add(node.Attributes["ref"].Value);
					continue;
				}
				if (node.Name=="xs:group")
				{
					// A group reference is resolved by scanning all xs:group nodes for one whose
					// name matches. That group's content is then walked under the same parent, and
					// only the first match is used.
					XmlNodeList groups = sm_transXhtml.GetElementsByTagName("xs:group");
					foreach (XmlNode group in groups)
					{
						if (group.Attributes[0].Name=="name" && 
							group.Attributes["name"].Value==node.Attributes["ref"].Value)
						{
							ExtractChildElements(parentName, group.ChildNodes);
							break;
						}
					}
					continue;
				}
				// Other nodes, such as sequences, choices or complex types, are only containers,
				// so the walk goes down into them. Leaf nodes have no children, which ends the
				// recursion.
				ExtractChildElements(parentName, node.ChildNodes);
			}
		}
		
		private static void InitializeTeamPlainRestrictedTags()
		{
			//<applet><body><form><head><html><link><meta><title>
			sm_TPRestrictedTags = new Hashtable();
			sm_TPRestrictedTags.Add("applet", true);
			sm_TPRestrictedTags.Add("body", true);
			sm_TPRestrictedTags.Add("form", true);
			sm_TPRestrictedTags.Add("head", true);
			sm_TPRestrictedTags.Add("html", true);
			sm_TPRestrictedTags.Add("link", true);
			sm_TPRestrictedTags.Add("meta", true);
			sm_TPRestrictedTags.Add("title", true);
		}

		private static void InitializeEmptyTags()
		{
			// Lookups lowercase their argument, so "IMG" and "img" both match these keys.
			sm_emptyTags = new Hashtable();
			sm_emptyTags.Add("img", true);
			sm_emptyTags.Add("hr", true);
			sm_emptyTags.Add("br", true);
			sm_emptyTags.Add("meta", true);
			sm_emptyTags.Add("base", true);
			sm_emptyTags.Add("link", true);
			sm_emptyTags.Add("doctype", true);
			sm_emptyTags.Add("area", true);
			sm_emptyTags.Add("param", true);
			sm_emptyTags.Add("input", true);
			sm_emptyTags.Add("?xml", true);
		}

		private static void AddTag(string tagName)
		{
			AddTag(tagName, null, false);
		}
		private static void AddTag(string tagName, string[] attributes)
		{
			AddTag(tagName, attributes, false);
		}
		/// <summary>
		/// When a caller passes only three arguments, the params array is empty, not null, so the
		/// null check matters only for an explicit null.
		/// </summary>
		private static void AddTag(string tagName, string[] attributes, bool addCommonEventAtributes, params string[] additionalEventAttributes)
		{
			ElementInfo eInfo = new ElementInfo();
			if (addCommonEventAtributes) // make sure we can add common "event" attributes to this tag
				eInfo.m_eventAttributes.AddRange(GetCommonEventAttributes());
			if (attributes != null) // add "element-specific" attributes
				eInfo.m_allowedAttributes.AddRange(attributes);
			if (additionalEventAttributes != null) // add specific event attributes supported by this tag
				eInfo.m_eventAttributes.AddRange(additionalEventAttributes);

			// Hashtable.Add throws on a repeated key, so each tag name may be registered only
			// once.
			sm_allowedTags.Add(tagName, eInfo );
		}

		private static void AddTags(string[] tags)
		{
			foreach (string tagName in tags)
				AddTag(tagName, null, true);
		}
		private static void AddCommonAttributes(string[] attributes)
		{
			foreach (string attribute in attributes)
				sm_commonAttributes.Add(attribute, 0);
		}
		private static string[] GetCommonEventAttributes()
		{
			// A fresh array is built on each call, and AddRange copies its items into the tag's
			// own list.
			return new string[] { "onclick", "ondblclick", "onmousedown", "onmouseup", "onmouseover", "onmousemove", "onmouseout", "onkeypress", "onkeydown", "onkeyup"};
		}
		#endregion

		internal static bool isAllowedTag(string tagName)
		{
			Initialize();
			// Only registered tags count, and case does not matter because the keys are lowercase
			// and the argument is lowered here.
			return sm_allowedTags.Contains(tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
		}
		
		internal static bool isAllowedAttribute(string tagName, string attribute)
		{
			Initialize();
			
			tagName = tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			attribute = attribute.ToLower(System.Globalization.CultureInfo.InvariantCulture);

			// Example: ("FOO", "ID") lowers to "id", which is found among the common attributes,
			// so the result is true although FOO is not a registered tag.
			if (sm_commonAttributes.ContainsKey(attribute))
				return true;

			// Otherwise only the tag's own list counts: ("IMG", "SRC") is true and ("br", "href")
			// is false.
			if (sm_allowedTags.Contains(tagName))
			{
				ElementInfo eInfo = (ElementInfo)sm_allowedTags[tagName];
				if (eInfo.m_allowedAttributes != null)
					return eInfo.m_allowedAttributes.Contains(attribute);
			}
			return false;
		}

		internal static bool isAllowedEventAttribute(string tagName, string eventName)
		{
			Initialize();
			tagName = tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			eventName = eventName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

			// Common attributes are not consulted here, only the tag's event list. ("a",
			// "onclick") is true, while ("select", "onclick") is false because select was
			// registered without the common events.
			if (sm_allowedTags.Contains(tagName))
			{
				ElementInfo eInfo = (ElementInfo)sm_allowedTags[tagName];
				if (eInfo.m_eventAttributes != null)
					return eInfo.m_eventAttributes.Contains(eventName);
			}
			return false;
		}

		/// <summary>
		/// Returns true unless both names are registered tags and the schema table lacks the pair.
		/// Example: ("p", "blink") is true because blink is not registered, so the pair is never
		/// checked.
		/// </summary>
		internal static bool isAllowedChild(string tagName, string childName)
		{
			Initialize();
			tagName = tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			childName = childName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

			// handle well known cases of "ignorable" children
			if (isIgnorableChild(childName))	
				return true;

			// if either parent or child is not one of the allowed tag, then strip it out
			if (!isAllowedTag(childName) || !isAllowedTag(tagName))
				return true;
            
			// Both names are registered by this point, so the schema table decides, and a parent
			// with no entry in it allows no children.
			return sm_allowedChildrenTable.ContainsKey(tagName) && ((ArrayList)sm_allowedChildrenTable[tagName]).Contains(childName);			
		}

		/// <summary>
		/// The name arrives already lowered, so a child passed as "CDATA" matches "cdata". These
		/// four names are accepted under any parent.
		/// </summary>
		private static bool isIgnorableChild(string childName)
		{
			return childName=="li" || childName=="script"|| childName=="style" || childName=="cdata";
		}
		internal static bool isEmptyTag(string tagName)
		{
			Initialize();
			// Covers the void elements plus doctype and ?xml.
			return sm_emptyTags.ContainsKey(tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static bool isTeamPlainRestrictedTag(string tagName)
		{
			Initialize();
			// Unlike the other queries this one is public. It reports membership in the eight tags
			// added by InitializeTeamPlainRestrictedTags.
			return sm_TPRestrictedTags.Contains(tagName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
		}
		/// <summary>
		/// Filled by InitializeEmptyTags during Initialize like the fields above, even though it is
		/// declared at the end of the class.
		/// </summary>
		private static Hashtable sm_emptyTags;
	}
}
