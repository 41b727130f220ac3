/*
 * Wraps an XmlReader and presents its content with every XInclude element replaced. The first use
 * of the Reader property loads the whole source into an XmlDocument, runs Expand over it, and from
 * then on every XmlReader call is served by an XmlNodeReader over the expanded tree. Expand walks
 * the tree and hands each include to Include, which reads text, loads XML through LoadXml
 * (expanding that file's own includes in turn), or falls back, and Replace splices the result in
 * place of the include. _inclusionStack lists the resources currently being expanded in order to
 * detect loops, _fallbackState tracks fallback expansion, and XPointer picks nodes out of a loaded
 * document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace GotDotNet.XInclude
{
    /// <summary>
    /// XmlReader that resolves XInclude 1.0 elements of the wrapped reader: parse="xml" and
    /// parse="text", href relative to the base URI, xpointer (shorthand id, element(),
    /// xpointer()/xpath1() and xmlns()), xi:fallback and nested includes. A missing resource
    /// without fallback and an include loop are errors. The whole input is read and expanded on
    /// the first call, then read back node by node.
    /// </summary>
    public class XIncludingReader : XmlReader
    {
        /// <summary>
        /// Include and fallback elements are recognised in either of these two namespaces.
        /// </summary>
        public const string NAMESPACE_XINCLUDE = "http://www.w3.org/2001/XInclude";
        public const string NAMESPACE_XINCLUDE_NEW = "http://www.w3.org/2003/XInclude";

        private readonly XmlReader _source;
        /// <summary>
        /// Null until the Reader property first builds it.
        /// </summary>
        private XmlNodeReader _reader;
        /// <summary>
        /// Holds the URI plus "#" plus the xpointer of each resource being expanded, so one file
        /// included twice with different xpointers does not count as a loop.
        /// </summary>
        private readonly List<string> _inclusionStack = new List<string>();
        /// <summary>
        /// Saved and restored around each fallback by ReplaceWithFallback; its Fallbacking flag
        /// stops Include from falling back again inside a fallback.
        /// </summary>
        private FallbackState _fallbackState;

        public XIncludingReader(XmlReader reader)
        {
            _source = reader;
        }

        #region Expansion

        private XmlNodeReader Reader
        {
            get
            {
                if (_reader == null)
                {
                    XmlDocument doc = new XmlDocument();
                    // Whitespace is kept so that the expanded output reads back the source's text
                    // nodes unchanged.
                    doc.PreserveWhitespace = true;
                    doc.Load(_source);
                    // The main document is passed as sourceDoc, so an include without an href
                    // selects from this document itself.
                    Expand(doc.DocumentElement, ToUri(_source.BaseURI), doc);
                    // Later calls reuse this reader, and the source is never read a second time.
                    _reader = new XmlNodeReader(doc);
                }
                return _reader;
            }
        }

        private static Uri ToUri(string baseUri)
        {
            // An empty base URI falls back to the current directory; a relative path is made
            // absolute with Path.GetFullPath.
            if (string.IsNullOrEmpty(baseUri))
                return new Uri(Path.Combine(Directory.GetCurrentDirectory(), "."));
            return new Uri(baseUri, UriKind.RelativeOrAbsolute).IsAbsoluteUri
                ? new Uri(baseUri)
                : new Uri(Path.GetFullPath(baseUri));
        }

        private static bool IsXIncludeElement(XmlNode node, string localName)
        {
            return node is XmlElement && node.LocalName == localName &&
                   (node.NamespaceURI == NAMESPACE_XINCLUDE || node.NamespaceURI == NAMESPACE_XINCLUDE_NEW);
        }

        /// <summary>
        /// Replaces every xi:include below and including node, in document order.
        /// </summary>
        private void Expand(XmlNode node, Uri baseUri, XmlDocument sourceDoc)
        {
            if (node == null)
                return;
            // An include is replaced as a whole, so its children, such as its fallback, are never
            // walked from here.
            if (IsXInclude(node))
            {
                Include((XmlElement)node, baseUri, sourceDoc);
                return;
            }
            // A fallback that the walk reaches cannot be inside an include, because includes
            // return above before their children are visited.
            if (IsXIncludeElement(node, "fallback"))
                throw new XmlException("xi:fallback is only allowed as a child of xi:include.");
            // Children are copied first because expanding one of them replaces it in
            // node.ChildNodes, which would disturb a live enumeration.
            List<XmlNode> children = new List<XmlNode>();
            foreach (XmlNode child in node.ChildNodes)
                children.Add(child);
            foreach (XmlNode child in children)
                Expand(child, baseUri, sourceDoc);
        }

        /// <summary>
        /// Whether the node is an xi:include element of either XInclude namespace.
        /// </summary>
        public static bool IsXInclude(XmlNode node)
        {
            return IsXIncludeElement(node, "include");
        }

        private void Include(XmlElement include, Uri baseUri, XmlDocument sourceDoc)
        {
            string href = include.GetAttribute("href");
            string parse = include.HasAttribute("parse") ? include.GetAttribute("parse") : "xml";
            string xpointer = include.HasAttribute("xpointer") ? include.GetAttribute("xpointer") : null;
            if (parse != "xml" && parse != "text")
                throw new XmlException("Unknown value of the parse attribute: " + parse);
            // An include without an href is allowed only for parse="xml" with an xpointer, which
            // then selects from the including document.
            if (href.Length == 0 && (xpointer == null || parse == "text"))
                throw new XmlException("xi:include needs an href or, for parse=\"xml\", an xpointer.");
            XmlElement fallback = null;
            // Only direct children are checked; any other content of the include is ignored.
            foreach (XmlNode child in include.ChildNodes)
            {
                if (IsXIncludeElement(child, "fallback"))
                {
                    if (fallback != null)
                        throw new XmlException("xi:include has more than one xi:fallback.");
                    fallback = (XmlElement)child;
                }
                else if (IsXIncludeElement(child, "include"))
                    throw new XmlException("xi:include cannot contain another xi:include.");
            }

            // An href resolves against the current base, so a base of .../edited.xml with href
            // sub/part.xml gives .../sub/part.xml; without an href the base itself is the
            // resource.
            Uri uri = href.Length == 0 ? baseUri : new Uri(baseUri, href);
            List<XmlNode> nodes;
            try
            {
                // sourceDoc is passed only for an include without an href, so that LoadXml selects
                // from the document being expanded instead of loading a file.
                nodes = parse == "text"
                    ? new List<XmlNode> { include.OwnerDocument.CreateTextNode(ReadText(uri, include.GetAttribute("encoding"))) }
                    : LoadXml(uri, href, xpointer, include.OwnerDocument, href.Length == 0 ? sourceDoc : null);
            }
            catch (XIncludeLoopException)
            {
                // A loop is rethrown unwrapped so that no fallback can hide it.
                throw;
            }
            catch (Exception ex)
            {
                // Without a fallback, or while already inside one, the failure is rethrown as an
                // XmlException whose message names the URI.
                if (fallback == null || _fallbackState.Fallbacking)
                    throw new XmlException("Cannot include \"" + uri + "\": " + ex.Message, ex);
                ReplaceWithFallback(include, fallback, baseUri, sourceDoc);
                return;
            }
            Replace(include, nodes);
        }

        /// <summary>
        /// The fallback's content takes the place of the include. While it is expanded, a failing
        /// include inside it has no further fallback to go to.
        /// </summary>
        private void ReplaceWithFallback(XmlElement include, XmlElement fallback, Uri baseUri, XmlDocument sourceDoc)
        {
            // The state is restored in finally, so nesting and exceptions leave it as it was,
            // except that FallbackProcessed keeps its new value.
            FallbackState previous = _fallbackState;
            _fallbackState.Fallbacking = true;
            _fallbackState.FallbackDepth++;
            try
            {
                List<XmlNode> nodes = new List<XmlNode>();
                foreach (XmlNode child in fallback.ChildNodes)
                    nodes.Add(child);
                // Includes inside the fallback are expanded in place before its children are moved
                // out.
                foreach (XmlNode child in nodes)
                    Expand(child, baseUri, sourceDoc);
                // The child list is read again because the expansion has replaced some of the
                // children.
                nodes.Clear();
                foreach (XmlNode child in fallback.ChildNodes)
                    nodes.Add(child);
                Replace(include, nodes);
                // Set only after the replacement succeeds.
                _fallbackState.FallbackProcessed = true;
            }
            finally
            {
                bool processed = _fallbackState.FallbackProcessed;
                _fallbackState = previous;
                _fallbackState.FallbackProcessed = processed;
            }
        }

        private static void Replace(XmlElement include, List<XmlNode> nodes)
        {
            XmlNode parent = include.ParentNode;
            // The next sibling is taken before the removal so the nodes land where the include
            // stood, in their order; with no next sibling they are appended.
            XmlNode next = include.NextSibling;
            parent.RemoveChild(include);
            foreach (XmlNode node in nodes)
            {
                // Nodes already in the include's document, as from a fallback, are moved as they
                // are; nodes from another document are deep-copied in.
                XmlNode moved = node.OwnerDocument == include.OwnerDocument ? node : include.OwnerDocument.ImportNode(node, true);
                if (next == null)
                    parent.AppendChild(moved);
                else
                    parent.InsertBefore(moved, next);
            }
        }

        private static string ReadText(Uri uri, string encoding)
        {
            // An empty or missing encoding means UTF-8, and a byte order mark in the file still
            // overrides the chosen encoding, since detection is switched on.
            Encoding enc = string.IsNullOrEmpty(encoding) ? Encoding.UTF8 : Encoding.GetEncoding(encoding);
            using (Stream stream = (Stream)new XmlUrlResolver().GetEntity(uri, null, typeof(Stream)))
            using (StreamReader reader = new StreamReader(stream, enc, true))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Loads the resource, expands its own includes, and returns the nodes that the xpointer
        /// selects, or its top-level element, comments and processing instructions.
        /// </summary>
        private List<XmlNode> LoadXml(Uri uri, string href, string xpointer, XmlDocument target, XmlDocument sameDoc)
        {
            string key = uri.AbsoluteUri + "#" + xpointer;
            // A key already on the stack means the resource is being expanded higher up, as when
            // a.xml includes b.xml, which includes a.xml again.
            if (_inclusionStack.Contains(key))
                throw new XIncludeLoopException("Inclusion loop: \"" + uri + "\" includes itself.");

            // For an include without an href, the current document is used as it is: it is not
            // reloaded, not put on the stack and not expanded again.
            XmlDocument doc = sameDoc;
            if (doc == null)
            {
                doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                // DTDs are ignored, so a document with a DOCTYPE still loads, but its ID
                // declarations are not applied.
                using (XmlReader reader = XmlReader.Create(uri.AbsoluteUri, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    doc.Load(reader);
                // The key stays on the stack only while this resource's own includes expand, so
                // including the same file twice side by side is not a loop.
                _inclusionStack.Add(key);
                try
                {
                    Expand(doc.DocumentElement, uri, doc);
                }
                finally
                {
                    _inclusionStack.Remove(key);
                }
            }

            List<XmlNode> nodes = new List<XmlNode>();
            if (xpointer == null)
            {
                // Without an xpointer, the top-level elements, comments and processing
                // instructions are taken, but not the declaration, the doctype or whitespace.
                foreach (XmlNode child in doc.ChildNodes)
                    if (child is XmlElement || child is XmlComment || child is XmlProcessingInstruction)
                        nodes.Add(child);
            }
            else
            {
                nodes = XPointer.Select(doc, xpointer);
                // Selecting nothing is an error, which Include can turn into its fallback.
                if (nodes.Count == 0)
                    throw new XmlException("xpointer \"" + xpointer + "\" selects nothing in \"" + uri + "\".");
            }

            // xml:base goes on included elements whose resource lies in another folder.
            bool otherFolder = sameDoc == null && !string.IsNullOrEmpty(target.BaseURI)
                               && !string.Equals(Folder(uri), Folder(ToUri(target.BaseURI)), StringComparison.OrdinalIgnoreCase);
            List<XmlNode> result = new List<XmlNode>();
            foreach (XmlNode node in nodes)
            {
                // ImportNode deep-copies into the target document, leaving the loaded document
                // untouched.
                XmlNode imported = target.ImportNode(node, true);
                if (otherFolder && imported is XmlElement)
                {
                    XmlAttribute xmlBase = target.CreateAttribute("xml", "base", "http://www.w3.org/XML/1998/namespace");
                    // The href is stored as written, for example sub/part.xml, not made absolute.
                    xmlBase.Value = href;
                    ((XmlElement)imported).SetAttributeNode(xmlBase);
                }
                result.Add(imported);
            }
            return result;
        }

        private static string Folder(Uri uri)
        {
            string s = uri.AbsoluteUri;
            // Keeps the URI up to and including its last slash, so .../sub/part.xml gives
            // .../sub/.
            return s.Substring(0, s.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Kept separate so Include can tell a loop apart from other failures and rethrow it past
        /// any fallback.
        /// </summary>
        private class XIncludeLoopException : XmlException
        {
            public XIncludeLoopException(string message) : base(message) { }
        }

        #endregion

        #region XPointer

        private static class XPointer
        {
            public static List<XmlNode> Select(XmlDocument doc, string pointer)
            {
                // A pointer without "(" is a bare id. Otherwise it is read as scheme(data) parts
                // from left to right; the first part that finds nodes wins, and xmlns parts only
                // add prefixes for later parts.
                pointer = pointer.Trim();
                if (pointer.IndexOf('(') < 0)
                    return ById(doc, pointer);

                XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
                int pos = 0;
                while (pos < pointer.Length)
                {
                    int open = pointer.IndexOf('(', pos);
                    if (open < 0)
                        throw new XmlException("Bad xpointer: " + pointer);
                    string scheme = pointer.Substring(pos, open - pos).Trim();
                    int depth = 1, i = open + 1;
                    StringBuilder data = new StringBuilder();
                    // "^" escapes the next character, and nested parentheses are counted so that
                    // the data keeps them: in xpointer(f(a)) the data is f(a).
                    for (; i < pointer.Length && depth > 0; i++)
                    {
                        char c = pointer[i];
                        if (c == '^' && i + 1 < pointer.Length) { data.Append(pointer[++i]); continue; }
                        if (c == '(') depth++;
                        else if (c == ')' && --depth == 0) break;
                        data.Append(c);
                    }
                    // Input that ends before the matching ")" leaves depth above zero.
                    if (depth != 0)
                        throw new XmlException("Bad xpointer: " + pointer);
                    // Moves past the closing parenthesis; spaces before the next scheme name are
                    // trimmed away along with it.
                    pos = i + 1;
                    List<XmlNode> found = Scheme(doc, nsm, scheme, data.ToString());
                    if (found != null && found.Count > 0)
                        return found;
                }
                // No part found anything, and LoadXml turns this empty list into an error.
                return new List<XmlNode>();
            }

            private static List<XmlNode> Scheme(XmlDocument doc, XmlNamespaceManager nsm, string scheme, string data)
            {
                switch (scheme)
                {
                    case "xmlns":
                        int eq = data.IndexOf('=');
                        // A part without "=", or one that starts with it, is skipped.
                        if (eq > 0)
                            nsm.AddNamespace(data.Substring(0, eq).Trim(), data.Substring(eq + 1).Trim());
                        // Null tells Select to try the next part; unknown schemes are skipped the
                        // same way.
                        return null;
                    case "element":
                        return Element(doc, data);
                    case "xpointer":
                    case "xpath1":
                        List<XmlNode> nodes = new List<XmlNode>();
                        // XPath errors such as an undeclared prefix propagate to Include, which
                        // treats them like any other load failure.
                        foreach (XmlNode n in doc.SelectNodes(data, nsm))
                            nodes.Add(n);
                        return nodes;
                    default:
                        return null;
                }
            }

            private static List<XmlNode> ById(XmlDocument doc, string id)
            {
                List<XmlNode> nodes = new List<XmlNode>();
                // GetElementById relies on ID attributes declared in a DTD, which loaded files do
                // not get, so the scan below on plain id or xml:id is what usually finds the
                // element.
                XmlNode node = doc.GetElementById(id);
                if (node == null)
                {
                    // The first match in document order wins.
                    foreach (XmlElement e in doc.GetElementsByTagName("*"))
                        if (e.GetAttribute("id") == id || e.GetAttribute("id", "http://www.w3.org/XML/1998/namespace") == id)
                        {
                            node = e;
                            break;
                        }
                }
                if (node != null)
                    nodes.Add(node);
                return nodes;
            }

            /// <summary>element(id/2/1) or element(/1/2): child sequence, 1-based, over elements.</summary>
            private static List<XmlNode> Element(XmlDocument doc, string data)
            {
                // An empty first step, as in element(/1/2), starts at the document; otherwise the
                // first step is an id. Each number picks the nth element child, skipping text and
                // comments, so /1/2 is the document element's second element child.
                string[] steps = data.Split('/');
                XmlNode current = doc;
                if (steps[0].Length > 0)
                {
                    List<XmlNode> byId = ById(doc, steps[0]);
                    if (byId.Count == 0)
                        return byId;
                    current = byId[0];
                }
                // An index beyond the element children leaves current null, which ends the walk
                // with an empty result.
                for (int s = 1; s < steps.Length && current != null; s++)
                {
                    // A step that is not a number throws FormatException, which Include handles
                    // like a missing resource.
                    int index = int.Parse(steps[s]);
                    XmlNode next = null;
                    foreach (XmlNode child in current.ChildNodes)
                        if (child is XmlElement && --index == 0)
                        {
                            next = child;
                            break;
                        }
                    current = next;
                }
                List<XmlNode> result = new List<XmlNode>();
                // The document node itself is never returned, so a pointer without any steps
                // selects nothing.
                if (current is XmlElement)
                    result.Add(current);
                return result;
            }
        }

        #endregion

        #region XmlReader

        /// <summary>
        /// Each member delegates to Reader, so whichever member is called first triggers the whole
        /// expansion.
        /// </summary>
        public override int AttributeCount { get { return Reader.AttributeCount; } }
        public override string BaseURI { get { return Reader.BaseURI; } }
        public override int Depth { get { return Reader.Depth; } }
        public override bool EOF { get { return Reader.EOF; } }
        public override bool HasValue { get { return Reader.HasValue; } }
        public override bool IsEmptyElement { get { return Reader.IsEmptyElement; } }
        public override string LocalName { get { return Reader.LocalName; } }
        public override string Name { get { return Reader.Name; } }
        public override string NamespaceURI { get { return Reader.NamespaceURI; } }
        public override XmlNameTable NameTable { get { return Reader.NameTable; } }
        public override XmlNodeType NodeType { get { return Reader.NodeType; } }
        public override string Prefix { get { return Reader.Prefix; } }
        public override ReadState ReadState { get { return Reader.ReadState; } }
        public override string Value { get { return Reader.Value; } }
        public override string XmlLang { get { return Reader.XmlLang; } }
        public override XmlSpace XmlSpace { get { return Reader.XmlSpace; } }
        /// <summary>
        /// Close uses the field instead of Reader, so closing before any read does not trigger the
        /// expansion; the wrapped source is closed in either case.
        /// </summary>
        public override void Close() { if (_reader != null) _reader.Close(); _source.Close(); }
        public override string GetAttribute(int i) { return Reader.GetAttribute(i); }
        public override string GetAttribute(string name) { return Reader.GetAttribute(name); }
        public override string GetAttribute(string name, string namespaceURI) { return Reader.GetAttribute(name, namespaceURI); }
        public override string LookupNamespace(string prefix) { return Reader.LookupNamespace(prefix); }
        public override bool MoveToAttribute(string name) { return Reader.MoveToAttribute(name); }
        public override bool MoveToAttribute(string name, string ns) { return Reader.MoveToAttribute(name, ns); }
        public override void MoveToAttribute(int i) { Reader.MoveToAttribute(i); }
        public override bool MoveToElement() { return Reader.MoveToElement(); }
        public override bool MoveToFirstAttribute() { return Reader.MoveToFirstAttribute(); }
        public override bool MoveToNextAttribute() { return Reader.MoveToNextAttribute(); }
        public override bool Read() { return Reader.Read(); }
        public override bool ReadAttributeValue() { return Reader.ReadAttributeValue(); }
        public override void ResolveEntity() { Reader.ResolveEntity(); }

        #endregion
    }
}
