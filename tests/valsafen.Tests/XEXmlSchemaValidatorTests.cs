/*
 * Runs XEXmlSchemaValidator against the config.xsd test schema on documents built in memory.
 * ValidateXml returns the verdict. Failed and Error then describe the outcome, and PathOfLastNode
 * locates the offending element. A schema that cannot be read or compiled is reported through
 * Error instead of an exception.
 */
using System.Xml;
using valsafen.xml.editor;
using Xunit;

namespace valsafen.Tests
{
    public class XEXmlSchemaValidatorTests
    {
        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void ValidDocumentPasses()
        {
            XEXmlSchemaValidator validator = new XEXmlSchemaValidator();
            // Error is passed as the assertion message, so a failure shows the validator's own
            // text.
            Assert.True(validator.ValidateXml(Load("<config name='c' mode='fast'><server id='s1'><host>h</host></server><use server='s1'/><b>x</b><c>y</c></config>"), TestData.Path("xsd/config.xsd")), validator.Error);
            Assert.False(validator.Failed);
            Assert.Equal("", validator.Error);
        }

        [Fact]
        public void InvalidElementIsNamedAndLocated()
        {
            XEXmlSchemaValidator validator = new XEXmlSchemaValidator();
            bool ok = validator.ValidateXml(
                Load("<config name='c'><server id='s1'><host>h</host></server><server id='s2'><host>h</host><bad/></server><a>x</a></config>"),
                TestData.Path("xsd/config.xsd"));
            Assert.False(ok);
            Assert.StartsWith("Element \"bad\"", validator.Error);
            // One position per level from the document element down: config is 1, the second
            // server is 2, and bad is the second child of that server.
            Assert.Equal("1-2-2", validator.PathOfLastNode);
        }

        [Theory]
        [InlineData("xsd/invalid.xsd")]
        [InlineData("xsd/broken.xsd")]
        public void SchemaThatDoesNotLoadOrCompileIsReported(string schema)
        {
            XEXmlSchemaValidator validator = new XEXmlSchemaValidator();
            Assert.False(validator.ValidateXml(Load("<root/>"), TestData.Path(schema)));
            // A schema that parses but does not compile and one that is not well-formed give the
            // same message prefix, and ValidateXml returns false instead of throwing.
            Assert.StartsWith("Exception while reading schema file.", validator.Error);
        }
    }
}
