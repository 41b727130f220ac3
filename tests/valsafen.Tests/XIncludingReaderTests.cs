/*
 * Exercises XIncludingReader on inline XML whose base URI is a file in the xinclude test data
 * folder, so every href resolves against that folder. The tests cover xml:base on content from
 * other folders, an include as the document element, text inclusion with an encoding, the
 * supported xpointer forms, fallbacks, nested includes, malformed include markup, and the errors
 * for a missing resource and for an inclusion loop.
 */
using System.IO;
using System.Xml;
using GotDotNet.XInclude;
using Xunit;

namespace valsafen.Tests
{
    public class XIncludingReaderTests
    {
        private const string XI = "xmlns:xi=\"http://www.w3.org/2001/XInclude\"";

        /// <summary>Loads the text as the editor's windows do: through the reader, with the
        /// edited file's path as base URI.</summary>
        private static XmlDocument Load(string xml)
        {
            string baseUri = TestData.Path("xinclude/edited.xml");
            // The reader resolves hrefs against this base URI; without it, relative hrefs would
            // resolve against the working directory.
            XIncludingReader reader = new XIncludingReader(XmlReader.Create(new StringReader(xml), null, baseUri));
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            return doc;
        }

        [Fact]
        public void RelativeHrefIntoChildFolderGetsXmlBase()
        {
            XmlDocument doc = Load("<root " + XI + "><xi:include href=\"sub/part.xml\"/><xi:include href=\"same.xml\"/></root>");
            XmlElement part = (XmlElement)doc.DocumentElement.SelectSingleNode("part");
            Assert.Equal("two", part.SelectSingleNode("item[2]").InnerText);
            // part.xml lies in a subfolder, so it gets xml:base set to the href as written;
            // same.xml lies in the base folder and gets no attributes at all.
            Assert.Equal("sub/part.xml", part.GetAttribute("base", "http://www.w3.org/XML/1998/namespace"));
            Assert.False(((XmlElement)doc.DocumentElement.SelectSingleNode("same")).HasAttributes);

            // An include as the document element is replaced by the included element.
            Assert.Equal("part", Load("<xi:include href=\"sub/part.xml\" " + XI + "/>").DocumentElement.Name);
        }

        [Fact]
        public void TextInclusionUsesTheEncoding()
        {
            XmlDocument doc = Load("<root " + XI + "><xi:include href=\"latin1.txt\" parse=\"text\" encoding=\"iso-8859-1\"/></root>");
            // With parse="text" the file becomes a single text node, so its content is not parsed
            // as XML.
            Assert.Equal("caf\u00e9 & <bar>", doc.DocumentElement.InnerText);
        }

        [Theory]
        [InlineData("i2")]
        [InlineData("element(/1/2)")]
        [InlineData("element(p1/2)")]
        [InlineData("xpointer(/part/item[2])")]
        [InlineData("xmlns(p=urn:none) xpath1(//item[@id='i2'])")]
        public void XPointerSelectsTheSecondItem(string xpointer)
        {
            XmlDocument doc = Load("<root " + XI + "><xi:include href=\"sub/part.xml\" xpointer=\"" + xpointer + "\"/></root>");
            // Each form picks the same item: by bare id, by child sequence from the root, by child
            // sequence from an id, by XPath, and by xpath1 after an xmlns part that declares a
            // prefix the expression never uses.
            Assert.Equal("<item id=\"i2\" xml:base=\"sub/part.xml\">two</item>", doc.DocumentElement.InnerXml);
        }

        [Fact]
        public void FallbackIsUsedOnlyWhenTheResourceIsMissing()
        {
            string fallback = "<xi:fallback><missing/></xi:fallback>";
            Assert.Equal("<missing />", Load("<root " + XI + "><xi:include href=\"nothere.xml\">" + fallback + "</xi:include></root>").DocumentElement.InnerXml);
            // The fallback takes the include's place only when the href fails to load; for an
            // existing file it is dropped.
            Assert.Equal("<same />", Load("<root " + XI + "><xi:include href=\"same.xml\">" + fallback + "</xi:include></root>").DocumentElement.InnerXml);
        }

        [Fact]
        public void NestedIncludeResolvesAgainstItsOwnFolder()
        {
            XmlDocument doc = Load("<root " + XI + "><xi:include href=\"sub/nested.xml\"/></root>");
            Assert.Equal("two", doc.SelectSingleNode("/root/nested/item").InnerText);
        }

        [Theory]
        [InlineData("<root " + XI + "><xi:include href=\"same.xml\" parse=\"binary\"/></root>")]
        [InlineData("<root " + XI + "><xi:include/></root>")]
        [InlineData("<root " + XI + "><xi:fallback/></root>")]
        [InlineData("<root " + XI + "><xi:include href=\"nothere.xml\"><xi:fallback/><xi:fallback/></xi:include></root>")]
        public void MalformedIncludesAreRejected(string xml)
        {
            // Cases in order: an unknown parse value, an include with neither href nor xpointer, a
            // fallback outside any include, and two fallbacks in one include.
            Assert.Throws<XmlException>(() => Load(xml));
        }

        [Fact]
        public void MissingResourceAndLoopAreErrors()
        {
            // The missing file is not covered by a fallback, so its load error is wrapped in a
            // message naming the URI.
            XmlException missing = Assert.Throws<XmlException>(() => Load("<root " + XI + "><xi:include href=\"nothere.xml\"/></root>"));
            Assert.Contains("nothere.xml", missing.Message);
            // ThrowsAny is needed because the loop error is a private subclass of XmlException,
            // which Assert.Throws would reject.
            XmlException loop = Assert.ThrowsAny<XmlException>(() => Load("<root " + XI + "><xi:include href=\"loop/a.xml\"/></root>"));
            Assert.Contains("loop", loop.Message);
        }
    }
}
