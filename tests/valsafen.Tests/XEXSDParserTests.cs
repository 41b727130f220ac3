/*
 * Checks how XEXSDParser rewrites an XSD into its own config document. Under the document element,
 * each global element and named complexType holds childs, which contain sequence and choice blocks
 * of element entries, along with attributes and keys, while named simpleTypes sit at the top
 * level. Parse loads a schema from the test data folder, and Config runs an XPath relative to the
 * result's document element. The tests cover block structure, attribute use and enumerations, type
 * references, ref resolution, keys, password elements, schemas split across files, recursion,
 * derivation and load failures.
 */
using System.Xml;
using valsafen.xml.editor;
using Xunit;

namespace valsafen.Tests
{
    public class XEXSDParserTests
    {
        /// <summary>
        /// Each test parses afresh, so no parser state carries over from one test to the next.
        /// </summary>
        private static XEXSDParser Parse(string file)
        {
            XEXSDParser parser = new XEXSDParser();
            parser.Parse(TestData.Path(file));
            return parser;
        }

        private static XmlElement Config(XEXSDParser parser, string xpath)
        {
            // Paths are relative to the document element, so element[@name='config'] addresses the
            // definition of the global element config.
            return (XmlElement)parser.ConfigXmlDocument.DocumentElement.SelectSingleNode(xpath);
        }

