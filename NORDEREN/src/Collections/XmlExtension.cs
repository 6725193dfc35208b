/*
 * Removes named child elements or attributes from an XmlNode. Remove takes a RemoveType value to
 * choose elements, attributes or both, and it uses the same names for either kind.
 */
namespace NORDEREN.Collections {
    using System.Collections.Generic;
    using System.Xml;

    public static class XmlExtension {
        public enum RemoveType {
            Elements = 0,
            Attributes = 1,
            ElementsAndAttributes = 2
        }

        public static void RemoveElements(this XmlNode xn, IEnumerable<string> Children) {
            // xn[s] returns the first child element named s, so each name removes at most one
            // element per call.
            foreach (string s in Children)
                if (xn[s] != null) xn.RemoveChild(xn[s]);
        }

        public static void RemoveAttributes(this XmlNode xn, IEnumerable<string> Children) {
            foreach (string s in Children)
                if (xn.Attributes[s] != null) xn.Attributes.Remove(xn.Attributes[s]);
        }

        /// <summary>
        /// For ElementsAndAttributes the attributes are removed first, then the elements.
        /// </summary>
        public static void Remove(this XmlNode xn, IEnumerable<string> Children, RemoveType whichChildren) {
            if (whichChildren == RemoveType.Attributes || whichChildren == RemoveType.ElementsAndAttributes)
                RemoveAttributes(xn, Children);
            if (whichChildren == RemoveType.Elements || whichChildren == RemoveType.ElementsAndAttributes)
                RemoveElements(xn, Children);
        }
    }
}
