/*
 * Builds the WPF tree for one tab from the tab's XmlDocument and keeps the two in step. Load takes
 * the schema parser from the window's per-path cache, reads the encoding and expands xi:include
 * content with XIncludingReader; AddItem and AddItems then create the items, and InsertModelNode
 * places any node not yet in the document. Schema entries from the parser's ConfigXmlDocument
 * drive the context menu: FillContextMenu builds the "Add child" entries, HandleAllowedOperation
 * enables them through AllowAdd, and GetSchemaOrderIndex places new or pasted children. Cut and
 * Copy store an item in the window's PasteObj, and DoPaste copies its model node through
 * PasteNode. _fillingComboBoxSchema keeps refills of the schema box from triggering the schema
 * change handler.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;
using GotDotNet.XInclude;
using Microsoft.Win32;
using valsafen.util;
using valsafen.xml.editor.usercontrols;

#endregion

namespace valsafen.xml.editor
{
    /// <summary>
    /// Builds and changes the tree of one file. The model is the tab's XmlDocument: every item's
    /// Tag is its XmlNode, and every change goes into that node. Content brought in by xi:include
    /// is shown from the expanded document, marked IsXInclude, and is not saved; the xi:include
    /// element itself stays in the model as the item's XIncludeNode.
    /// </summary>
    public class XETreeViewHandler
    {
        #region Constants

        /// <summary>
        /// Each operation name is the first element of a context menu item's Tag.
        /// HandleAllowedOperation and EventMenuItemOperationClick switch on these names.
        /// </summary>
        public const string OPERATION_IMPORT_XML_AS_CHILD = "xml_editor_operation_import_xml_as_child";
        public const string OPERATION_IMPORT_XML_AS_REPLACE = "xml_editor_operation_import_xml_as_replace";
        public const string OPERATION_XINCLUDE_FILE_AS_CHILD = "xml_editor_operation_xinclude_file_as_child";
        public const string OPERATION_XINCLUDE_FILE_AS_REPLACE = "xml_editor_operation_xinclude_file_as_replace";
        public const string OPERATION_CONVERT_TO_XINCLUDE = "xml_editor_operation_convert_to_xinclude";
        public const string OPERATION_SHOW_XSD_ELEMENT = "xml_editor_operation_show_xsd_element";
        public const string OPERATION_CUT = "xml_editor_operation_cut";
        public const string OPERATION_COPY = "xml_editor_operation_copy";
        public const string OPERATION_PASTE = "xml_editor_operation_paste";
        public const string OPERATION_DELETE = "xml_editor_operation_delete";

        /// <summary>
        /// Name of the processing instructions that ExpandEach puts before each raw element. After
        /// the document is expanded, they show which elements each raw element produced.
        /// </summary>
        private const string XINCLUDE_MARK = "valsafen-xinclude-mark";

        #endregion

        #region Private Fields

        /// <summary>
        /// True while SetComboBoxSchemaValues refills the schema box. During that time
        /// EventComboBoxSchemaSelectionChanged ignores the selection changes the refill raises, so
        /// it does not write a schema into the file or reload.
        /// </summary>
        private bool _fillingComboBoxSchema;

        #endregion

        #region Constructors

        public XETreeViewHandler(XETabItem tabItem, UCDetails ucDetails)
        {
            TabItem = tabItem;
            UCDetails = ucDetails;
            // Used until Load reads the encoding from the document's declaration.
            XmlEncoding = "utf-8";
            new XEDragDropHandlerTreeView(this, TreeView);
            ComboBoxSchema.SelectionChanged += EventComboBoxSchemaSelectionChanged;
        }

        #endregion

        #region Properties

        public XETabItem TabItem { get; private set; }

        public UCDetails UCDetails { get; private set; }

        public TreeView TreeView
        {
            get { return UCDetails.TreeView; }
        }

        public ComboBox ComboBoxSchema
        {
            get { return UCDetails.ComboBoxSchema; }
        }

        /// <summary>The parsed schema of the file; null when it has none.</summary>
        public XEXSDParser Parser { get; private set; }

        /// <summary>
        /// Null when no schema could be parsed. SetConfig then leaves items without entries, and
        /// HandleAllowedOperation lets any item accept a paste.
        /// </summary>
        public XmlDocument ConfigXmlDocument
        {
            get { return Parser == null ? null : Parser.ConfigXmlDocument; }
        }

        public string XmlEncoding { get; private set; }

        public ArrayList PasswordElements
        {
            // A new empty list stands in when the schema names no password elements, so callers
            // can call Contains without a null check.
            get { return Parser == null || Parser.PasswordElements == null ? new ArrayList() : Parser.PasswordElements; }
        }

        /// <summary>Set by HandleAllowedOperation: whether PasteObj may go into the item.</summary>
        public bool AllowPaste { get; set; }

        private XmlDocument Document
        {
            // Read through the tab on every access, so the handler follows the new XmlDocument
            // that XETabItem.Load creates.
            get { return TabItem.XmlDocument; }
        }

        private XEWindowMain WindowMain
        {
            get { return TabItem.WindowMain; }
        }

        #endregion

        #region Tree

        /// <summary>
        /// Parses the schema (once per window and path) and builds the tree from the document.
        /// </summary>
        public void Load()
        {
            // Earlier items, the tree's menu and the parser are dropped, so a second Load builds
            // everything again, for example after a schema change.
            TreeView.Items.Clear();
            TreeView.ContextMenu = null;
            Parser = null;
            if (!string.IsNullOrEmpty(TabItem.FileXSD))
            {
                try
                {
                    // The cache is shared by all tabs of the window and keyed by schema path. On a
                    // miss the schema is parsed once and stored.
                    Parser = (XEXSDParser)WindowMain.Schema.Schemas[TabItem.FileXSD];
                    if (Parser == null)
                    {
                        XEXSDParser parser = new XEXSDParser();
                        parser.Parse(TabItem.FileXSD);
                        WindowMain.Schema.Schemas[TabItem.FileXSD] = parser;
                        Parser = parser;
                    }
                }
                catch (Exception ex)
                {
                    // If parsing throws, Parser stays null and the tree is built without schema
                    // entries.
                    VALSAFENUtils.ShowException(new Exception("Schema " + TabItem.FileXSD + ": " + ex.Message, ex));
                }
            }
            // Only a declaration that is the document's first child is checked. A missing or empty
            // encoding gives utf-8, which ExportNodeToXmlFile then writes.
            XmlDeclaration declaration = Document.FirstChild as XmlDeclaration;
            XmlEncoding = declaration != null && !string.IsNullOrEmpty(declaration.Encoding) ? declaration.Encoding : "utf-8";

            if (Document.DocumentElement != null)
            {
                XmlDocument expanded = null;
                try
                {
                    // Expansion happens only when an include element exists. If it fails, expanded
                    // stays null and the tree shows the document as it is.
                    expanded = ContainsXInclude(Document) ? ExpandXIncludes(Document) : null;
                }
                catch (Exception ex)
                {
                    // The file is then shown with its xi:include elements as they are.
                    VALSAFENUtils.ShowException(ex);
                }
                // The document element is already attached to Document, so AddItem uses it
                // directly as the root's Tag and inserts nothing.
                XETreeViewItem root = AddItem(Document.DocumentElement, null, null);
                // With includes, the expanded children are passed next to the document's own
                // children so AddItems can pair them by position. Without includes, both lists
                // come from Document, and null marks that there is nothing to pair.
                AddItems((expanded ?? Document).DocumentElement.ChildNodes, root, expanded == null ? null : Document.DocumentElement.ChildNodes);
                root.IsExpanded = true;
                root.IsSelected = true;
            }
            SetComboBoxSchemaValues();
        }

        /// <summary>
        /// Appends at the end and leaves the schema entry to SetConfig's lookup.
        /// </summary>
        public XETreeViewItem AddItem(XmlNode node, XETreeViewItem parent, XmlNode xiInclude)
        {
            return AddItem(node, parent, null, -1, xiInclude);
        }

        /// <summary>
        /// Adds an item for node at index (-1 appends) under parent, or at the top when parent is
        /// null. A node that is not yet in the document is copied into it whole; AddItems then
        /// adds the items of its elements. With xiInclude the item shows node, the included
        /// content, and the xi:include element goes into the document. configNode, when given,
        /// replaces the lookup of the item's schema entry.
        /// </summary>
        public XETreeViewItem AddItem(XmlNode node, XETreeViewItem parent, XmlNode configNode, int index, XmlNode xiInclude)
        {
            XETreeViewItem item = new XETreeViewItem();
            item.IsRoot = parent == null;
            item.ElementName = node.Name;
            item.ucDetails = UCDetails;

            XmlNode model;
            // A child of included content counts as included itself. Its node is shown as it is
            // and nothing goes into the document, so ModelNode returns its unset XIncludeNode.
            if (parent != null && parent.IsXInclude)
            {
                item.IsXInclude = true;
                item.Tag = node;
            }
            else if (xiInclude != null)
            {
                // An include element that belongs to another document, such as PasteNode's
                // temporary one, is deep-imported. One already in Document is used as it is.
                model = xiInclude.OwnerDocument == Document ? xiInclude : Document.ImportNode(xiInclude, true);
                // A freshly imported node has no parent and is placed at index. An include already
                // in place, as during Load, stays where it is.
                if (model.ParentNode == null)
                {
                    InsertModelNode(model, parent, index);
                }
                item.IsXInclude = true;
                item.XIncludeNode = model;
                item.Tag = node;
            }
            else if (node.OwnerDocument == Document && node.ParentNode != null)
            {
                item.Tag = node;
            }
            else
            {
                // Any other node is deep-copied into Document and the copy becomes the Tag. This
                // covers nodes from other documents and elements that Document created but never
                // attached, like those from EventMenuItemAddChildClick.
                model = Document.ImportNode(node, true);
                InsertModelNode(model, parent, index);
                item.Tag = model;
            }

            // The order matters: SetConfig fills the schema positions that AllowAdd and
            // GetSchemaOrderIndex read, and SetItemAdditions fills AdditionFull, which the header
            // binds to.
            SetConfig(item, parent, configNode);
            SetItemAdditions(item);
            item.Header = CreateHeader(item);
            SetDefaultTreeViewItemStyle(item);
            // The menu starts empty with the item as its Tag. EventContextMenuOpened fills it each
            // time it opens.
            item.ContextMenu = new ContextMenu { Tag = item };
            item.ContextMenu.Opened += EventContextMenuOpened;

            ItemCollection items = parent == null ? TreeView.Items : parent.Items;
            // Uses the same index that InsertModelNode got for the node, so item and node land at
            // the same place. For example, index 1 among items a, b, c puts both before b; -1 or a
            // too-large index appends both.
            if (index < 0 || index > items.Count)
            {
                items.Add(item);
            }
            else
            {
                items.Insert(index, item);
            }
            return item;
        }

        /// <summary>
        /// Adds the items of parent's child elements, with their children. Below included content
        /// they are the elements of expanded. Elsewhere they are the child elements of parent's
        /// node in the document; unexpanded, when they were expanded, holds them as they were
        /// before (or a copy of them), and expanded what that gave: an xi:include among them shows
        /// each element that it yields.
        /// </summary>
        public void AddItems(XmlNodeList expanded, XETreeViewItem parent, XmlNodeList unexpanded)
        {
            // Below included content there is nothing to pair: every element of expanded becomes
            // an included item, and its children follow the same way.
            if (parent.IsXInclude)
            {
                foreach (XmlNode node in Elements(expanded))
                {
                    AddItems(node.ChildNodes, AddItem(node, parent, null), null);
                }
                return;
            }
            // The document's element children of the parent's node. raw lists the same elements,
            // or a copy of them in the same order, so position i matches in models, raw and
            // yielded.
            List<XmlNode> models = Elements(((XmlNode)parent.Tag).ChildNodes);
            List<XmlNode> raw = unexpanded == null ? null : Elements(unexpanded);
            // yielded[i] is what raw[i] became in the expanded document. It is a single-element
            // list for a plain element, and possibly several elements, or none, for an include.
            List<List<XmlNode>> yielded = raw == null ? null : ExpandEach(raw, expanded);
            for (int i = 0; i < models.Count; i++)
            {
                // An include gets one item per element it produced, and each item gets the include
                // element as its XIncludeNode. An include yielding two elements shows two items
                // that share one model node, and one yielding none shows no item.
                if (yielded != null && XIncludingReader.IsXInclude(models[i]))
                {
                    foreach (XmlNode node in yielded[i])
                    {
                        AddItems(node.ChildNodes, AddItem(node, parent, models[i]), null);
                    }
                }
                else
                {
                    XETreeViewItem item = AddItem(models[i], parent, null);
                    // yielded[i][0] is the expanded counterpart of a plain element. Its children
                    // and the raw children are passed down so includes deeper in the tree are
                    // paired the same way.
                    AddItems(yielded == null ? null : yielded[i][0].ChildNodes, item, raw == null ? null : raw[i].ChildNodes);
                }
            }
        }

        private static List<XmlNode> Elements(XmlNodeList nodes)
        {
            // Only element nodes count. Text, comments and processing instructions are skipped,
            // and a null list gives an empty one, so callers need no null checks.
            return nodes == null ? new List<XmlNode>() : nodes.Cast<XmlNode>().Where(n => n is XmlElement).ToList();
        }

        /// <summary>
        /// The elements that each raw element yields: its counterpart in expanded or, where an
        /// xi:include is among them, what follows the mark put before it when its document is
        /// expanded again.
        /// </summary>
        private List<List<XmlNode>> ExpandEach(List<XmlNode> raw, XmlNodeList expanded)
        {
            // Without an include among the raw elements, each raw element has exactly one expanded
            // counterpart at the same position.
            if (!raw.Any(XIncludingReader.IsXInclude))
            {
                return Elements(expanded).Select(e => new List<XmlNode> { e }).ToList();
            }
            // A mark goes before every raw element in its own document, then the whole document is
            // expanded again. The finally block removes the marks even when expansion throws, so
            // the document keeps no trace of them.
            List<XmlNode> marks = raw.Select(r => r.ParentNode.InsertBefore(r.OwnerDocument.CreateProcessingInstruction(XINCLUDE_MARK, ""), r)).ToList();
            XmlDocument doc;
            try
            {
                doc = ExpandXIncludes(raw[0].OwnerDocument);
            }
            finally
            {
                marks.ForEach(m => m.ParentNode.RemoveChild(m));
            }
            List<List<XmlNode>> yielded = new List<List<XmlNode>>();
            // All raw elements share one parent, so every mark is a child of the first mark's
            // parent. Each mark starts a new list, and each following element joins the latest
            // list. For the children mark, a, mark, include where the include produces b and c,
            // the result is [[a], [b, c]]. Elements before the first mark are skipped.
            foreach (XmlNode node in doc.SelectSingleNode("//processing-instruction('" + XINCLUDE_MARK + "')").ParentNode.ChildNodes)
            {
                if (node is XmlProcessingInstruction && node.Name == XINCLUDE_MARK)
                {
                    yielded.Add(new List<XmlNode>());
                }
                else if (node is XmlElement && yielded.Count > 0)
                {
                    yielded[yielded.Count - 1].Add(node);
                }
            }
            return yielded;
        }

        /// <summary>
        /// Removes the item from parent (an XETreeViewItem or the TreeView) and its node from the
        /// document.
        /// </summary>
        public void RemoveItem(object parent, XETreeViewItem item)
        {
            ((ItemsControl)parent).Items.Remove(item);
            // The node is removed only if it is still part of this tab's document. Content inside
            // an include has no model node, so only its item goes away.
            XmlNode model = ModelNode(item);
            if (model != null && model.ParentNode != null && model.OwnerDocument == Document)
            {
                model.ParentNode.RemoveChild(model);
            }
            // IsAncestor checks the paste object and its parents, so PasteObj is cleared when it
            // is the removed item or lies below it.
            if (IsAncestor(item, WindowMain.PasteObj))
            {
                WindowMain.PasteObj = null;
            }
            TabItem.IsChanged = true;
            UCDetails.ShowChilds();
        }

        /// <summary>
        /// The state is set on the item and on every item below it.
        /// </summary>
        public void ExpandItem(XETreeViewItem item, bool expand)
        {
            item.IsExpanded = expand;
            foreach (object child in item.Items)
            {
                if (child is XETreeViewItem)
                {
                    ExpandItem((XETreeViewItem)child, expand);
                }
            }
        }

        public void ExpandRoot2Item(XETreeViewItem item)
        {
            // Starts at the parent, so the item's own state is unchanged. Stops at the top-level
            // item, whose Parent is the TreeView.
            for (XETreeViewItem p = item.Parent as XETreeViewItem; p != null; p = p.Parent as XETreeViewItem)
            {
                p.IsExpanded = true;
            }
        }

        public XETreeViewItem GetRoot()
        {
            // The first top-level item, or null when the tree is empty.
            return TreeView.Items.Count > 0 ? TreeView.Items[0] as XETreeViewItem : null;
        }

        /// <summary>
        /// The item at a validator path such as "1-3-2": 1-based element positions per level.
        /// </summary>
        public XETreeViewItem GetItemByPath(string path)
        {
            // For "1-3-2" this takes the first top-level item, then its third child, then that
            // child's second child. Reading stops at the first part that is not a number in range
            // and returns the deepest item reached, so a null or empty path gives null.
            XETreeViewItem item = null;
            ItemCollection items = TreeView.Items;
            foreach (string part in (path ?? "").Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (!int.TryParse(part, out n) || n < 1 || n > items.Count)
                {
                    break;
                }
                item = (XETreeViewItem)items[n - 1];
                items = item.Items;
            }
            return item;
        }

        public void SetDefaultTreeViewItemStyle(XETreeViewItem item)
        {
            // Every item gets the style stored in the main window's resources.
            item.Style = (Style)WindowMain.Resources["valsafenTreeViewItem"];
        }

        /// <summary>
        /// Refreshes the attribute texts of an item after its node changed.
        /// </summary>
        public void SetItemAdditions(XETreeViewItem item)
        {
            XmlNode node = item.Tag as XmlNode;
            // The dictionary holds every attribute, namespace declarations included. The display
            // texts skip those declarations.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            StringBuilder full = new StringBuilder();
            string first = null;
            if (node != null && node.Attributes != null)
            {
                foreach (XmlAttribute a in node.Attributes)
                {
                    attributes[a.Name] = a.Value;
                    if (a.Name == "xmlns" || a.Prefix == "xmlns")
                    {
                        continue;
                    }
                    // Attributes whose names are listed as password elements show the placeholder
                    // value instead of their real value.
                    string value = PasswordElements.Contains(a.Name) ? XEElementProperties.TYPE_PASSWORD_DISPLAY_VALUE : a.Value;
                    string text = a.Name + "=\"" + value + "\"";
                    first = first ?? text;
                    full.Append(full.Length > 0 ? " " : "").Append(text);
                }
            }
            // Addition is the first text and AdditionFull is all texts joined by spaces. For
            // id="7" and name="x", they are id="7" and id="7" name="x". A node without attributes
            // gives a null Addition and an empty AdditionFull.
            item.XmlAttributes = attributes;
            item.Addition = first;
            item.AdditionFull = full.ToString();
        }

        #endregion

        #region XInclude

        public bool ContainsXInclude(XmlDocument doc)
        {
            // Include elements at any depth count, in either XInclude namespace.
            return doc.GetElementsByTagName("include", XEUtils.NAMESPACE_XINCLUDE).Count > 0 ||
                   doc.GetElementsByTagName("include", XEUtils.NAMESPACE_XINCLUDE_NEW).Count > 0;
        }

        /// <summary>
        /// The document with its xi:include elements resolved against the tab's file.
        /// </summary>
        public XmlDocument ExpandXIncludes(XmlDocument doc)
        {
            // The document is expanded from its serialized text, so unsaved edits are included.
            // The tab's file path serves as the base URI, so relative hrefs resolve from the
            // file's folder. The given document is not changed.
            XIncludingReader reader = new XIncludingReader(XmlReader.Create(new StringReader(doc.OuterXml), null, TabItem.FileInfoXML.FullName));
            XmlDocument expanded = new XmlDocument();
            expanded.Load(reader);
            return expanded;
        }

        /// <summary>
        /// Writes the item's node to a new file chosen by the user; null when cancelled.
        /// </summary>
        public FileInfo ExportNodeToXmlFile(XETreeViewItem item, bool overwritePrompt)
        {
            // Proposes the element name as file name, in the folder of the open file.
            SaveFileDialog sd = new SaveFileDialog
            {
                Filter = "XML-Files, (*.xml)|*.xml|All files, (*.*)|*.*",
                FileName = item.ElementName + ".xml",
                InitialDirectory = TabItem.FileInfoXML.DirectoryName,
                OverwritePrompt = overwritePrompt
            };
            // ShowDialog returns a nullable bool, and anything other than true counts as
            // cancelled.
            if (sd.ShowDialog(WindowMain) != true)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", XmlEncoding, null));
            // Exports the model node. For an included item this is its xi:include element, not the
            // content shown.
            doc.AppendChild(doc.ImportNode(ModelNode(item), true));
            XEUtils.WriteXml2File(doc, sd.FileName, XmlEncoding);
            return new FileInfo(sd.FileName);
        }

        public void IncludeNodeFromXmlFile(XETreeViewItem item, string operation, FileInfo includeFile, string xpointer)
        {
            // Modal and owned by the main window. The context menu passes null for both the file
            // and the xpointer.
            new WindowXInclude(this, item, operation, includeFile, xpointer) { Owner = WindowMain }.ShowDialog();
        }

        #endregion

        #region Paste

        /// <summary>
        /// Inserts source before target, or as target's child at its place in the schema order; a
        /// cut source is moved, and removed once its copy stands.
        /// </summary>
        public void DoPaste(XETreeViewItem source, XETreeViewItem target, bool asChild)
        {
            // Nothing happens in a read-only window or when the source or target is missing.
            if (WindowMain.IsReadOnly || source == null || target == null)
            {
                return;
            }
            // Without asChild, the source goes next to the target under the target's parent. A
            // top-level target has no parent item, so nothing is pasted before the root.
            XETreeViewItem parent = asChild ? target : target.Parent as XETreeViewItem;
            if (parent == null)
            {
                return;
            }
            // The model node comes from the source's own handler, so the source may belong to
            // another tab.
            XmlNode node = source.ucDetails.Handler.ModelNode(source);
            // The parent's "Add child" entry with the source's name gives the schema position.
            // MIChilds exists only after the parent's menu was filled. Without an entry the index
            // is -1, which appends.
            XEMenuItem entry = asChild && parent.MIChilds != null ? parent.MIChilds.Items.OfType<XEMenuItem>().FirstOrDefault(mi => mi.ElementName == source.ElementName) : null;
            // Pasting next to a target at index 2 inserts at 2, just before the target.
            int index = !asChild ? parent.Items.IndexOf(target) : entry == null ? -1 : GetSchemaOrderIndex(parent, entry.BlockIndex, entry.ElementChildIndex);
            XETreeViewItem item = PasteNode(node, parent, index);
            // A cut source is removed only after its copy stands. Removal goes through the
            // source's own handler, so that tab's document and changed mark are updated.
            if (source.IsCut)
            {
                source.ucDetails.Handler.RemoveItem(source.Parent, source);
                source.IsCut = false;
                WindowMain.PasteObj = null;
            }
            parent.IsExpanded = true;
            item.IsSelected = true;
            TabItem.IsChanged = true;
        }

        private XETreeViewItem PasteNode(XmlNode node, XETreeViewItem parent, int index)
        {
            // The node is copied into a document of its own, so its includes can be expanded
            // without the rest of the file.
            XmlDocument tmp = new XmlDocument();
            tmp.AppendChild(tmp.ImportNode(node, true));
            XmlDocument expanded = ContainsXInclude(tmp) ? ExpandXIncludes(tmp) : null;
            // When the pasted node is itself an include, the item shows the expanded root, and
            // AddItem imports the include element as its model.
            XmlNode xiInclude = XIncludingReader.IsXInclude(tmp.DocumentElement) ? tmp.DocumentElement : null;
            XmlElement shown = (expanded ?? tmp).DocumentElement;
            XETreeViewItem item = AddItem(xiInclude == null ? tmp.DocumentElement : shown, parent, null, index, xiInclude);
            // Unexpanded children are passed only for a plain node that holds includes. Below an
            // include item, AddItems takes its included branch and needs no pairing.
            AddItems(shown.ChildNodes, item, xiInclude == null && expanded != null ? tmp.DocumentElement.ChildNodes : null);
            return item;
        }

        /// <summary>
        /// The node that stands for the item in the document: its xi:include element or its own
        /// node; null for content inside an include.
        /// </summary>
        public XmlNode ModelNode(XETreeViewItem item)
        {
            if (item.IsXInclude)
            {
                return item.XIncludeNode;
            }
            return item.Tag as XmlNode;
        }

        private void InsertModelNode(XmlNode model, XETreeViewItem parent, int index)
        {
            // Without a parent, the node becomes the document element and replaces the existing
            // one.
            if (parent == null)
            {
                if (Document.DocumentElement != null)
                {
                    Document.ReplaceChild(model, Document.DocumentElement);
                }
                else
                {
                    Document.AppendChild(model);
                }
                return;
            }
            XmlNode parentModel = (XmlNode)parent.Tag;
            // The node goes before the model node of the item now at index, but only if that node
            // is a child of the parent's node. Content inside an include has no model node, so in
            // that case the node is appended.
            XmlNode before = index >= 0 && index < parent.Items.Count ? ModelNode((XETreeViewItem)parent.Items[index]) : null;
            if (before != null && before.ParentNode == parentModel)
            {
                parentModel.InsertBefore(model, before);
            }
            else
            {
                parentModel.AppendChild(model);
            }
        }

        #endregion

        #region Schema

        /// <summary>
        /// Finds the item's schema entry among the blocks of its parent's entry and takes its
        /// block, child and choice positions.
        /// </summary>
        private void SetConfig(XETreeViewItem item, XETreeViewItem parent, XmlNode configNode)
        {
            // A given configNode always wins. The lookup below fills the entry only while it is
            // still null.
            item.ConfigNode = configNode;
            if (ConfigXmlDocument == null)
            {
                return;
            }
            if (parent == null)
            {
                // A top-level item takes the element entry of its name directly under the root of
                // the config document.
                item.ConfigNode = item.ConfigNode ?? ConfigXmlDocument.DocumentElement.SelectSingleNode("element[@name='" + item.ElementName + "']");
                return;
            }
            // The first entry with the item's name, in block order, wins. Without a match, or when
            // the parent has no entry, the positions stay as they are.
            List<XmlNode> blocks = GetConfigBlocks(parent.ConfigNode);
            for (int b = 0; b < blocks.Count; b++)
            {
                XmlNodeList elements = blocks[b].SelectNodes("element");
                for (int e = 0; e < elements.Count; e++)
                {
                    XmlElement element = (XmlElement)elements[e];
                    if (element.GetAttribute("name") != item.ElementName)
                    {
                        continue;
                    }
                    item.ConfigNode = item.ConfigNode ?? element;
                    item.BlockIndex = b;
                    item.ElementChildIndex = e;
                    item.IsSequence = blocks[b].Name == "sequence";
                    item.IsChoice = blocks[b].Name == "choice";
                    item.IsUnbounded = element.GetAttribute("maxOccurs") == "unbounded";
                    // Both choice indexes come from attributes that the parser writes. A missing
                    // or unreadable one becomes -1.
                    item.ChoiceIndex = ParseInt(element.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX));
                    item.ChoiceIndexNext = ParseInt(element.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT));
                    return;
                }
            }
        }

        private static int ParseInt(string s)
        {
            int i;
            // Gives -1 for an empty, missing or non-numeric value.
            return int.TryParse(s, out i) ? i : -1;
        }

        /// <summary>
        /// The named complexType entry that an element entry refers to, or null.
        /// </summary>
        public XmlNode GetComplexType(XmlNode config)
        {
            XmlAttribute ct = config == null || config.Attributes == null ? null : config.Attributes["complexType"];
            // The complexType attribute names an entry directly under the root of the same config
            // document.
            return ct == null ? null : config.OwnerDocument.DocumentElement.SelectSingleNode("complexType[@name='" + ct.Value + "']");
        }

        /// <summary>
        /// The sequence and choice blocks of an element entry; those of its complexType when it
        /// has none of its own.
        /// </summary>
        public List<XmlNode> GetConfigBlocks(XmlNode config)
        {
            List<XmlNode> blocks = new List<XmlNode>();
            if (config == null)
            {
                return blocks;
            }
            // Each child of the entry's childs element is a block, either a sequence or a choice.
            // The complexType's blocks are used only when the entry has none of its own.
            blocks.AddRange(config.SelectNodes("childs/*").Cast<XmlNode>());
            XmlNode ct = GetComplexType(config);
            if (blocks.Count == 0 && ct != null)
            {
                blocks.AddRange(ct.SelectNodes("childs/*").Cast<XmlNode>());
            }
            return blocks;
        }

        /// <summary>
        /// The attribute entries of an element entry and of its complexType.
        /// </summary>
        public List<XmlNode> GetConfigAttributes(XmlNode config)
        {
            List<XmlNode> attributes = new List<XmlNode>();
            if (config == null)
            {
                return attributes;
            }
            // Own attribute entries come first. A complexType entry is added only when no own
            // entry has its name, so own entries override inherited ones.
            attributes.AddRange(config.SelectNodes("attributes/attribute").Cast<XmlNode>());
            XmlNode ct = GetComplexType(config);
            if (ct != null)
            {
                attributes.AddRange(ct.SelectNodes("attributes/attribute").Cast<XmlNode>()
                    .Where(a => !attributes.Any(o => ((XmlElement)o).GetAttribute("name") == ((XmlElement)a).GetAttribute("name"))));
            }
            return attributes;
        }

        /// <summary>
        /// The documentation HTML of a schema entry, without the XmlEditor element.
        /// </summary>
        public string GetDocumentation(XmlNode config)
        {
            XmlNode doc = config == null ? null : config.SelectSingleNode("annotation/documentation");
            // The complexType is checked only when the entry has no documentation of its own. A
            // null entry gives "".
            XmlNode ct = doc == null ? GetComplexType(config) : null;
            if (ct != null)
            {
                doc = ct.SelectSingleNode("annotation/documentation");
            }
            if (doc == null)
            {
                return "";
            }
            // The removal works on a clone, so the config document keeps its XmlEditor elements.
            XmlNode copy = doc.CloneNode(true);
            foreach (XmlNode editor in copy.SelectNodes(XEElementProperties.ELEMENT_NAME))
            {
                copy.RemoveChild(editor);
            }
            // CDATA holds the HTML itself; the rest is markup already.
            return string.Concat(copy.ChildNodes.Cast<XmlNode>().Select(n => n is XmlCDataSection ? n.Value : n.OuterXml)).Trim();
        }

        /// <summary>
        /// Refills the schema box from the default schemas. It is enabled only where the file
        /// names no schema itself.
        /// </summary>
        public void SetComboBoxSchemaValues()
        {
            // The flag is cleared in the finally block, so a failed refill does not silence later
            // user selections.
            _fillingComboBoxSchema = true;
            try
            {
                ComboBoxSchema.Items.Clear();
                if (Settings.Default.DefaultSchemasList != null)
                {
                    foreach (string schema in Settings.Default.DefaultSchemasList)
                    {
                        ComboBoxSchema.Items.Add(schema);
                    }
                }
                // The file's own schema is added when the default list does not contain it, so it
                // can be shown as selected. A null FileXSD selects nothing.
                if (TabItem.FileXSD != null && !ComboBoxSchema.Items.Contains(TabItem.FileXSD))
                {
                    ComboBoxSchema.Items.Add(TabItem.FileXSD);
                }
                ComboBoxSchema.SelectedItem = TabItem.FileXSD;
                XmlElement root = Document.DocumentElement;
                // The box is enabled only when the window is writable, a root exists and the root
                // has no noNamespaceSchemaLocation attribute.
                ComboBoxSchema.IsEnabled = !WindowMain.IsReadOnly && root != null && root.Attributes[XEUtils.ATTRIBUTE_NAME_NO_NAMESPACE_SCHEMA_LOCATION] == null;
            }
            finally
            {
                _fillingComboBoxSchema = false;
            }
        }

        /// <summary>
        /// A schema picked for a file that names none is written into its root as
        /// xsi:noNamespaceSchemaLocation, and the description is loaded again.
        /// </summary>
        private void EventComboBoxSchemaSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingComboBoxSchema)
            {
                return;
            }
            e.Handled = true;
            try
            {
                string schema = ComboBoxSchema.SelectedItem as string;
                XETreeViewItem root = GetRoot();
                // Nothing happens when there is no selection, the same schema is picked again, the
                // tree is empty or the window is read-only.
                if (schema == null || schema == TabItem.FileXSD || root == null || WindowMain.IsReadOnly)
                {
                    return;
                }
                XEUtils.AddXsiNoNamespaceSchemaLocation2Xml(root, schema);
                // FileXSD is set before Load, so Load parses the new schema. IsChanged is set
                // afterwards because this Load does not reset it.
                TabItem.FileXSD = XEUtils.GetXsdPath(schema, TabItem.FileInfoXML);
                Load();
                TabItem.IsChanged = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #endregion

        #region Context menu

        private void EventContextMenuOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                ContextMenu menu = (ContextMenu)sender;
                // The menu is rebuilt at every opening, so its entries match the current children,
                // schema and paste object.
                FillContextMenu(menu);
                HandleAllowedOperation(menu, true);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void FillContextMenu(ContextMenu menu)
        {
            XETreeViewItem item = (XETreeViewItem)menu.Tag;
            menu.Items.Clear();

            // Created anew at each fill. HandleAllowedOperation and DoPaste read the entries from
            // the item.
            item.MIChilds = new XEMenuItem { Header = "Add child" };
            List<XmlNode> blocks = GetConfigBlocks(item.ConfigNode);
            // One entry per element entry of every block, in block and element order. An item
            // without a schema entry gets an empty "Add child", which HandleAllowedOperation later
            // disables.
            for (int b = 0; b < blocks.Count; b++)
            {
                XmlElement block = (XmlElement)blocks[b];
                XmlNodeList elements = block.SelectNodes("element");
                for (int c = 0; c < elements.Count; c++)
                {
                    XmlElement element = (XmlElement)elements[c];
                    XEMenuItem mi = new XEMenuItem
                    {
                        Header = XEUtils.NormalizeName4Show(element.GetAttribute("name")),
                        ElementName = element.GetAttribute("name"),
                        Description = GetDocumentation(element),
                        BlockIndex = b,
                        ElementChildIndex = c,
                        MinOccurs = element.HasAttribute("minOccurs") ? element.GetAttribute("minOccurs") : "1",
                        MaxOccurs = element.HasAttribute("maxOccurs") ? element.GetAttribute("maxOccurs") : "1",
                        IsSequence = block.Name == "sequence",
                        IsChoice = block.Name == "choice",
                        IsUnbounded = element.GetAttribute("maxOccurs") == "unbounded",
                        ParentXSDElementIsSequence = block.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_TYPE) == "sequence",
                        ParentXSDElementIsChoice = block.Name == "choice",
                        ParentXSDElementBlockIndex = b,
                        ParentXSDElementMinOccurs = GetBlockOccurs(block, "minOccurs", XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_MIN_OCCURS),
                        ParentXSDElementMaxOccurs = GetBlockOccurs(block, "maxOccurs", XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_MAX_OCCURS),
                        ChoiceIndex = ParseInt(element.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX)),
                        ChoiceIndexNext = ParseInt(element.GetAttribute(XEXSDParser.ATTRIBUTE_NAME_VALSAFEN_CHOICE_INDEX_NEXT)),
                        ElementNameBefore = c > 0 ? ((XmlElement)elements[c - 1]).GetAttribute("name") : null,
                        ElementNameAfter = c + 1 < elements.Count ? ((XmlElement)elements[c + 1]).GetAttribute("name") : null,
                        Tag = item
                    };
                    mi.Click += EventMenuItemAddChildClick;
                    item.MIChilds.Items.Add(mi);
                }
            }
            menu.Items.Add(item.MIChilds);
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Cut", OPERATION_CUT, item));
            menu.Items.Add(CreateMenuItem("Copy", OPERATION_COPY, item));
            menu.Items.Add(CreateMenuItem("Paste", OPERATION_PASTE, item));
            menu.Items.Add(CreateMenuItem("Delete", OPERATION_DELETE, item));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Import xml as child...", OPERATION_IMPORT_XML_AS_CHILD, item));
            menu.Items.Add(CreateMenuItem("Import xml and replace...", OPERATION_IMPORT_XML_AS_REPLACE, item));
            menu.Items.Add(CreateMenuItem("xi:include file as child...", OPERATION_XINCLUDE_FILE_AS_CHILD, item));
            menu.Items.Add(CreateMenuItem("xi:include file and replace...", OPERATION_XINCLUDE_FILE_AS_REPLACE, item));
            menu.Items.Add(CreateMenuItem("Convert embedded node to xi:include...", OPERATION_CONVERT_TO_XINCLUDE, item));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Show XSD element...", OPERATION_SHOW_XSD_ELEMENT, item));
            // Plugin entries come last, after a separator, and only when there are any.
            List<MenuItem> plugins = WindowMain.GetPluginContextMenuItems().ToList();
            if (plugins.Count > 0)
            {
                menu.Items.Add(new Separator());
                plugins.ForEach(p => menu.Items.Add(p));
            }
        }

        /// <summary>
        /// How often a block may occur: its own bound times that of the enclosing sequence, which
        /// the parser writes on a choice block.
        /// </summary>
        private static string GetBlockOccurs(XmlElement block, string name, string valsafenName)
        {
            // A missing bound counts as 1. A choice with maxOccurs 2 whose enclosing sequence
            // carries 3 gives "6". If either bound is unbounded, the result is "unbounded".
            string own = block.HasAttribute(name) ? block.GetAttribute(name) : "1";
            string outer = block.HasAttribute(valsafenName) ? block.GetAttribute(valsafenName) : "1";
            return own == "unbounded" || outer == "unbounded" ? "unbounded" : (ParseInt(own) * ParseInt(outer)).ToString();
        }

        private MenuItem CreateMenuItem(string header, string operation, XETreeViewItem item)
        {
            // The Tag pairs the operation with the item. The enabling switch and the click handler
            // both read it.
            MenuItem mi = new MenuItem { Header = header, Tag = new object[] { operation, item } };
            mi.Click += EventMenuItemOperationClick;
            return mi;
        }

        /// <summary>
        /// Enables the entries of an item's context menu that the schema and the state allow:
        /// an "add child" entry is disabled once its maxOccurs is reached or when another branch
        /// of its choice is used. With checkPaste, AllowPaste tells whether PasteObj may become a
        /// child of the item.
        /// </summary>
        public void HandleAllowedOperation(ContextMenu menu, bool checkPaste)
        {
            XETreeViewItem item = menu == null ? null : menu.Tag as XETreeViewItem;
            // Reset at every call, so a stale value from another item never carries over.
            AllowPaste = false;
            if (item == null)
            {
                return;
            }
            // Fills the menu when it has not been filled yet, or when the current MIChilds is not
            // among its items, so callers may run this before the menu was opened.
            if (item.MIChilds == null || !menu.Items.Contains(item.MIChilds))
            {
                FillContextMenu(menu);
            }
            // Nothing can be added in a read-only window or below included content.
            bool editable = !WindowMain.IsReadOnly && !item.IsXInclude;
            XETreeViewItem paste = WindowMain.PasteObj;
            // A cut paste object will leave its place, so it is not counted against maxOccurs.
            // Pasting the only allowed child back into its own parent is still allowed.
            XETreeViewItem excluded = paste != null && paste.IsCut ? paste : null;
            foreach (XEMenuItem mi in item.MIChilds.Items)
            {
                mi.IsEnabled = editable && AllowAdd(item, mi, null);
                // Paste needs an entry with the paste object's name that has room. The paste
                // object also must not be the item or one of its ancestors, which would put it
                // inside itself.
                if (checkPaste && paste != null && editable && mi.ElementName == paste.ElementName && AllowAdd(item, mi, excluded)
                    && paste != item && !IsAncestor(paste, item))
                {
                    AllowPaste = true;
                }
            }
            // Without a schema, any item except the paste object itself and the items below it may
            // take the paste.
            if (checkPaste && paste != null && editable && ConfigXmlDocument == null && paste != item && !IsAncestor(paste, item))
            {
                AllowPaste = true;
            }
            // "Add child" is disabled when the schema offers no entries.
            item.MIChilds.IsEnabled = item.MIChilds.Items.Count > 0;

            // An item can be moved or replaced when the window is writable, the item is not
            // top-level, and it is not content inside an include. An include item that has its own
            // include element counts as a whole.
            bool movable = !WindowMain.IsReadOnly && item.Parent is XETreeViewItem && !(item.IsXInclude && item.XIncludeNode == null);
            foreach (object o in menu.Items)
            {
                MenuItem mi = o as MenuItem;
                object[] tag = mi == null ? null : mi.Tag as object[];
                if (tag == null)
                {
                    continue;
                }
                // Entries not named here, such as Show XSD element, keep the enabled state they
                // were created with.
                switch ((string)tag[0])
                {
                    case OPERATION_CUT:
                    case OPERATION_DELETE:
                    case OPERATION_IMPORT_XML_AS_REPLACE:
                    case OPERATION_XINCLUDE_FILE_AS_REPLACE:
                        mi.IsEnabled = movable;
                        break;
                    case OPERATION_CONVERT_TO_XINCLUDE:
                        // An item that is already an include cannot be converted.
                        mi.IsEnabled = movable && !item.IsXInclude;
                        break;
                    case OPERATION_COPY:
                        // Copy works in read-only windows too. Only content inside an include has
                        // no model node to copy.
                        mi.IsEnabled = !(item.IsXInclude && item.XIncludeNode == null);
                        break;
                    case OPERATION_PASTE:
                        mi.IsEnabled = AllowPaste;
                        break;
                    case OPERATION_IMPORT_XML_AS_CHILD:
                    case OPERATION_XINCLUDE_FILE_AS_CHILD:
                        mi.IsEnabled = editable;
                        break;
                }
            }
        }

        /// <summary>
        /// Whether one more child for the entry fits, not counting the excluded item. A choice
        /// that repeats may be taken again, each time with any of its elements.
        /// </summary>
        private static bool AllowAdd(XETreeViewItem item, XEMenuItem mi, XETreeViewItem excluded)
        {
            // The excluded item, the cut paste object, does not count.
            List<XETreeViewItem> children = item.Items.OfType<XETreeViewItem>().Where(c => c != excluded).ToList();
            // How often the choice block may occur: unbounded becomes int.MaxValue, otherwise its
            // bound, at least 1. Outside a choice it is 1.
            int repeat = !mi.IsChoice ? 1 : mi.ParentXSDElementMaxOccurs == "unbounded" ? int.MaxValue : Math.Max(ParseInt(mi.ParentXSDElementMaxOccurs), 1);
            int max;
            // The long product avoids overflow with int.MaxValue. maxOccurs 2 in a choice that may
            // occur 3 times allows up to 6 children of that name.
            if (!mi.IsUnbounded && int.TryParse(mi.MaxOccurs, out max) && children.Count(c => c.ElementName == mi.ElementName) >= (long)max * repeat)
            {
                return false;
            }
            // In a choice taken only once, a child of another name from the same block blocks the
            // entry. The exception is when both have the same non-negative ChoiceIndex, which
            // means the same branch.
            if (mi.IsChoice && repeat == 1)
            {
                foreach (XETreeViewItem c in children.Where(c => c.BlockIndex == mi.BlockIndex && c.ElementName != mi.ElementName))
                {
                    if (mi.ChoiceIndex < 0 || c.ChoiceIndex < 0 || c.ChoiceIndex != mi.ChoiceIndex)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The index of parent's first child that comes after the entry in the schema order; -1
        /// when none does.
        /// </summary>
        private static int GetSchemaOrderIndex(XETreeViewItem parent, int blockIndex, int elementChildIndex)
        {
            // Compares by block, then by element position. For children at (0,0), (0,2) and (1,0),
            // an entry at (0,1) gets index 1. -1 makes the callers append.
            for (int i = 0; i < parent.Items.Count; i++)
            {
                XETreeViewItem c = (XETreeViewItem)parent.Items[i];
                if (c.BlockIndex > blockIndex || (c.BlockIndex == blockIndex && c.ElementChildIndex > elementChildIndex))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsAncestor(XETreeViewItem ancestor, XETreeViewItem item)
        {
            // Starts at the item itself, so an item counts as its own ancestor. Stops at the
            // TreeView, which is not an item.
            for (DependencyObject p = item; p is XETreeViewItem; p = ((XETreeViewItem)p).Parent)
            {
                if (p == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the element with its required attributes at its place in the schema order.
        /// </summary>
        private void EventMenuItemAddChildClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                XEMenuItem mi = (XEMenuItem)sender;
                XETreeViewItem parent = (XETreeViewItem)mi.Tag;
                XmlElement element = Document.CreateElement(mi.ElementName);
                // The entry is found again by the block and element positions stored on the menu
                // entry.
                XmlNode config = GetConfigBlocks(parent.ConfigNode)[mi.BlockIndex].SelectNodes("element")[mi.ElementChildIndex];
                foreach (XmlElement a in GetConfigAttributes(config))
                {
                    if (a.GetAttribute("use") == "required")
                    {
                        // Required attributes get their fixed value, or else their default.
                        // Without either, GetAttribute gives an empty value.
                        element.SetAttribute(a.GetAttribute("name"), a.HasAttribute("fixed") ? a.GetAttribute("fixed") : a.GetAttribute("default"));
                    }
                }
                // Document created the element but did not attach it, so AddItem imports a copy
                // and inserts it at its place in the schema order.
                XETreeViewItem item = AddItem(element, parent, null, GetSchemaOrderIndex(parent, mi.BlockIndex, mi.ElementChildIndex), null);
                parent.IsExpanded = true;
                item.IsSelected = true;
                TabItem.IsChanged = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuItemOperationClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                object[] tag = (object[])((MenuItem)sender).Tag;
                string operation = (string)tag[0];
                XETreeViewItem item = (XETreeViewItem)tag[1];
                // In a read-only window only Copy and Show XSD element run.
                if (WindowMain.IsReadOnly && operation != OPERATION_COPY && operation != OPERATION_SHOW_XSD_ELEMENT)
                {
                    return;
                }
                switch (operation)
                {
                    case OPERATION_CUT:
                    case OPERATION_COPY:
                        // Only one item at a time carries the cut mark, so the previous paste
                        // object loses it.
                        if (WindowMain.PasteObj != null)
                        {
                            WindowMain.PasteObj.IsCut = false;
                        }
                        // Cut and Copy only record the item. Nothing moves until DoPaste.
                        item.IsCut = operation == OPERATION_CUT;
                        WindowMain.PasteObj = item;
                        break;
                    case OPERATION_PASTE:
                        // Pastes the stored object as a child of the item whose menu was opened.
                        DoPaste(WindowMain.PasteObj, item, true);
                        break;
                    case OPERATION_DELETE:
                        RemoveItem(item.Parent, item);
                        break;
                    case OPERATION_IMPORT_XML_AS_CHILD:
                    case OPERATION_IMPORT_XML_AS_REPLACE:
                        new WindowImportXml(this, item, operation) { Owner = WindowMain }.ShowDialog();
                        break;
                    case OPERATION_XINCLUDE_FILE_AS_CHILD:
                    case OPERATION_XINCLUDE_FILE_AS_REPLACE:
                        IncludeNodeFromXmlFile(item, operation, null, null);
                        break;
                    case OPERATION_CONVERT_TO_XINCLUDE:
                        new WindowConvertEmbeddedNodeToXInclude(this, item) { Owner = WindowMain }.ShowDialog();
                        break;
                    case OPERATION_SHOW_XSD_ELEMENT:
                        // Opened without blocking, unlike the other windows.
                        new WindowXSDElement(ConfigXmlDocument, GetRoot(), item.Parent, item) { Owner = WindowMain }.Show();
                        break;
                }
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #endregion

        #region Header

        private static object CreateHeader(XETreeViewItem item)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock name = new TextBlock { Text = item.ElementName, FontWeight = FontWeights.Bold };
            TextBlock addition = new TextBlock { Margin = new Thickness(5, 0, 0, 0), Foreground = Brushes.DimGray };
            // Binding to AdditionFull lets SetItemAdditions update the text without rebuilding the
            // header.
            addition.SetBinding(TextBlock.TextProperty, new Binding("AdditionFull") { Source = item });
            if (item.IsXInclude)
            {
                name.Foreground = Brushes.DarkGreen;
                name.FontStyle = FontStyles.Italic;
                // The tooltip shows the href of the include element, when the item has one.
                if (item.XIncludeNode != null && item.XIncludeNode.Attributes["href"] != null)
                {
                    panel.ToolTip = "xi:include " + item.XIncludeNode.Attributes["href"].Value;
                }
            }
            panel.Children.Add(name);
            panel.Children.Add(addition);
            return panel;
        }

        #endregion
    }
}
