/*
 * Converts an XML Schema document into a simpler config XmlDocument. Its schema root holds element
 * entries, each with annotation, keys, childs and attributes containers and restriction facets,
 * plus shared complexType and simpleType entries for named types. Parse loads the schema, lets
 * Merge replace it when it has includes, then walks the top-level elements. CreateConfigNode
 * builds each entry; HandleComlpexType and HandleComplexTypeChilds turn sequences and choices into
 * sibling containers and call back into CreateConfigNode for child elements, while the other
 * Handle methods add attributes, restrictions, annotations and keys. Keys with a wildcard selector
 * are only recorded during the walk and completed by HandleKeySelectors once the config is whole.
 * All methods share the schema, prefix, namespace manager, config document and collected lists,
 * which Parse resets at its start.
 */
using valsafen.util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Collections;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Every handler reads and writes the same instance fields, so one parser can serve several
    /// schema files one after another, but two Parse calls running at once on the same instance
    /// would share that state.
    /// </summary>
    public class XEXSDParser
    {
        /// <summary>
        /// Names of the marker attributes this parser writes onto config entries. They are static
        /// and not readonly, so a change to any of them affects every instance and every config
        /// built afterwards.
        /// </summary>
        public static string ATTRIBUTE_NAME_VALSAFEN_TYPE = "valsafen_type";

        /// <summary>
        /// Occurrence bounds copied from a sequence onto a choice that sits directly inside it;
        /// each defaults to 1 when the sequence does not state it.
        /// </summary>
        public static string ATTRIBUTE_NAME_VALSAFEN_MIN_OCCURS = "valsafen_min_occurs";
        public static string ATTRIBUTE_NAME_VALSAFEN_MAX_OCCURS = "valsafen_max_occurs";

        /// <summary>
        /// Written on a choice container after a nested sequence is merged into it: the count of
        /// distinct element names, and per element an index and a next index.
        /// </summary>
        public static string ATTRIBUTE_NAME_VALSAFEN_CHILD_COUNT = "valsafen_child_count";
        public static string ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX = "valsafen_choice_index";
        public static string ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT = "valsafen_choice_index_next";

        /// <summary>
        /// Maps the schema prefix to the XSD namespace for every XPath query on the schema. Parse
        /// builds it twice, before and after Merge, because Merge may swap in a document with its
        /// own name table and prefix.
        /// </summary>
        XmlNamespaceManager _xnm = null;
        private String _xsdFile = null;
        /// <summary>
        /// The schema being read; Merge may replace it.
        /// </summary>
        private XmlDocument _xsdDoc = null;
        /// <summary>
        /// The config being built. Its root element is schema, and every node and attribute added
        /// to it is created by this document.
        /// </summary>
        private XmlDocument _configDoc = null;

        /// <summary>
        /// When set, Parse writes the schema and the config under _writeDir, using file names from
        /// GetXmlEditorFile.
        /// </summary>
        private bool _writeXsdToFile = false;
        private bool _writeConfigXmlToFile = false;

        /// <summary>
        /// Folder of the running assembly, used to resolve a relative _writeDir and as its fallback
        /// when _writeDir is empty.
        /// </summary>
        private String _currentDir = null;

        /// <summary>
        /// Values for the valsafen_type marker; the single member is written through ToString,
        /// which gives the text sequence.
        /// </summary>
        public enum VALSAFENTypeValues
        {
            sequence
        }

        
        public const String TYPE_NO_NAMESPACE_SCHEMA_LOCATION = "root_nospace";

        /// <summary>
        /// Only nodes in this namespace count as schema elements, and every qualified name below is
        /// built from its prefix in the loaded document.
        /// </summary>
        private String _schemaNamespaceURI = "http://www.w3.org/2001/XMLSchema";
        /// <summary>
        /// Prefix bound to the XSD namespace in the loaded document, for example xs.
        /// GetElementNameWithNamespace and GetElementNameWithoutNamespace add or strip it together
        /// with a colon.
        /// </summary>
        private String _schemaPrefixOfNamespace = "";

        /// <summary>
        /// Keys whose selector ends in a wildcard, collected during the walk and finished later by
        /// HandleKeySelectors.
        /// </summary>
        private ObservableCollection<XEXSDParserKeySelector> _keySelectors = null;
        /// <summary>
        /// Names of schema nodes whose annotation marks them as password fields, each recorded
        /// once.
        /// </summary>
        private ArrayList _passwordElements = null;
        // Names of the ref elements whose expansion is under way, so a recursive ref ends.
        private HashSet<String> _refsInExpansion = null;

        /// <summary>
        /// Output directory; Parse resolves a relative value against the assembly folder.
        /// </summary>
        private String _writeDir = "./config";

        public XEXSDParser()
        {
            Root = null;
            // Taking the folder of the assembly location keeps a relative write directory
            // independent of the process working directory.
            _currentDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Loads xsdFile and builds the config from it; the steps run in a fixed order because each
        /// needs the state left by the previous one. Load failures surface as
        /// XEXSDParserLoadException, and every other failure as a plain Exception with the same
        /// message and the original as inner exception.
        /// </summary>
        public void Parse(string xsdFile)
        {
            try
            {
                this._xsdFile = xsdFile;
                _xsdDoc = new XmlDocument();
                // With no resolver, loading does not fetch external resources such as DTDs or
                // entities referenced by the file.
                _xsdDoc.XmlResolver = null;
                try
                {
                    _xsdDoc.Load(_xsdFile);
                }
                catch (Exception ex)
                {
                    // Wrapping here lets callers tell a schema that could not be read apart from a
                    // failure during the conversion.
                    throw new XEXSDParserLoadException(ex.Message, ex);
                }


                // The lookup runs on the root element, so only a prefix declared there is found; a
                // schema declaring xmlns:xs for the XSD namespace yields xs.
                _schemaPrefixOfNamespace = _xsdDoc.DocumentElement.GetPrefixOfNamespace(_schemaNamespaceURI);
                // The collections and the config document are created fresh on each call, so
                // entries from an earlier Parse do not carry over into this one.
                _keySelectors = new ObservableCollection<XEXSDParserKeySelector>();
                _passwordElements = new ArrayList();
                _refsInExpansion = new HashSet<String>();

                _configDoc = new XmlDocument();
                // Top-level element entries and the shared complexType and simpleType entries are
                // all appended under this schema element.
                _configDoc.AppendChild(_configDoc.CreateElement("schema"));

                _xnm = new XmlNamespaceManager(_xsdDoc.NameTable);
                _xnm.AddNamespace(_schemaPrefixOfNamespace, _schemaNamespaceURI);

                // Merge may replace _xsdDoc with a normalized document when includes are present.
                // It must run before the description is built, so that included definitions can be
                // found. The normalized document may use another prefix, so the prefix and the
                // namespace manager are taken again from it.
                this.Merge();
                _schemaPrefixOfNamespace = _xsdDoc.DocumentElement.GetPrefixOfNamespace(_schemaNamespaceURI);
                _xnm = new XmlNamespaceManager(_xsdDoc.NameTable);
                _xnm.AddNamespace(_schemaPrefixOfNamespace, _schemaNamespaceURI);

                // CreateConfigDocument must finish before HandleKeySelectors, which searches the
                // complete config for the elements that a wildcard key refers to.
                this.CreateConfigDocument();
                this.HandleKeySelectors();

                // Resolving here, before either write, makes both output files land in the same
                // absolute folder.
                if (!String.IsNullOrEmpty(_writeDir) && !System.IO.Path.IsPathRooted(_writeDir))
                    _writeDir = System.IO.Path.Combine(_currentDir, _writeDir);

                if (_writeXsdToFile == true)
                    this.Write2File(_xsdDoc, this.GetXmlEditorFile("xsd", this._xsdFile));

                if (_writeConfigXmlToFile == true)
                {
                    // A missing output directory is created here, before the config is written.
                    if (System.IO.Directory.Exists(_writeDir) == false)
                        System.IO.Directory.CreateDirectory(_writeDir);

                    this.Write2File(_configDoc, this.GetXmlEditorFile("config", this._xsdFile));
                }
            }
            catch (XEXSDParserLoadException e)
            {
                // A load failure is wrapped once more in the same type, so callers can still catch
                // it by type; its inner exception is the one thrown above.
                throw new XEXSDParserLoadException(e.Message, e);
            }
            catch (Exception e)
            {
                // Any other failure, including those already wrapped by the handlers, becomes a
                // plain Exception carrying the same message.
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Serialises doc to file as UTF-8 text, overwriting any existing file; nothing is written
        /// when doc or file is null. The text passes through a StringWriter first. Errors from
        /// saving or writing reach the caller, while errors from closing are ignored.
        /// </summary>
        public void Write2File(XmlDocument doc, String file)
        {
            StreamWriter streamWriter = null;
            StringWriter stringWriter = null;
            try
            {
                if (doc != null && file != null)
                {
                    // The false argument truncates an existing file instead of appending, and
                    // Encoding.UTF8 writes a byte-order mark at the start.
                    streamWriter = new StreamWriter(file, false, System.Text.Encoding.UTF8);
                    stringWriter = new StringWriter();

                    doc.Save(stringWriter);
                    // A StringWriter reports UTF-16, so Save declares encoding="utf-16"; the
                    // replace makes the declaration match the UTF-8 bytes written. It changes
                    // every quoted utf-16 in the text, not only the one in the declaration.
                    streamWriter.Write(stringWriter.ToString().Replace("\"utf-16\"", "\"utf-8\""));
                }
            }
            finally
            {
                // Each writer is closed in its own try block, so a failure closing one still lets
                // the other be closed.
                if (stringWriter != null)
                {
                    try
                    {
                        stringWriter.Close();
                        stringWriter.Dispose();
                    }
                    catch (Exception) { }
                }

                if (streamWriter != null)
                {
                    try
                    {
                        streamWriter.Close();
                        streamWriter.Dispose();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Prints doc to the console with the same utf-16 to utf-8 declaration change as
        /// Write2File; a null doc prints nothing, and any exception is swallowed.
        /// </summary>
        public void Write2console(XmlDocument doc)
        {
            StringWriter stringWriter = null;

            try
            {
                if (doc != null)
                {
                    stringWriter = new StringWriter();

                    doc.Save(stringWriter);
                    Console.Write(stringWriter.ToString().Replace("\"utf-16\"", "\"utf-8\""));

                    stringWriter.Close();
                    stringWriter.Dispose();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds an output path under _writeDir from the schema file name. Example: origFile
        /// schemas/app.xsd gives xml.editor_app.xsd for range xsd and xml.editor_app.xsd.xml for
        /// range config; any range other than config gets no suffix. As a side effect, an empty or
        /// null _writeDir is set to the assembly folder.
        /// </summary>
        private String GetXmlEditorFile(String range, String origFile)
        {
            _writeDir = (_writeDir != null && _writeDir.Length > 0) ? _writeDir : _currentDir;
            String xmlEditorFileName = "xml.editor_" + System.IO.Path.GetFileName(origFile);

            if (range.Equals("config"))
                xmlEditorFileName += ".xml";

            return System.IO.Path.Combine(_writeDir, xmlEditorFileName);
        }

        /// <summary>
        /// Looks only for include elements directly under the schema root. When at least one
        /// exists, the schema is rebuilt from the file on disk by
        /// XsdSchemaNormalizer.NormalizeXmlSchema, and the result replaces _xsdDoc; with no include
        /// the loaded document is kept. Any failure is rethrown as a plain Exception.
        /// </summary>
        private void Merge()
        {
            try
            {
                XmlNodeList nodes = _xsdDoc.DocumentElement.SelectNodes("./" + GetElementNameWithNamespace("include"), _xnm);
                if (nodes != null && nodes.Count > 0)
                    _xsdDoc = XsdSchemaNormalizer.NormalizeXmlSchema(_xsdFile, new StringWriter());
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// The built config. The setter lets a caller replace it, and the next Parse replaces it
        /// again.
        /// </summary>
        public XmlDocument ConfigXmlDocument
        {
            get { return _configDoc; }
            set { _configDoc = value; }
        }

        /// <summary>
        /// Config entry of the top-level element that follows a root comment; null until such an
        /// element is found.
        /// </summary>
        public XmlNode Root { get; private set; }


        /// <summary>
        /// Only top-level xs:element children produce entries here; top-level complexType and
        /// simpleType definitions enter the config only when something refers to them. A comment
        /// whose lower-cased text contains root followed by a space marks the element right after
        /// it as Root. Example: a comment reading Root element placed before the element config
        /// makes the config entry the Root.
        /// </summary>
        private void CreateConfigDocument()
        {
            try
            {
                Boolean fileOrTypeModelRoot = false;

                foreach (XmlNode xsdNode in _xsdDoc.DocumentElement.ChildNodes)
                {
                    if (IsSchemaElement(xsdNode))
                    {
                        XmlNode tmpNode = CreateConfigNode(xsdNode, _configDoc.DocumentElement, null);

                        // The flag is cleared after every node, so the marking comment has to be
                        // the node directly before the element.
                        if (fileOrTypeModelRoot)
                            Root = tmpNode;

                        fileOrTypeModelRoot = false;
                    }
                    else
                    {
                        fileOrTypeModelRoot = false;
                        // Once Root is set, later comments are no longer checked, so the first
                        // marked element wins.
                        if (Root == null)
                        {
                            if (xsdNode.NodeType.Equals(XmlNodeType.Comment))
                                if (xsdNode.InnerText != null && xsdNode.InnerText.ToLower().IndexOf("root ") > -1)
                                    fileOrTypeModelRoot = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Fills one config element entry from a schema element and returns it. With configNode
        /// null, a new entry is created under configNodeParent; with a configNode given, as
        /// prepared for a ref, that entry is filled in place. A null xsdNode, or one without a
        /// name, adds nothing and returns configNode as passed, so an unresolved or recursive ref
        /// stays a name-only entry.
        /// </summary>
        private XmlNode CreateConfigNode(XmlNode xsdNode, XmlNode configNodeParent, XmlNode configNode)
        {
            try
            {
                XmlAttribute name = null;
                if (xsdNode != null)
                    name = xsdNode.Attributes["name"];

                if (configNode == null && name != null)
                {
                    configNode = CreateConfigElement();
                    configNode.Attributes.Append(CreateAttribute("name", name.Value));
                    configNodeParent.AppendChild(configNode);
                }

                if (name != null)
                {
                    XmlAttribute id = xsdNode.Attributes["id"];
                    XmlAttribute refElement = xsdNode.Attributes["ref"];
                    XmlAttribute type = xsdNode.Attributes["type"];
                    XmlAttribute deflt = xsdNode.Attributes["default"];
                    XmlAttribute fixedAttr = xsdNode.Attributes["fixed"];
                    XmlAttribute maxOccurs = xsdNode.Attributes["maxOccurs"];
                    XmlAttribute minOccurs = xsdNode.Attributes["minOccurs"];
                    XmlAttribute nillable = xsdNode.Attributes["nillable"];

                    // Each attribute is copied only when the entry lacks it, so values already
                    // copied from a referencing element, such as its minOccurs, win over those of
                    // the referenced definition.
                    if (id != null && configNode.Attributes[id.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(id.Name, id.Value));

                    if (deflt != null && configNode.Attributes[deflt.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(deflt.Name, deflt.Value));

                    if (fixedAttr != null && configNode.Attributes[fixedAttr.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(fixedAttr.Name, fixedAttr.Value));

                    if (maxOccurs != null && configNode.Attributes[maxOccurs.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(maxOccurs.Name, maxOccurs.Value));

                    if (minOccurs != null && configNode.Attributes[minOccurs.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(minOccurs.Name, minOccurs.Value));

                    if (nillable != null && configNode.Attributes[nillable.Name] == null)
                        configNode.Attributes.Append(CreateAttribute(nillable.Name, nillable.Value));

                    // Annotation and keys are handled before the containers are created, so they
                    // come first among the entry's children.
                    HandleAnnotation(xsdNode, configNode);

                    HandleKeys(xsdNode, configNode);

                    // The childs and attributes containers are created whenever they are absent,
                    // so every named entry has both, even when they stay empty.
                    XmlNode configNodeChildsNode = configNode.SelectSingleNode("./childs");
                    if (configNodeChildsNode == null)
                    {
                        configNodeChildsNode = _configDoc.CreateElement("childs");
                        configNode.AppendChild(configNodeChildsNode);
                    }

                    XmlNode configAttributesNode = configNode.SelectSingleNode("./attributes");
                    if (configAttributesNode == null)
                    {
                        configAttributesNode = _configDoc.CreateElement("attributes");
                        configNode.AppendChild(configAttributesNode);
                    }

                    // Only the first inline complexType is read, and it is expanded into this
                    // entry's own childs container.
                    XmlNode complexType = xsdNode.SelectSingleNode("./" + GetElementNameWithNamespace("complexType"), _xnm);
                    if (complexType != null)
                        HandleComlpexType(complexType, configNode, configNodeChildsNode, null);

                    HandleSimpleType(xsdNode, configNode);

                    // A type in the XSD namespace becomes a type attribute with the prefix
                    // stripped; for example, xs:int gives int. Any other type is looked up among
                    // top-level complexType definitions. When found, the entry only names it, and
                    // the definition is expanded once into a shared complexType entry under the
                    // config root.
                    if (type != null && type.Value != null)
                    {
                        if (type.Value.StartsWith(this._schemaPrefixOfNamespace + ":"))
                            configNode.Attributes.Append(CreateAttribute(type.Name, GetElementNameWithoutNamespace(type.Value)));
                        else
                        {
                            XmlNode predefinedComplexType = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("complexType") + "[@name='" + type.Value + "']", _xnm);
                            if (predefinedComplexType != null)
                            {
                                configNode.Attributes.Append(CreateAttribute("complexType", type.Value));
                                HandleComlpexType(predefinedComplexType, configNode, null, type.Value);
                            }
                        }
                    }
                }

                return configNode;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Expands a complexType in one of two modes. Inline mode has configNodeChildsNode given
        /// and elementName null: sequence and choice blocks go into the element's childs, and
        /// attributes onto the element. Named mode has configNodeChildsNode null and elementName
        /// set to the type name: it looks for a shared complexType entry under the config root and
        /// fills it only when it is created now. Because the entry is appended before its content
        /// is walked, a type that refers to itself stops at that lookup.
        /// </summary>
        private void HandleComlpexType(XmlNode xsdComplexType, XmlNode configNode, XmlNode configNodeChildsNode, string elementName)
        {
            try
            {
                Boolean configForComplexTypeAppended = true;

                XmlNode configNodeCT = null;
                if (configNodeChildsNode == null && elementName != null)
                {
                    configNodeCT = _configDoc.DocumentElement.SelectSingleNode("./complexType[@name='" + elementName + "']");
                    if (configNodeCT == null)
                    {
                        configNodeCT = _configDoc.CreateElement("complexType");
                        configNodeCT.Attributes.Append(CreateAttribute("name", elementName));
                        _configDoc.DocumentElement.AppendChild(configNodeCT);

                        configNodeChildsNode = _configDoc.CreateElement("childs");
                        configNodeCT.AppendChild(configNodeChildsNode);
                    }
                    else
                        configForComplexTypeAppended = false;
                }


                // Each kind is looked up once, so only the first sequence, choice, complexContent
                // and simpleContent child counts; one type may still yield both a sequence and a
                // choice block.
                XmlNode complexTypeSequence = xsdComplexType.SelectSingleNode("./" + GetElementNameWithNamespace("sequence"), _xnm);
                XmlNode complexTypeChoice = xsdComplexType.SelectSingleNode("./" + GetElementNameWithNamespace("choice"), _xnm);
                XmlNode complexTypeComplexContent = xsdComplexType.SelectSingleNode("./" + GetElementNameWithNamespace("complexContent"), _xnm);
                XmlNode complexTypeSimpleContent = xsdComplexType.SelectSingleNode("./" + GetElementNameWithNamespace("simpleContent"), _xnm);


                // The attributes and annotation of a named type go on its shared entry, once. An
                // inline type puts its attributes directly on the element.
                if (configNodeCT != null)
                {
                    if (configForComplexTypeAppended)
                    {
                        HandleAttributes(xsdComplexType, configNodeCT);
                        HandleAnnotation(xsdComplexType, configNodeCT);
                    }
                }
                else
                    HandleAttributes(xsdComplexType, configNode);


                // Skipped when the named entry already existed, because its childs container then
                // stays null and the blocks are not built a second time.
                if (complexTypeSequence != null && configNodeChildsNode != null)
                {
                    XmlNode tmpConfigNode = _configDoc.CreateElement("sequence");
                    // The sequence's own attributes, such as minOccurs and maxOccurs, are copied
                    // verbatim to the config block.
                    if (complexTypeSequence.Attributes != null)
                    {
                        for (int i = 0; i < complexTypeSequence.Attributes.Count; i++)
                            tmpConfigNode.Attributes.Append(CreateAttribute(
                                complexTypeSequence.Attributes[i].Name,
                                complexTypeSequence.Attributes[i].Value));
                    }

                    configNodeChildsNode.AppendChild(tmpConfigNode);

                    HandleComplexTypeChilds(complexTypeSequence, tmpConfigNode);
                }

                if (complexTypeChoice != null && configNodeChildsNode != null)
                {
                    XmlNode tmpConfigNode = _configDoc.CreateElement("choice");
                    if (complexTypeChoice.Attributes != null)
                    {
                        for (int i = 0; i < complexTypeChoice.Attributes.Count; i++)
                            tmpConfigNode.Attributes.Append(CreateAttribute(
                                complexTypeChoice.Attributes[i].Name, complexTypeChoice.Attributes[i].Value));
                    }

                    configNodeChildsNode.AppendChild(tmpConfigNode);

                    HandleComplexTypeChilds(complexTypeChoice, tmpConfigNode);
                }

                // complexContent is read only through its extension. The element gets a type or
                // complexType attribute for the base and receives the extension's own attributes.
                if (complexTypeComplexContent != null)
                {
                    XmlNode complexTypeComplexExtension = complexTypeComplexContent.SelectSingleNode("./" + GetElementNameWithNamespace("extension"), _xnm);

                    if (complexTypeComplexExtension != null)
                    {
                        XmlAttribute baseAttr = complexTypeComplexExtension.Attributes["base"];
                        if (baseAttr != null)
                        {
                            // A base from the XSD namespace becomes the element's type, with the
                            // prefix stripped.
                            if (baseAttr.Value != null && baseAttr.Value.StartsWith(this._schemaPrefixOfNamespace + ":"))
                                configNode.Attributes.Append(CreateAttribute("type", GetElementNameWithoutNamespace(baseAttr.Value)));
                            else
                            {
                                XmlNode predefinedComplexType = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("complexType") + "[@name='" + baseAttr.Value + "']", _xnm);
                                if (predefinedComplexType != null)
                                {
                                    // An element that already names its own type keeps that name;
                                    // only an element without one gets the base name.
                                    if (configNode.Attributes["complexType"] == null)
                                        configNode.Attributes.Append(CreateAttribute("complexType", baseAttr.Value));

                                    // The base is expanded into its shared entry, or found there
                                    // when that was already done.
                                    HandleComlpexType(predefinedComplexType, configNode, null, baseAttr.Value);

                                    HandleAttributes(complexTypeComplexExtension, configNode);
                                }

                                XmlNode complexTypeComplexContentSequence = complexTypeComplexExtension.SelectSingleNode("./" + GetElementNameWithNamespace("sequence"), _xnm);
                                if (complexTypeComplexContentSequence != null)
                                {
                                    // Base blocks are copied only when the element's named type
                                    // differs from the base, which happens while a derived named
                                    // type is expanded into its own shared entry. Example: element
                                    // item with type Derived, where Derived extends Base, gets
                                    // complexType Derived; the Derived entry's childs then receive
                                    // copies of the Base blocks ahead of Derived's own sequence.
                                    if (configNode.Attributes["complexType"] != null &&
                                        predefinedComplexType != null && predefinedComplexType.Attributes != null &&
                                        predefinedComplexType.Attributes["name"] != null &&
                                        configNodeChildsNode != null &&
                                        !configNode.Attributes["complexType"].Value.Equals(predefinedComplexType.Attributes["name"].Value))
                                    {
                                        XmlNode tmpNode = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("complexType") + "[@name='" + predefinedComplexType.Attributes["name"].Value + "']/*[1]", _xnm);

                                        // Each child of the base whose qualified name contains
                                        // choice or sequence gets a shallow copy: its attributes,
                                        // a valsafen_type marker, and its direct element children
                                        // with their attributes exactly as written in the schema.
                                        // Deeper nesting inside those blocks is not copied.
                                        tmpNode = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("complexType") + "[@name='" + predefinedComplexType.Attributes["name"].Value + "']", _xnm);
                                        if (tmpNode != null)
                                        {
                                            foreach (XmlNode cnNodeChild in tmpNode.ChildNodes)
                                            {
                                                if (cnNodeChild.Name.Contains("choice") || cnNodeChild.Name.Contains("sequence"))
                                                {
                                                    XmlElement configNodeSeqOrChoice = _configDoc.CreateElement(cnNodeChild.LocalName);
                                                    for (int i = 0; i < cnNodeChild.Attributes.Count; i++)
                                                        configNodeSeqOrChoice.Attributes.Append(CreateAttribute(cnNodeChild.Attributes[i].Name, cnNodeChild.Attributes[i].Value));

                                                    configNodeSeqOrChoice.Attributes.Append(CreateAttribute(ATTRIBUTE_NAME_VALSAFEN_TYPE, VALSAFENTypeValues.sequence.ToString()));

                                                    foreach (XmlNode cnNodeChildchild in cnNodeChild)
                                                    {
                                                        if (cnNodeChildchild.Name.Contains("element"))
                                                        {
                                                            XmlElement configNodeTmp = _configDoc.CreateElement("element");
                                                            for (int i = 0; i < cnNodeChildchild.Attributes.Count; i++)
                                                                configNodeTmp.Attributes.Append(CreateAttribute(cnNodeChildchild.Attributes[i].Name, cnNodeChildchild.Attributes[i].Value));

                                                            configNodeSeqOrChoice.AppendChild(configNodeTmp);
                                                        }
                                                    }

                                                    configNodeChildsNode.AppendChild(configNodeSeqOrChoice);
                                                }
                                            }
                                        }
                                    }

                                    if (configNodeChildsNode != null)
                                    {
                                        // The extension's own sequence is added only when childs
                                        // holds no sequence of its own yet; the base type's blocks
                                        // copied above, marked with valsafen_type, come before it.
                                        XmlNode configSequence = configNodeChildsNode.SelectSingleNode("./sequence[not(@" + ATTRIBUTE_NAME_VALSAFEN_TYPE + ")]");
                                        if (configSequence == null)
                                        {
                                            configSequence = _configDoc.CreateElement("sequence");
                                            if (complexTypeComplexContentSequence.Attributes != null)
                                            {
                                                for (int i = 0; i < complexTypeComplexContentSequence.Attributes.Count; i++)
                                                    configSequence.Attributes.Append(CreateAttribute(complexTypeComplexContentSequence.Attributes[i].Name, complexTypeComplexContentSequence.Attributes[i].Value));
                                            }

                                            configNodeChildsNode.AppendChild(configSequence);

                                            // Unlike the base copies, the extension's sequence is
                                            // walked fully, so refs and nested blocks are
                                            // resolved.
                                            HandleComplexTypeChilds(complexTypeComplexContentSequence, configSequence);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Takes effect only when the element does not hold an annotation yet.
                    HandleAnnotation(complexTypeComplexContent, configNode);
                }

                // simpleContent gives the element a value type and attributes, but no child
                // blocks.
                if (complexTypeSimpleContent != null)
                {
                    XmlNode complexTypeSimpleExtension = complexTypeSimpleContent.SelectSingleNode("./" + GetElementNameWithNamespace("extension"), _xnm);

                    if (complexTypeSimpleExtension != null)
                    {
                        XmlAttribute baseAttr = complexTypeSimpleExtension.Attributes["base"];
                        if (baseAttr != null && baseAttr.Value != null)
                        {
                            if (baseAttr.Value.StartsWith(this._schemaPrefixOfNamespace + ":"))
                                configNode.Attributes.Append(CreateAttribute("type", GetElementNameWithoutNamespace(baseAttr.Value)));
                            else
                            {
                                // A base naming a top-level simpleType puts that type's
                                // restriction directly on the element; a base that is neither from
                                // the XSD namespace nor a known simpleType adds no type.
                                XmlNode predefinedSimpleType = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("simpleType") + "[@name='" + baseAttr.Value + "']", _xnm);
                                if (predefinedSimpleType != null)
                                {
                                    HandleRestriction(predefinedSimpleType, configNode, true);
                                }
                            }
                        }

                        // Attributes are taken from the extension even when it has no base
                        // attribute.
                        HandleAttributes(complexTypeSimpleExtension, configNode);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Only an inline simpleType child of the element is read, and only its restriction is
        /// copied onto the entry.
        /// </summary>
        private void HandleSimpleType(XmlNode xsdNode, XmlNode configNode)
        {
            try
            {
                XmlNode simpleType = xsdNode.SelectSingleNode("./" + GetElementNameWithNamespace("simpleType"), _xnm);

                if (simpleType != null)
                {
                    HandleRestriction(simpleType, configNode, true);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Converts the attribute declarations directly under xsdNode into attribute entries inside
        /// configNode's attributes container. It is called with a complexType or an extension as
        /// xsdNode, and the container is created when missing.
        /// </summary>
        private void HandleAttributes(XmlNode xsdNode, XmlNode configNode)
        {
            XmlNodeList xsdAttributes = null;
            XmlNode configAttributesNode = null;
            try
            {
                xsdAttributes = xsdNode.SelectNodes("./" + GetElementNameWithNamespace("attribute"), _xnm);

                // SelectNodes returns a list even when nothing matches, so the container is
                // created on every call.
                if (xsdAttributes != null)
                {
                    configAttributesNode = configNode.SelectSingleNode("./attributes");
                    if (configAttributesNode == null)
                    {
                        configAttributesNode = _configDoc.CreateElement("attributes");
                        configNode.AppendChild(configAttributesNode);
                    }

                    for (int i = 0; i < xsdAttributes.Count; i++)
                    {
                        XmlNode xsdAttribute = xsdAttributes[i];
                        XmlNode simpleType = xsdAttribute.SelectSingleNode("./" + GetElementNameWithNamespace("simpleType"), _xnm);

                        XmlNode tmpConfigNode = _configDoc.CreateElement("attribute");
                        for (int j = 0; j < xsdAttribute.Attributes.Count; j++)
                        {
                            // The attribute named type is matched without regard to case.
                            if (xsdAttribute.Attributes[j].Name.ToLower().Equals("type"))
                            {
                                if (xsdAttribute.Attributes[j].Value.StartsWith(this._schemaPrefixOfNamespace + ":"))
                                    tmpConfigNode.Attributes.Append(CreateAttribute("type", GetElementNameWithoutNamespace(xsdAttribute.Attributes[j].Value)));
                                else
                                {
                                    // A type naming a top-level simpleType is converted once into
                                    // a shared simpleType entry under the config root and found by
                                    // name on later uses; the attribute entry only names it
                                    // through a simpleType attribute. A type that is neither from
                                    // the XSD namespace nor a known simpleType leaves the entry
                                    // without a type.
                                    XmlNode predefinedSimpleType = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("simpleType") + "[@name='" + xsdAttribute.Attributes[j].Value + "']", _xnm);
                                    if (predefinedSimpleType != null)
                                    {
                                        XmlNode preconfigSimpleType = _configDoc.DocumentElement.SelectSingleNode("./simpleType[@name='" + xsdAttribute.Attributes[j].Value + "']");
                                        if (preconfigSimpleType == null)
                                        {
                                            preconfigSimpleType = _configDoc.CreateElement("simpleType");
                                            preconfigSimpleType.Attributes.Append(CreateAttribute("name", xsdAttribute.Attributes[j].Value));
                                            _configDoc.DocumentElement.AppendChild(preconfigSimpleType);

                                            HandleRestriction(predefinedSimpleType, preconfigSimpleType, true);
                                        }

                                        tmpConfigNode.Attributes.Append(CreateAttribute("simpleType", xsdAttribute.Attributes[j].Value));
                                    }
                                }
                            }
                            else
                            {
                                // All other attributes, such as name, use or default, are copied
                                // verbatim.
                                string attrName = xsdAttribute.Attributes[j].Name;
                                if (tmpConfigNode.Attributes[attrName] == null)
                                    tmpConfigNode.Attributes.Append(CreateAttribute(attrName, xsdAttribute.Attributes[j].Value));
                            }
                        }

                        configAttributesNode.AppendChild(tmpConfigNode);

                        // A password marker in this declaration's annotation adds the attribute's
                        // name to the password list.
                        HandleAnnotation(xsdAttribute, tmpConfigNode);

                        // An inline simpleType adds its restriction facets under the attribute
                        // entry.
                        if (simpleType != null)
                        {
                            HandleRestriction(simpleType, tmpConfigNode, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Copies the first restriction directly under xsdNode into a restriction entry appended to
        /// configNode: its base with the prefix stripped, and each facet element with its
        /// attributes, whose values also lose the prefix. Example: xs:restriction with base
        /// xs:string holding xs:maxLength with value 10 becomes restriction with base string
        /// holding maxLength with value 10. Only facet attributes are kept, not children of a
        /// facet.
        /// </summary>
        private void HandleRestriction(XmlNode xsdNode, XmlNode configNode, bool isSimpleType)
        {
            try
            {
                XmlNode xsdRestriction = xsdNode.SelectSingleNode("./" + GetElementNameWithNamespace("restriction"), _xnm);

                if (xsdRestriction != null)
                {
                    XmlNode configRestriction = _configDoc.CreateElement("restriction");
                    if (xsdRestriction.Attributes["base"] != null)
                        configRestriction.Attributes.Append(CreateAttribute("base", GetElementNameWithoutNamespace(xsdRestriction.Attributes["base"].Value)));

                    configNode.AppendChild(configRestriction);

                    foreach (XmlNode childNode in xsdRestriction.ChildNodes)
                    {
                        if (childNode is XmlElement)
                        {
                            XmlNode tmpConfigNode = _configDoc.CreateElement(GetElementNameWithoutNamespace(childNode.Name));

                            for (int i = 0; i < childNode.Attributes.Count; i++)
                                tmpConfigNode.Attributes.Append(CreateAttribute(childNode.Attributes[i].Name, GetElementNameWithoutNamespace(childNode.Attributes[i].Value)));

                            configRestriction.AppendChild(tmpConfigNode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Completes each key recorded with a wildcard selector by searching the finished config.
        /// That is why it runs after CreateConfigDocument, once the key's field entries have been
        /// appended. The first field's xpath text becomes a predicate on attribute entries of
        /// elements in any block of the childs container of every element entry named after the
        /// key's parent. Each match adds one selector whose xpath is // followed by the name of the
        /// element that owns the attribute.
        /// </summary>
        private void HandleKeySelectors()
        {
            if (_keySelectors == null || _configDoc == null || _configDoc.DocumentElement == null)
                return;

            foreach (XEXSDParserKeySelector keyselector in _keySelectors)
            {
                XmlNodeList fields = keyselector.Config.SelectNodes("./field");
                if (fields != null)
                {
                    string xpath = "//element[@name='" + keyselector.ParentElement + "']/childs/*/element/attributes/attribute[" + fields.Item(0).Attributes["xpath"].Value + "]";
                    XmlNodeList matchedNodes = _configDoc.DocumentElement.SelectNodes(xpath);
                    if (matchedNodes != null)
                    {
                        foreach (XmlNode matchedNode in matchedNodes)
                        {
                            // The match is an attribute entry: its parent is the attributes
                            // container and its grandparent is the element entry.
                            XmlNode parentNode = matchedNode.ParentNode.ParentNode;

                            XmlNode selector = _configDoc.CreateElement("selector");
                            string tmpXPath = "//" + parentNode.Attributes["name"].Value;
                            selector.Attributes.Append(CreateAttribute("xpath", tmpXPath));
                            keyselector.Config.AppendChild(selector);
                        }
                    }
                }
            }
        }

        private void HandleKeysChilds(XmlNode configKey, string xpath)
        {
            int lastIndex = xpath.LastIndexOf('/');
            // A bare "*" selects the children of the element that holds the key.
            string subxpath = lastIndex < 0 ? configKey.ParentNode.ParentNode.Attributes["name"].Value : xpath.Substring(0, lastIndex);
            lastIndex = subxpath.LastIndexOf('/');
            // When no slash is left, lastIndex is -1 and the whole remaining text is kept.
            string parentElement = subxpath.Substring(lastIndex + 1);

            this._keySelectors.Add(new XEXSDParserKeySelector(configKey, parentElement));
        }

        /// <summary>
        /// Copies the key and keyref definitions directly under the schema element into a keys
        /// container, which is created for every named entry even when empty. Selector and field
        /// entries keep their xpath text unchanged, except that a key selector ending in * is not
        /// copied but handed to HandleKeysChilds. The name, refer and xpath attributes are read
        /// without checks, so each key, keyref, selector and field needs them.
        /// </summary>
        private void HandleKeys(XmlNode xsdNode, XmlNode configNode)
        {
            try
            {
                XmlNode configKeysNode = configNode.SelectSingleNode("./keys");
                if (configKeysNode == null)
                {
                    configKeysNode = _configDoc.CreateElement("keys");
                    configNode.AppendChild(configKeysNode);
                }

                XmlNodeList xsdKeys = xsdNode.SelectNodes("./" + GetElementNameWithNamespace("key"), _xnm);
                if (xsdKeys != null)
                {
                    foreach (XmlNode xsdKey in xsdKeys)
                    {
                        XmlNode configKey = _configDoc.CreateElement("key");
                        configKey.Attributes.Append(CreateAttribute("name", xsdKey.Attributes["name"].Value));
                        configKeysNode.AppendChild(configKey);

                        foreach (XmlNode childNode in xsdKey.ChildNodes)
                        {
                            if (childNode is XmlElement)
                            {
                                string tmpName = GetElementNameWithoutNamespace(childNode.Name);
                                string xpath = childNode.Attributes["xpath"].Value;

                                // Selector and field children are handled in schema order, so a
                                // wildcard key is recorded before its field entries are appended
                                // to the same configKey.
                                if (tmpName.Equals("selector") && xpath.EndsWith("*"))
                                    this.HandleKeysChilds(configKey, xpath);
                                else
                                {
                                    XmlNode tmpNode = _configDoc.CreateElement(tmpName);
                                    tmpNode.Attributes.Append(CreateAttribute("xpath", xpath));
                                    configKey.AppendChild(tmpNode);
                                }
                            }
                        }
                    }
                }

                xsdKeys = xsdNode.SelectNodes("./" + GetElementNameWithNamespace("keyref"), _xnm);
                if (xsdKeys != null)
                {
                    foreach (XmlNode xsdKey in xsdKeys)
                    {
                        XmlNode configKeyRef = _configDoc.CreateElement("keyref");
                        configKeyRef.Attributes.Append(CreateAttribute("name", xsdKey.Attributes["name"].Value));
                        // refer is copied as written, including any prefix.
                        configKeyRef.Attributes.Append(CreateAttribute("refer", xsdKey.Attributes["refer"].Value));
                        configKeysNode.AppendChild(configKeyRef);

                        foreach (XmlNode childNode in xsdKey.ChildNodes)
                        {
                            if (childNode is XmlElement)
                            {
                                XmlNode tmpNode = _configDoc.CreateElement(GetElementNameWithoutNamespace(childNode.Name));
                                tmpNode.Attributes.Append(CreateAttribute("xpath", childNode.Attributes["xpath"].Value));

                                configKeyRef.AppendChild(tmpNode);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Copies the first annotation under xsdNode onto configNode unless configNode already has
        /// one, so the first annotation to reach a config node wins; an element's own annotation
        /// therefore beats one from its complexContent. Each documentation or appinfo child becomes
        /// an element with the same local name, xml:lang becomes lang, and the child's content is
        /// imported into the config document.
        /// </summary>
        private void HandleAnnotation(XmlNode xsdNode, XmlNode configNode)
        {
            try
            {
                XmlNode annotation = xsdNode.SelectSingleNode("./" + GetElementNameWithNamespace("annotation"), _xnm);

                if (annotation != null)
                {
                    if (configNode.SelectSingleNode("./annotation") == null)
                    {
                        XmlNode configAnnotationNode = _configDoc.CreateElement("annotation");
                        configNode.AppendChild(configAnnotationNode);

                        foreach (XmlNode childNode in annotation.ChildNodes)
                        {
                            if (childNode is XmlElement)
                            {
                                XmlNode tmpConfigNode = _configDoc.CreateElement(GetElementNameWithoutNamespace(childNode.Name));
                                if (childNode.Attributes["xml:lang"] != null)
                                    tmpConfigNode.Attributes.Append(CreateAttribute("lang", childNode.Attributes["xml:lang"].Value));

                                if (childNode.HasChildNodes == true)
                                {
                                    foreach (XmlNode tmpNode in childNode.ChildNodes)
                                    {
                                        // ImportNode with deep set to true copies the node and its
                                        // subtree into the config document; a node owned by the
                                        // schema document cannot be appended there directly.
                                        tmpConfigNode.AppendChild(_configDoc.ImportNode(tmpNode, true));

                                        // An XmlEditor element, matched by its exact unprefixed
                                        // name, whose type is password marks xsdNode's name as a
                                        // password field. Nodes without a name, such as a
                                        // complexContent, are not recorded.
                                        if (tmpNode.Name.Equals("XmlEditor") &&
                                            tmpNode.Attributes != null && tmpNode.Attributes["type"] != null &&
                                            tmpNode.Attributes["type"].Value.Equals("password"))
                                        {
                                            if (xsdNode.Attributes["name"] != null && !_passwordElements.Contains(xsdNode.Attributes["name"].Value))
                                                _passwordElements.Add(xsdNode.Attributes["name"].Value);
                                        }
                                    }
                                }

                                configAnnotationNode.AppendChild(tmpConfigNode);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Returns the nearest earlier sibling that is an element, skipping comments, text and
        /// other node kinds, or null when there is none. Each skipped sibling adds one level of
        /// recursion.
        /// </summary>
        private XmlNode GetPreviousSibling(XmlNode node)
        {
            try
            {
                if (node == null || node.PreviousSibling == null)
                    return null;

                if (node.PreviousSibling is XmlElement)
                    return node.PreviousSibling;

                return GetPreviousSibling(node.PreviousSibling);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Walks the children of a sequence or choice and fills the config container configNode.
        /// Nested XSD blocks do not nest in the config: each becomes a new container beside the
        /// current one, and the local configNode moves to it. Example: a sequence holding element
        /// a, a choice of b and c, then element d gives three sibling blocks in childs: a sequence
        /// with a, a choice with b and c, and a new sequence with d. A sequence inside a choice
        /// instead merges its elements into the choice container.
        /// </summary>
        private void HandleComplexTypeChilds(XmlNode xsdNode, XmlNode configNode)
        {
            try
            {
                foreach (XmlNode childNode in xsdNode.ChildNodes)
                {
                    if (!(childNode is XmlComment))
                    {
                        XmlNode complexTypeChild = childNode;
                        // Looked up before the element is handled, because it decides which
                        // container the element joins.
                        XmlNode childPreviousSibling = GetPreviousSibling(childNode);

                        XmlAttribute refAttr = complexTypeChild.Attributes["ref"];

                        if (childNode.Name.Equals(GetElementNameWithNamespace("element")))
                        {
                            XmlNode refXmlElement = null;
                            bool refExpanding = false;
                            if (refAttr != null)
                            {
                                // A ref is resolved to the top-level element of that name so that
                                // its definition is expanded. The attributes on the referencing
                                // element, such as minOccurs and maxOccurs, are copied onto the
                                // config element; ref itself is not copied. A ref met again inside
                                // its own expansion is recorded by name only.
                                complexTypeChild = _xsdDoc.DocumentElement.SelectSingleNode("./" + GetElementNameWithNamespace("element") + "[@name='" + refAttr.Value + "']", _xnm);
                                // Add returns false when the name is already being expanded
                                // further up this path. Example: element a holds ref b, and b
                                // holds ref b again; the inner b is recorded by name only.
                                refExpanding = _refsInExpansion.Add(refAttr.Value);
                                if (!refExpanding)
                                    complexTypeChild = null;

                                refXmlElement = CreateConfigElement();
                                refXmlElement.Attributes.Append(CreateAttribute("name", refAttr.Value));

                                for (int i = 0; i < childNode.Attributes.Count; i++)
                                {
                                    if (!(childNode.Attributes[i].Name.Equals("ref")))
                                        refXmlElement.Attributes.Append(CreateAttribute(childNode.Attributes[i].Name, childNode.Attributes[i].Value));
                                }
                            }

                            // An element preceded by anything but a sequence or choice, such as
                            // another element, an annotation, a wildcard or nothing, stays in the
                            // current config container. An element that follows a sequence or
                            // choice starts a new container named after the XSD parent, added
                            // beside the current one. Later siblings then go into that new
                            // container.
                            if (childPreviousSibling == null || !(childPreviousSibling.Name.Equals(GetElementNameWithNamespace("sequence")) ||
                                                                  childPreviousSibling.Name.Equals(GetElementNameWithNamespace("choice"))))
                            {
                                // An element with neither name nor ref creates nothing, because
                                // CreateConfigNode returns null for it without appending.
                                if (refXmlElement == null)
                                    CreateConfigNode(complexTypeChild, configNode, null);
                                else
                                {
                                    configNode.AppendChild(refXmlElement);
                                    CreateConfigNode(complexTypeChild, configNode, refXmlElement);
                                }
                            }
                            else if (childPreviousSibling.Name.Equals(GetElementNameWithNamespace("sequence")) ||
                                     childPreviousSibling.Name.Equals(GetElementNameWithNamespace("choice")))
                            {
                                XmlNode tmpConfigNode = _configDoc.CreateElement(GetElementNameWithoutNamespace(childPreviousSibling.ParentNode.Name));

                                if (childPreviousSibling.ParentNode.Attributes != null)
                                {
                                    for (int i = 0; i < childPreviousSibling.ParentNode.Attributes.Count; i++)
                                        tmpConfigNode.Attributes.Append(CreateAttribute(childPreviousSibling.ParentNode.Attributes[i].Name, childPreviousSibling.ParentNode.Attributes[i].Value));
                                }

                                // The new container becomes a sibling of the current one inside
                                // the same childs container, not a child of it.
                                configNode.ParentNode.AppendChild(tmpConfigNode);

                                if (refXmlElement == null)
                                    CreateConfigNode(complexTypeChild, tmpConfigNode, null);
                                else
                                {
                                    tmpConfigNode.AppendChild(refXmlElement);
                                    CreateConfigNode(complexTypeChild, tmpConfigNode, refXmlElement);
                                }


                                // Only this call's variable moves, so the caller's container stays
                                // as it was.
                                configNode = tmpConfigNode;
                            }
                            // The name is released after its expansion, so the same ref can be
                            // expanded again elsewhere; the guard covers only the current path.
                            if (refExpanding)
                                _refsInExpansion.Remove(refAttr.Value);
                        }
                        else if (childNode.Name.Equals(GetElementNameWithNamespace("sequence")) ||
                                 childNode.Name.Equals(GetElementNameWithNamespace("choice")))
                        {
                            // tmpNode is attached only in the general case further down; for a
                            // sequence inside a choice it is never appended.
                            XmlNode tmpNode = _configDoc.CreateElement(GetElementNameWithoutNamespace(childNode.Name));
                            if (childNode.Attributes != null)
                            {
                                for (int i = 0; i < childNode.Attributes.Count; i++)
                                    tmpNode.Attributes.Append(CreateAttribute(childNode.Attributes[i].Name, childNode.Attributes[i].Value));
                            }

                            // A choice directly inside a sequence is tagged with the enclosing
                            // sequence's occurrence bounds. These default to 1 when absent,
                            // following the XSD defaults. If the choice itself holds a sequence,
                            // it is also marked with valsafen_type=sequence.
                            if (xsdNode.Name.Equals(GetElementNameWithNamespace("sequence")) &&
                                childNode.Name.Equals(GetElementNameWithNamespace("choice")))
                            {
                                bool addSequenceReq = false;

                                try
                                {
                                    // Only direct sequence children count, and a failure while
                                    // checking is treated as if one had been found.
                                    if (childNode.HasChildNodes)
                                        foreach (XmlNode childchildNode in childNode.ChildNodes)
                                            if (childchildNode.Name.Equals(GetElementNameWithNamespace("sequence")))
                                            {
                                                addSequenceReq = true;
                                                break;
                                            }
                                }
                                catch (Exception) 
                                {
                                    addSequenceReq = true;
                                }

                                if (addSequenceReq == true)
                                    tmpNode.Attributes.Append(CreateAttribute(
                                        XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_TYPE, XEXSDParser.VALSAFENTypeValues.sequence.ToString()));

                                XmlAttribute attrMinOccurs = xsdNode.Attributes["minOccurs"];
                                XmlAttribute attrMaxOccurs = xsdNode.Attributes["maxOccurs"];

                                tmpNode.Attributes.Append(CreateAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_MIN_OCCURS, (attrMinOccurs == null ? "1" : attrMinOccurs.Value)));
                                tmpNode.Attributes.Append(CreateAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_MAX_OCCURS, (attrMaxOccurs == null ? "1" : attrMaxOccurs.Value)));
                            }

                            if (xsdNode.Name.Equals(GetElementNameWithNamespace("choice")) &&
                                childNode.Name.Equals(GetElementNameWithNamespace("sequence")))
                            {
                                // The sequence's elements go straight into the current choice
                                // container, so each later sequence in the same choice adds to the
                                // same container.
                                HandleComplexTypeChilds(childNode, configNode);


                                // Flattens a sequence nested in a choice into the parent config
                                // node, then marks each distinct element with a choice index. When
                                // a name appears again, the later copy is removed and the first
                                // copy gets valsafen_choice_index_next set to its own index plus
                                // one. Example: the first copy with index 2 gets next = 3.
                                XmlNodeList elementConfigNodes = configNode.SelectNodes("./element");
                                Dictionary<string, XmlNode> handledNames = new Dictionary<string, XmlNode>();
                                Dictionary<string, XmlNode> remainingNames = new Dictionary<string, XmlNode>();
                                // choiceIndex is not incremented per element. It is read from the
                                // index stored on each element, and once a stored next index has
                                // been met, every later first-seen element takes that value.
                                // Example: when element x already carries next 1, an element
                                // without an index listed after x gets index 1.
                                long choiceIndex = 0L;
                                long choiceIndexNext = 0L;

                                if (elementConfigNodes != null)
                                {
                                    foreach (XmlNode elementConfigNode in elementConfigNodes)
                                    {
                                        if (elementConfigNode.Attributes != null && elementConfigNode.Attributes["name"] != null)
                                        {
                                            String nameAttrValue = elementConfigNode.Attributes["name"].Value;

                                            if (elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT] != null)
                                            {
                                                choiceIndexNext = long.Parse(elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT].Value);
                                            }

                                            if (elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX] != null)
                                            {
                                                choiceIndex = long.Parse(elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX].Value);
                                            }


                                            // A repeated name is set aside for removal, so the
                                            // first copy in document order is the one kept.
                                            if (handledNames.ContainsKey(nameAttrValue))
                                            {
                                                remainingNames.Add(nameAttrValue, elementConfigNode);
                                            }
                                            else
                                            {
                                                if (choiceIndexNext > 0)
                                                {
                                                    choiceIndex = choiceIndexNext;
                                                }


                                                if (elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX] == null)
                                                    elementConfigNode.Attributes.Append(CreateAttribute(ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX, choiceIndex.ToString()));

                                                // Every alternative becomes optional through a
                                                // default minOccurs of 0, while an explicit
                                                // minOccurs is kept.
                                                if (elementConfigNode.Attributes["minOccurs"] == null)
                                                    elementConfigNode.Attributes.Append(CreateAttribute("minOccurs", "0"));

                                                handledNames.Add(nameAttrValue, elementConfigNode);
                                            }
                                        }
                                    }
                                }

                                foreach (KeyValuePair<string, XmlNode> pair in remainingNames)
                                {
                                    if (handledNames.ContainsKey(pair.Key))
                                    {
                                        XmlNode elementConfigNode = handledNames[pair.Key];
                                        long parentChoiceIndex = (elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX] == null ? 0L : long.Parse(elementConfigNode.Attributes[ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX].Value));
                                        elementConfigNode.Attributes.Append(CreateAttribute(ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT, (parentChoiceIndex + 1).ToString()));
                                    }

                                    configNode.RemoveChild(pair.Value);
                                }

                                // Counts the distinct names left in the container, formatted with
                                // the invariant culture; Append replaces the value written by an
                                // earlier pass over the same choice.
                                configNode.Attributes.Append(CreateAttribute(ATTRIBUTE_NAME_VALSAFEN_CHILD_COUNT, handledNames.Count.ToString(CultureInfo.InvariantCulture)));
                            }
                            else
                            {
                                // Any other nested block becomes a sibling container, is filled by
                                // the recursive call, and then receives the elements of the
                                // following siblings.
                                configNode.ParentNode.AppendChild(tmpNode);

                                HandleComplexTypeChilds(childNode, tmpNode);

                                configNode = tmpNode;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Every entry for a schema element, ref entries included, is an unqualified element node
        /// of the config document.
        /// </summary>
        private XmlNode CreateConfigElement()
        {
            return _configDoc.CreateElement("element");
        }

        /// <summary>
        /// Attributes are created by the config document because XmlAttributeCollection.Append
        /// throws for an attribute owned by another document. Appending one whose name is already
        /// present replaces the old attribute.
        /// </summary>
        private XmlAttribute CreateAttribute(string attrName, string attrValue)
        {
            XmlAttribute attribute = _configDoc.CreateAttribute(attrName);
            attribute.Value = attrValue;
            return attribute;
        }

        /// <summary>
        /// Example: with prefix xs, sequence becomes xs:sequence. Name comparisons against this
        /// result only match nodes written with the root's prefix.
        /// </summary>
        private String GetElementNameWithNamespace(String name)
        {
            return this._schemaPrefixOfNamespace + ":" + name;
        }

        /// <summary>
        /// Removes every occurrence of prefix plus colon, not only a leading one, and returns text
        /// without it unchanged. Example: xs:string gives string.
        /// </summary>
        private String GetElementNameWithoutNamespace(String name)
        {
            return name.Replace(this._schemaPrefixOfNamespace + ":", "");
        }

        /// <summary>
        /// True only for nodes in the XSD namespace whose qualified name is the prefix plus
        /// element, so top-level complexType, simpleType, include and comment nodes are skipped.
        /// </summary>
        private bool IsSchemaElement(XmlNode node)
        {
            if (node.NamespaceURI.Equals(this._schemaNamespaceURI) &&
                node.Name.Equals(this.GetElementNameWithNamespace("element")))
                return true;

            return false;
        }

        /// <summary>
        /// Names gathered from password annotations during the last Parse; null before the first
        /// Parse.
        /// </summary>
        public ArrayList PasswordElements
        {
            get { return _passwordElements; }
        }
        
    }
}
