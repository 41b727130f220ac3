/*
 * Converts HTML to XAML in two passes. Parse builds a tree of HtmlNode objects and decoded text
 * strings from the lexer's tokens. It keeps a pointer to the current open element: opening tags
 * descend into it, closing tags climb to the matching ancestor, and a new p or li closes an open
 * one. WriteBlocks then walks the tree with an XmlWriter, going through WriteBlock,
 * WriteParagraph, WriteInlines, WriteText and WriteRun. Block elements become Paragraph, List or
 * Section elements, and runs of inline content are grouped into Paragraphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace HTMLConverter {
    /// <summary>
    /// Turns the HTML of schema documentation into XAML of the presentation namespace:
    /// paragraphs, line breaks, bold, italic, underline, lists, hyperlinks and preformatted text.
    /// Unknown tags keep their text, and bad nesting is tolerated. The result is always
    /// well-formed.
    /// </summary>
    public static class HtmlToXamlConverter {
        public const string XAML_NAMESPACE = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// Void tags never become the current node, so the content after them stays a sibling
        /// instead of nesting inside them.
        /// </summary>
        private static readonly string[] VoidTags = { "br", "hr", "img", "meta", "link", "input", "area", "base", "col", "param" };
        /// <summary>
        /// This one list drives paragraph grouping, block detection and where a new &lt;p&gt; stops
        /// looking for an open one. "hr" is both void and block.
        /// </summary>
        private static readonly string[] BlockTags = { "p", "div", "ul", "ol", "pre", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "hr", "table", "tr", "li", "dl", "dt", "dd" };
        /// <summary>
        /// These elements are still parsed, but their whole subtree is skipped when writing.
        /// </summary>
        private static readonly string[] DroppedTags = { "head", "script", "style", "title" };

        /// <summary>
        /// Returns a FlowDocument when asFlowDocument is true, else a Section.
        /// </summary>
        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument) {
            HtmlNode root = Parse(htmlString);
            StringBuilder sb = new StringBuilder();
            // The writer fills sb and is disposed at the end of the using block, which flushes it.
            // That is why sb is read only after the block ends.
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true })) {
                writer.WriteStartElement(asFlowDocument ? "FlowDocument" : "Section", XAML_NAMESPACE);
                WriteBlocks(writer, root.Children);
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        #region HTML tree

        /// <summary>
        /// Children mix decoded text strings and child nodes in document order. Name "" marks the
        /// root, which FindOpen treats as the top.
        /// </summary>
        private class HtmlNode {
            public string Name;
            public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public readonly List<object> Children = new List<object>();
            public HtmlNode Parent;
        }

        private static HtmlNode Parse(string html) {
            HtmlNode root = new HtmlNode { Name = "" };
            HtmlNode current = root;
            HtmlLexicalAnalyzer lexer = new HtmlLexicalAnalyzer(html);
            lexer.GetNextToken();
            while (lexer.NextTokenType != HtmlTokenType.EOF) {
                switch (lexer.NextTokenType) {
                    case HtmlTokenType.Text:
                        current.Children.Add(lexer.NextTokenText);
                        lexer.GetNextToken();
                        break;
                    case HtmlTokenType.OpeningTagStart:
                        HtmlNode node = new HtmlNode { Name = lexer.NextTokenText };
                        bool empty = ReadAttributes(lexer, node);
                        // A new paragraph or list item closes the open one.
                        if (node.Name == "p" || node.Name == "li") {
                            // A new li searches only up to the nearest ul or ol, so an li inside a
                            // nested list does not close the outer li. A new p stops at any block
                            // tag. For example, in "<p>a<p>b" the second p finds the first one
                            // open, current moves to the root, and the two paragraphs become
                            // siblings.
                            HtmlNode open = FindOpen(current, node.Name, node.Name == "li" ? new[] { "ul", "ol" } : BlockTags);
                            if (open != null) {
                                current = open.Parent;
                            }
                        }
                        node.Parent = current;
                        current.Children.Add(node);
                        // A self-closing "/>" tag or a void tag is attached but not entered.
                        if (!empty && !VoidTags.Contains(node.Name)) {
                            current = node;
                        }
                        break;
                    case HtmlTokenType.ClosingTagStart:
                        // With no stop list, the search runs to the root. A match also closes
                        // every element still open inside it: for "<b><i>x</b>", current becomes
                        // b's parent. A closing tag with no open match is ignored.
                        HtmlNode match = FindOpen(current, lexer.NextTokenText, null);
                        if (match != null) {
                            current = match.Parent;
                        }
                        // Skips anything left in the closing tag, then consumes its TagEnd as
                        // well.
                        while (lexer.NextTokenType != HtmlTokenType.TagEnd && lexer.NextTokenType != HtmlTokenType.EmptyTagEnd &&
                               lexer.NextTokenType != HtmlTokenType.EOF) {
                            lexer.GetNextToken();
                        }
                        lexer.GetNextToken();
                        break;
                    // Comments, and stray tokens outside any tag, are dropped.
                    default:
                        lexer.GetNextToken();
                        break;
                }
            }
            return root;
        }

        /// <summary>
        /// Reads the attributes up to the end of the tag; returns true for "/>".
        /// </summary>
        private static bool ReadAttributes(HtmlLexicalAnalyzer lexer, HtmlNode node) {
            lexer.GetNextToken();
            string name = null;
            while (lexer.NextTokenType != HtmlTokenType.EOF) {
                switch (lexer.NextTokenType) {
                    case HtmlTokenType.TagEnd:
                    case HtmlTokenType.EmptyTagEnd:
                        bool empty = lexer.NextTokenType == HtmlTokenType.EmptyTagEnd;
                        lexer.GetNextToken();
                        return empty;
                    case HtmlTokenType.Name:
                        name = lexer.NextTokenText;
                        // A bare attribute such as "checked" is stored with the value "". A
                        // repeated name keeps the last value given.
                        node.Attributes[name] = "";
                        break;
                    case HtmlTokenType.Atom:
                        // A value is stored only under a name that came just before it; EqualSign
                        // tokens are skipped by the switch. For example, href="x" gives Name href,
                        // EqualSign, then Atom x, which stores href="x". Clearing name drops a
                        // second value in a row.
                        if (name != null) {
                            node.Attributes[name] = lexer.NextTokenText;
                        }
                        name = null;
                        break;
                }
                lexer.GetNextToken();
            }
            // Input that ends inside the tag counts as not self-closing, so the node still becomes
            // current unless it is a void tag.
            return false;
        }

        /// <summary>
        /// The nearest open element of that name, searched up to the first of the stop names.
        /// </summary>
        private static HtmlNode FindOpen(HtmlNode current, string name, string[] stopAt) {
            // The walk ends before the root, so the root is never returned.
            for (HtmlNode n = current; n != null && n.Name != ""; n = n.Parent) {
                if (n.Name == name) {
                    return n;
                }
                // The name is tested before the stop list, so a <p> still finds an open p even
                // though "p" is itself a block tag.
                if (stopAt != null && stopAt.Contains(n.Name)) {
                    return null;
                }
            }
            return null;
        }

        #endregion

        #region XAML

        /// <summary>
        /// Writes block content. Consecutive text and inline elements are gathered into one
        /// Paragraph; block elements become their own blocks.
        /// </summary>
        private static void WriteBlocks(XmlWriter writer, List<object> children) {
            List<object> inlines = new List<object>();
            foreach (object child in children) {
                HtmlNode node = child as HtmlNode;
                if (node != null && DroppedTags.Contains(node.Name)) {
                    continue;
                }
                // A non-block element with a block anywhere inside it, such as a div inside b, is
                // written by WriteBlock as a Section. The root is excluded by its empty name.
                if (node != null && (BlockTags.Contains(node.Name) || (node.Name != "" && ContainsBlock(node)))) {
                    // Flushes the inline content gathered so far. An empty or whitespace-only
                    // buffer writes nothing, because WriteParagraph returns early for it.
                    WriteParagraph(writer, inlines, null);
                    inlines.Clear();
                    WriteBlock(writer, node);
                } else {
                    inlines.Add(child);
                }
            }
            WriteParagraph(writer, inlines, null);
        }

        private static bool ContainsBlock(HtmlNode node) {
            // Checks descendants at every depth and ignores text.
            return node.Children.OfType<HtmlNode>().Any(n => BlockTags.Contains(n.Name) || ContainsBlock(n));
        }

        private static void WriteBlock(XmlWriter writer, HtmlNode node) {
            switch (node.Name) {
                case "ul":
                case "ol":
                    writer.WriteStartElement("List", XAML_NAMESPACE);
                    writer.WriteAttributeString("MarkerStyle", node.Name == "ol" ? "Decimal" : "Disc");
                    foreach (object child in node.Children) {
                        HtmlNode item = child as HtmlNode;
                        // Whitespace text between items is skipped. Any other child that is not an
                        // li gets a ListItem of its own.
                        if (item == null && string.IsNullOrWhiteSpace((string)child)) {
                            continue;
                        }
                        writer.WriteStartElement("ListItem", XAML_NAMESPACE);
                        // Item content goes back through WriteBlocks, so lists and paragraphs
                        // nested inside an li become blocks.
                        WriteBlocks(writer, item != null && item.Name == "li" ? item.Children : new List<object> { child });
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    break;
                case "pre":
                    // Everything inside pre, nested tags included, is written inline in a single
                    // paragraph. It is written even when it holds only white space.
                    WriteParagraph(writer, node.Children, "pre");
                    break;
                case "hr":
                    writer.WriteStartElement("Paragraph", XAML_NAMESPACE);
                    writer.WriteEndElement();
                    break;
                case "p":
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                    // A p or heading that holds a block element is written as a Section, so its
                    // inner blocks stay blocks.
                    if (!ContainsBlock(node)) {
                        WriteParagraph(writer, node.Children, node.Name);
                        break;
                    }
                    goto default;
                default:
                    writer.WriteStartElement("Section", XAML_NAMESPACE);
                    WriteBlocks(writer, node.Children);
                    writer.WriteEndElement();
                    break;
            }
        }

        private static void WriteParagraph(XmlWriter writer, List<object> inlines, string kind) {
            // Only untagged buffers are skipped when they are empty or whitespace; an explicit p,
            // heading or pre always produces a Paragraph.
            if (kind == null && inlines.All(i => i is string && string.IsNullOrWhiteSpace((string)i))) {
                return;
            }
            writer.WriteStartElement("Paragraph", XAML_NAMESPACE);
            if (kind == "pre") {
                writer.WriteAttributeString("FontFamily", "Courier New");
                // Writes the xml:space="preserve" attribute on the paragraph.
                writer.WriteAttributeString("xml", "space", null, "preserve");
            } else if (kind != null && kind.StartsWith("h")) {
                writer.WriteAttributeString("FontWeight", "Bold");
                // The size drops by 2 per heading level: h1 gives 20 and h6 gives 10. kind[1] is
                // the digit of the tag name.
                writer.WriteAttributeString("FontSize", (22 - 2 * (kind[1] - '0')).ToString());
            }
            WriteInlines(writer, inlines, kind == "pre");
            writer.WriteEndElement();
        }

        private static void WriteInlines(XmlWriter writer, List<object> inlines, bool preformatted) {
            foreach (object child in inlines) {
                string text = child as string;
                if (text != null) {
                    WriteText(writer, text, preformatted);
                    continue;
                }
                // Children are either strings or HtmlNode, and strings were handled above, so this
                // cast holds.
                HtmlNode node = (HtmlNode)child;
                string element = null;
                switch (node.Name) {
                    case "br":
                        writer.WriteStartElement("LineBreak", XAML_NAMESPACE);
                        writer.WriteEndElement();
                        continue;
                    case "b":
                    case "strong":
                        element = "Bold";
                        break;
                    case "i":
                    case "em":
                        element = "Italic";
                        break;
                    case "u":
                        element = "Underline";
                        break;
                    case "code":
                    case "tt":
                        element = "Span";
                        break;
                    case "a":
                        string href;
                        Uri uri;
                        // Only absolute URIs become links; a relative or missing href leaves an a
                        // element written as its plain content.
                        if (node.Attributes.TryGetValue("href", out href) && Uri.TryCreate(href, UriKind.Absolute, out uri)) {
                            element = "Hyperlink";
                        }
                        break;
                }
                // Dropped elements met inside inline content are also skipped along with their
                // text.
                if (DroppedTags.Contains(node.Name)) {
                    continue;
                }
                // Unknown inline tags, and links left without a Hyperlink, are unwrapped: their
                // children are written in place.
                if (element == null) {
                    WriteInlines(writer, node.Children, preformatted);
                    continue;
                }
                writer.WriteStartElement(element, XAML_NAMESPACE);
                if (element == "Hyperlink") {
                    writer.WriteAttributeString("NavigateUri", node.Attributes["href"]);
                } else if (element == "Span") {
                    writer.WriteAttributeString("FontFamily", "Courier New");
                }
                WriteInlines(writer, node.Children, preformatted);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Normal text has its white space collapsed; preformatted text keeps it, with a LineBreak
        /// per line end.
        /// </summary>
        private static void WriteText(XmlWriter writer, string text, bool preformatted) {
            if (!preformatted) {
                // Every run of white space, line breaks included, becomes one space. The text is
                // not trimmed, so "a\n  b" becomes "a b".
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
                WriteRun(writer, text);
                return;
            }
            // CRLF is normalized first so no '\r' is left at line ends. "a\nb\n" gives Run a,
            // LineBreak, Run b, LineBreak.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                if (i > 0) {
                    writer.WriteStartElement("LineBreak", XAML_NAMESPACE);
                    writer.WriteEndElement();
                }
                WriteRun(writer, lines[i]);
            }
        }

        /// <summary>
        /// The text goes in the Text attribute, where XAML keeps white space as it is; "{}" in
        /// front keeps a leading "{" from being read as a markup extension.
        /// </summary>
        private static void WriteRun(XmlWriter writer, string text) {
            // Empty lines and empty strings produce no Run.
            if (text.Length > 0) {
                writer.WriteStartElement("Run", XAML_NAMESPACE);
                // For example, "{x}" is written as "{}{x}".
                writer.WriteAttributeString("Text", text.StartsWith("{") ? "{}" + text : text);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
