/*
 * Checks HtmlToXamlConverter by converting small HTML snippets and reading the XAML back with LINQ
 * to XML. Convert parses the output and requires its root to be a FlowDocument in the converter's
 * XAML namespace. Text joins the Text attributes of every Run beneath an element, so the
 * assertions compare visible text rather than exact markup. The cases cover the mapping of inline
 * and block tags, entity and brace escaping, recovery from unclosed or misnested tags, and empty
 * or null input.
 */
using System.Linq;
using System.Xml.Linq;
using HTMLConverter;
using Xunit;

namespace valsafen.Tests
{
    public class HtmlToXamlConverterTests
    {
        /// <summary>
        /// Every element name queried below is prefixed with this namespace; a bare name would
        /// match nothing, since the root check in Convert shows the output elements carry it.
        /// </summary>
        private static readonly XNamespace P = HtmlToXamlConverter.XAML_NAMESPACE;

        private static XElement Convert(string html)
        {
            // The output must be well-formed XML, else XElement.Parse throws and the test fails
            // before any assertion.
            XElement doc = XElement.Parse(HtmlToXamlConverter.ConvertHtmlToXaml(html, true));
            Assert.Equal(P + "FlowDocument", doc.Name);
            return doc;
        }

        /// <summary>The text of the Runs below the element, in document order.</summary>
        private static string Text(XElement e)
        {
            // A Run without a Text attribute casts to null, which string.Concat treats as empty,
            // so it adds nothing.
            return string.Concat(e.DescendantsAndSelf(P + "Run").Select(r => (string)r.Attribute("Text")));
        }

        [Fact]
        public void DocumentationConstructsBecomeFlowDocumentElements()
        {
            XElement doc = Convert(
                "Intro &amp; more<p>A <b>bold</b>, <strong>strong</strong>, <i>it</i>, <em>em</em> and <u>u</u><br/>next " +
                "<a href=\"http://example.org/x?a=1&amp;b=2\">link</a> <a href=\"#local\">local</a> <code>c</code> <span class='x'>kept</span></p>" +
                "<ul><li>one<li>two</ul><ol><li>first</li></ol><pre>a  b\nc</pre>");
            XElement[] blocks = doc.Elements().ToArray();
            // Text before the first p becomes a Paragraph of its own, each list becomes a List,
            // and pre becomes a final Paragraph.
            Assert.Equal(new[] { "Paragraph", "Paragraph", "List", "List", "Paragraph" }, blocks.Select(b => b.Name.LocalName));
            Assert.Equal("Intro & more", Text(blocks[0]));

            XElement p = blocks[1];
            Assert.Equal("bold", Text(p.Element(P + "Bold")));
            // b and strong both map to Bold and i and em both map to Italic, hence the counts of
            // two.
            Assert.Equal(2, p.Elements(P + "Bold").Count());
            Assert.Equal(2, p.Elements(P + "Italic").Count());
            Assert.Equal("u", Text(p.Element(P + "Underline")));
            Assert.Single(p.Elements(P + "LineBreak"));
            XElement link = p.Element(P + "Hyperlink");
            Assert.Equal("http://example.org/x?a=1&b=2", (string)link.Attribute("NavigateUri"));
            Assert.Equal("link", Text(link));
            // Only the absolute address becomes a Hyperlink; the "#local" anchor survives only as
            // plain text.
            Assert.Single(p.Elements(P + "Hyperlink"));
            Assert.Contains("local", Text(p));
            Assert.Equal("Courier New", (string)p.Element(P + "Span").Attribute("FontFamily"));
            // code becomes a Span in Courier New, and the unrecognised span keeps its text along
            // with the space before it.
            Assert.EndsWith("c kept", Text(p));

            Assert.Equal("Disc", (string)blocks[2].Attribute("MarkerStyle"));
            Assert.Equal(new[] { "one", "two" }, blocks[2].Elements(P + "ListItem").Select(li => Text(li)));
            Assert.Equal("Decimal", (string)blocks[3].Attribute("MarkerStyle"));
            // pre keeps whitespace through xml:space, so the double space in "a  b" survives and
            // the newline becomes a single LineBreak.
            Assert.Equal("preserve", (string)blocks[4].Attribute(XNamespace.Xml + "space"));
            Assert.Equal("a  b", Text(blocks[4].Elements(P + "Run").First()));
            Assert.Single(blocks[4].Elements(P + "LineBreak"));
        }

        [Fact]
        public void SpecialCharactersAreEscaped()
        {
            XElement doc = Convert("a < b & \"c\" 'd' &lt;e&gt; &unknown;");
            // Known entities are decoded, a lone "<" or "&" passes through as text, and an unknown
            // entity is left literally.
            Assert.Equal("a < b & \"c\" 'd' <e> &unknown;", Text(doc));
            // A leading "{" would start a markup extension in XAML.
            Assert.Equal("{}{id} is the key", Text(Convert("{id} is the key")));
        }

        [Fact]
        public void UnclosedAndMisnestedTagsAreTolerated()
        {
            // A b closed inside an i, an i closed after it, an unclosed second p and an unknown
            // tag must still give two paragraphs with every word kept in order.
            XElement doc = Convert("<p>one <b>bold <i>both</b> italic?</i><p>two <unknown attr=x>kept");
            XElement[] paragraphs = doc.Elements(P + "Paragraph").ToArray();
            Assert.Equal(2, paragraphs.Length);
            Assert.Equal("one bold both italic?", Text(paragraphs[0]));
            Assert.Equal("two kept", Text(paragraphs[1]));
        }

        [Fact]
        public void EmptyStringGivesEmptyDocument()
        {
            Assert.Empty(Convert("").Elements());
            // Null is expected to behave exactly like the empty string.
            Assert.Empty(Convert(null).Elements());
        }
    }
}