        [Fact]
        public void SequenceAndChoiceBlocks()
        {
            XEXSDParser parser = Parse("xsd/config.xsd");
            XmlNodeList blocks = Config(parser, "element[@name='config']/childs").ChildNodes;
            Assert.Equal("sequence", blocks[0].Name);
            // The sequence keeps the schema's order of elements: server, backup, note, use.
            Assert.Equal("server backup note use", string.Join(" ", Names(blocks[0])));

            // The sequence inside the choice is flattened into it; every branch element gets a
            // choice index and becomes optional.
            XmlElement choice = (XmlElement)blocks[1];
            Assert.Equal("choice", choice.Name);
            // The choice records in its own attributes that its branch was a sequence, that it
            // occurs at most once, and that it holds three elements.
            Assert.Equal("sequence", choice.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_TYPE));
            Assert.Equal("1", choice.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_MAX_OCCURS));
            Assert.Equal("3", choice.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHILD_COUNT));
            Assert.Equal("a b c", string.Join(" ", Names(choice)));
            foreach (XmlElement e in choice.SelectNodes("element"))
            {
                Assert.Equal("0", e.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX));
                Assert.Equal("0", e.GetAttribute("minOccurs"));
            }
            // maxOccurs is copied as written, including unbounded.
            Assert.Equal("unbounded", Config(parser, "element[@name='config']/childs/sequence/element[@name='server']").GetAttribute("maxOccurs"));
        }

        [Fact]
        public void AttributesWithUseDefaultAndEnumerations()
        {
            XEXSDParser parser = Parse("xsd/config.xsd");
            // use is copied from the attribute declaration.
            Assert.Equal("required", Config(parser, "element[@name='config']/attributes/attribute[@name='name']").GetAttribute("use"));
            // A named simpleType is recorded once at the top and referenced by name.
            Assert.Equal("ModeType", Config(parser, "element[@name='config']/attributes/attribute[@name='mode']").GetAttribute("simpleType"));
            Assert.Equal(2, parser.ConfigXmlDocument.SelectNodes("/schema/simpleType[@name='ModeType']/restriction/enumeration").Count);
            // An inline simpleType puts its restriction on the attribute itself.
            Assert.Equal(2, Config(parser, "element[@name='config']/attributes/attribute[@name='level']").SelectNodes("restriction/enumeration").Count);
            // Attributes of a named complexType sit under that type rather than under each element
            // using it, and default values are copied.
            Assert.Equal("22", Config(parser, "complexType[@name='ServerType']/attributes/attribute[@name='port']").GetAttribute("default"));
        }

        [Fact]
        public void NamedComplexTypeIsRecordedOnceAndReferencedByName()
        {
            XEXSDParser parser = Parse("xsd/config.xsd");
            Assert.Equal("ServerType", Config(parser, "element[@name='config']/childs/sequence/element[@name='server']").GetAttribute("complexType"));
            Assert.Equal("ServerType", Config(parser, "element[@name='config']/childs/sequence/element[@name='backup']").GetAttribute("complexType"));
            // server and backup both refer to ServerType, yet it is recorded only once.
            Assert.Single(parser.ConfigXmlDocument.SelectNodes("/schema/complexType[@name='ServerType']"));
            Assert.Equal(2, parser.ConfigXmlDocument.SelectNodes("/schema/complexType[@name='ServerType']/attributes/attribute").Count);
            // The named type keeps its own child sequence, here containing host.
            Assert.NotNull(Config(parser, "complexType[@name='ServerType']/childs/sequence/element[@name='host']"));
        }

        [Fact]
        public void RefElementTakesTheReferencedDefinition()
        {
            XmlElement note = Config(Parse("xsd/config.xsd"), "element[@name='config']/childs/sequence/element[@name='note']");
            Assert.Equal("string", note.GetAttribute("type"));
            Assert.Equal("0", note.GetAttribute("minOccurs"));
            // The ref has been replaced, so the entry carries the referenced element's type and a
            // minOccurs instead of the ref attribute.
            Assert.False(note.HasAttribute("ref"));
        }

        [Fact]
        public void KeysKeyrefsAndWildcardSelectors()
        {
            XEXSDParser parser = Parse("xsd/config.xsd");
            XmlElement keys = Config(parser, "element[@name='config']/keys");
            // Selector and field XPaths are copied from the key and keyref definitions; a keyref
            // is looked up by the key it refers to.
            Assert.Equal("server", ((XmlElement)keys.SelectSingleNode("key[@name='serverKey']/selector")).GetAttribute("xpath"));
            Assert.Equal("@id", ((XmlElement)keys.SelectSingleNode("key[@name='serverKey']/field")).GetAttribute("xpath"));
            Assert.Equal("@server", ((XmlElement)keys.SelectSingleNode("keyref[@refer='serverKey']/field")).GetAttribute("xpath"));
            // "config/*" is resolved into one selector per child element that has attributes.
            XmlNodeList selectors = keys.SelectNodes("key[@name='anyKey']/selector");
            Assert.Single(selectors);
            Assert.Equal("//use", ((XmlElement)selectors[0]).GetAttribute("xpath"));
        }

        [Fact]
        public void PasswordAnnotationAndRootComment()
        {
            XEXSDParser parser = Parse("xsd/config.xsd");
            // PasswordElements holds the names of the elements marked as passwords, here exactly
            // one.
            Assert.Equal(new object[] { "secret" }, parser.PasswordElements.ToArray());
            Assert.Equal("config", parser.Root.Attributes["name"].Value);
            // A schema without that marking leaves Root null instead of failing.
            Assert.Null(Parse("xsd/xs/main.xsd").Root);
        }

        [Theory]
        [InlineData("xsd/xs/main.xsd")]
        [InlineData("xsd/xsd/main.xsd")]
        [InlineData("xsd/import/main.xsd")]
        public void IncludedDefinitionsAreFoundWithEitherPrefix(string file)
        {
            XEXSDParser parser = Parse(file);
            // Each main.xsd defines item with ItemType, which comes from another file, and the
            // parse must record ItemType as a named complexType with its value attribute.
            Assert.Equal("ItemType", Config(parser, "element[@name='root']/childs/sequence/element[@name='item']").GetAttribute("complexType"));
            Assert.NotNull(Config(parser, "complexType[@name='ItemType']/attributes/attribute[@name='value']"));
        }

        [Fact]
        public void RecursiveRefEndsAndElementsAfterAnnotationOrAnyAreKept()
        {
            XmlElement folder = Config(Parse("xsd/structures.xsd"), "element[@name='folder']");
            // All three names must appear in schema order, including the ones that follow an
            // annotation or an any wildcard.
            Assert.Equal("label folder derived", string.Join(" ", Names(folder.SelectSingleNode("childs/sequence"))));
            // The ref is expanded once; inside that expansion it is recorded by name only.
            XmlElement inner = (XmlElement)folder.SelectSingleNode("childs/sequence/element[@name='folder']");
            Assert.Equal("label folder derived", string.Join(" ", Names(inner.SelectSingleNode("childs/sequence"))));
            Assert.Null(inner.SelectSingleNode("childs/sequence/element[@name='folder']/childs"));
        }

        [Fact]
        public void DerivedTypeHoldsTheBaseSequenceThenItsOwn()
        {
            XmlNodeList blocks = Config(Parse("xsd/structures.xsd"), "complexType[@name='DerivedType']/childs").ChildNodes;
            // The base type's sequence comes first as a block of its own, followed by the
            // extension's sequence.
            Assert.Equal(2, blocks.Count);
            Assert.Equal("sequence a", blocks[0].Name + " " + string.Join(" ", Names(blocks[0])));
            Assert.Equal("sequence b", blocks[1].Name + " " + string.Join(" ", Names(blocks[1])));
        }

        [Fact]
        public void UnreadableSchemaThrowsLoadException()
        {
            // Assert.Throws needs this exact type, so a malformed file and an absent file must
            // both surface as XEXSDParserLoadException rather than as an XmlException or
            // IOException.
            Assert.Throws<XEXSDParserLoadException>(() => Parse("xsd/broken.xsd"));
            Assert.Throws<XEXSDParserLoadException>(() => Parse("xsd/missing.xsd"));
        }

        private static string[] Names(XmlNode block)
        {
            // Only the block's direct element children are returned, in order; elements nested
            // deeper are left out.
            XmlNodeList elements = block.SelectNodes("element");
            string[] names = new string[elements.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = ((XmlElement)elements[i]).GetAttribute("name");
            return names;
        }
    }
}
