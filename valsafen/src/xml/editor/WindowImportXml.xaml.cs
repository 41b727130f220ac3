/*
 * Lets the user type or paste XML into a text box and import it into the editor tree, either as a
 * child of the selected item or in place of it. The OK handler parses the text and expands any
 * XInclude elements against the tab's XML file path. It then validates the result against the
 * tab's schema, asking before it goes on when validation fails. Only after that does it build tree
 * items through the shared handler. When the text contains XInclude, the written document and the
 * expanded one are kept side by side so the tree can hold both forms.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;
using GotDotNet.XInclude;
using valsafen.util;
using Environment = System.Environment;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using TreeView = System.Windows.Controls.TreeView;

namespace valsafen.xml.editor
{
    /// <summary>
    ///     Interaction logic for WindowImportXml.xaml
    /// </summary>
    public partial class WindowImportXml
    {
        #region Private fields

        /// <summary>
        /// Shared tree handler that does the item creation, removal and expansion; its TabItem
        /// supplies the file paths and the tree view.
        /// </summary>
        private readonly XETreeViewHandler handler;
        /// <summary>
        /// Selected tree item the import targets; may be null, in which case only the child
        /// operation adds anything.
        /// </summary>
        private readonly XETreeViewItem item;
        /// <summary>
        /// Operation key; only "xml_editor_operation_import_xml_as_child" means add as child, and
        /// any other value with a non-null item means replace.
        /// </summary>
        private readonly string operation;

        #endregion Private fields

        #region Constructors

        public WindowImportXml(XETreeViewHandler treeViewHandler, XETreeViewItem treeViewItem,
            string treeViewHandlerOperation)
        {
            InitializeComponent();

            handler = treeViewHandler;
            item = treeViewItem;
            operation = treeViewHandlerOperation;
        }

        #endregion Constructors

        #region Eventhandler

        private void EventButtonCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void EventButtonOkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var validateOk = false;
                var text = TextBoxXml.Text.Trim();

                //  Load xml as XmlDocument. If cannot load show error message and return
                XmlDocument xmlDocument = null;
                // Resolver is set to null before loading, so this first parse does not fetch
                // external resources.
                var xmlDocumentImported = new XmlDocument();
                xmlDocumentImported.XmlResolver = null;
                xmlDocumentImported.LoadXml(text);
                if (xmlDocumentImported.DocumentElement == null)
                {
                    MessageBox.Show(string
                                        .Format("xml can't be imported.{1}{2}Not found root node.",
                                                Environment.NewLine,
                                                Environment.NewLine),
                                    "Error on import xml",
                                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    return;
                }

                // With XInclude present, the written document is kept in xmlDocument and the text
                // is parsed again through XIncludingReader. The tab's XML file path is the base
                // URI, so relative hrefs resolve against that file. Validation and child building
                // then use the expanded content.
                if (handler.ContainsXInclude(xmlDocumentImported))
                {
                    xmlDocument = xmlDocumentImported;
                    var xmlIncludingReader = new XIncludingReader(XmlReader.Create(new StringReader(text), null,
                        handler.TabItem.FileInfoXML.FullName));
                    xmlDocumentImported = new XmlDocument();
                    xmlDocumentImported.Load(xmlIncludingReader);
                }

                //  Validate xmlDocument with xsd. If cannot validate show error message and return
                var validator = new XEXmlSchemaValidator();
                // A failed validation is not final: answering Yes in the dialog below still sets
                // validateOk.
                if (validator.ValidateXml(xmlDocumentImported, handler.TabItem.FileXSD))
                    validateOk = true;
                else
                {
                    const string startLine = "------------------------------------------------------------------";
                    if (MessageBox.Show(string
                                            .Format("Import xml {0}{1}{2}Schema file: {3}{4}Proceed anyway?",
                                                    Environment.NewLine + (startLine + Environment.NewLine),
                                                    validator.Error,
                                                    Environment.NewLine + Environment.NewLine, handler.TabItem.FileXSD,
                                                    Environment.NewLine + startLine + Environment.NewLine +
                                                    Environment.NewLine),
                                        "Import xml. Error on validate.",
                                        MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.OK) ==
                        MessageBoxResult.Yes)
                        validateOk = true;
                }

                //  All ok, create xe_treeviewitems
                if (validateOk)
                {
                    //  some preparations
                    XmlNode xiInclude = null;
                    // xiInclude is set only when the root element itself is xi:include; nested
                    // includes leave it null.
                    if (xmlDocument != null && xmlDocument.DocumentElement != null &&
                        xmlDocument.DocumentElement.Name.Equals("xi:include"))
                    {
                        xiInclude = xmlDocument.DocumentElement;
                    }
                    XETreeViewItem addedItem = null;
                    // The document takes the node as it was written, with its xi:include elements.
                    XmlNode node = xiInclude == null && xmlDocument != null ? xmlDocument.DocumentElement : xmlDocumentImported.DocumentElement;

                    //  Depending on parameter either create the node as child node or replace existing selected node
                    if (operation.Equals("xml_editor_operation_import_xml_as_child"))
                    {
                        // With no selection the item is added at index 0 under the tree view
                        // itself, and the tree view's context menu is cleared first.
                        if (item == null)
                        {
                            handler.TabItem.TreeView.ContextMenu = null;
                            addedItem = handler.AddItem(node, null, null, 0, xiInclude);
                        }
                        else
                        {
                            addedItem = handler.AddItem(node, item, xiInclude);
                        }
                    }
                    else if (item != null)
                    {
                        // Replace works by inserting the new item at the old item's index and only
                        // then removing the old item. The old item shifts to index+1 but is
                        // removed by reference, so the new item keeps the original position.
                        if (item.Parent is XETreeViewItem)
                        {
                            var addToNode = (XETreeViewItem) item.Parent;
                            var insertIndex = addToNode.Items.IndexOf(item);
                            addedItem = handler.AddItem(node, addToNode, null, insertIndex,
                                xiInclude);
                            handler.RemoveItem(addToNode, item);
                        }
                        else if (item.Parent is TreeView)
                        {
                            var insertIndex = ((TreeView) item.Parent).Items.IndexOf(item);
                            addedItem = handler.AddItem(node, null, null, insertIndex,
                                xiInclude);
                            handler.RemoveItem((TreeView) item.Parent, item);
                        }
                    }

                    //  items created. Now create child items
                    if (addedItem != null)
                    {
                        // Children of the expanded root are passed together with the written
                        // document's children. These are null when there was no XInclude, which
                        // lets the handler pair expanded nodes with their as-written form.
                        handler.AddItems(xmlDocumentImported.DocumentElement.ChildNodes, addedItem,
                            xmlDocument != null && xmlDocument.DocumentElement != null
                                ? xmlDocument.DocumentElement.ChildNodes
                                : null);
                        addedItem.IsSelected = true;
                        handler.ExpandItem(addedItem, true);
                        // Marks the tab as modified only when an item was actually added.
                        handler.TabItem.IsChanged = true;
                    }

                    //  all done. close window
                    Close();
                }
            }
            catch (Exception exception)
            {
                // Any failure, including a parse error from LoadXml, is reported here and the
                // window stays open for correction.
                VALSAFENUtils.ShowException(exception);
            }
        }

        private void EventWindowLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Title reflects the operation only when an item is selected; otherwise it stays
                // "import xml ".
                Title = "import xml ";
                if (item != null)
                    Title = Title +
                            (operation.Equals("xml_editor_operation_import_xml_as_child")
                                ? "as \"" + item.ElementName + "\" child node"
                                : "and replace \"" + item.ElementName + "\" node");
                TextBoxXml.Text = ("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                TextBoxXml.Text += Environment.NewLine;
                // Places the caret after the prefilled declaration line so typing starts on the
                // next line.
                TextBoxXml.CaretIndex = TextBoxXml.Text.Length;
                TextBoxXml.Focus();
            }
            catch (Exception exception)
            {
                VALSAFENUtils.ShowException(exception);
            }
        }

        private void EventButtonClickAddXInclude(object sender, RoutedEventArgs e)
        {
            // Adds a line break only when text follows the last line break. With the prefilled
            // text, the last line break starts exactly where the trimmed text ends, so none is
            // added.
            if (TextBoxXml.Text.LastIndexOf(Environment.NewLine, StringComparison.Ordinal) <
                TextBoxXml.Text.Trim().Length)
                TextBoxXml.Text += Environment.NewLine;
            TextBoxXml.Text += "<xi:include href=\"\" parse=\"xml\" xmlns:xi=\"http://www.w3.org/2001/XInclude\" />";
            // Puts the caret between the empty href quotes by stepping back the length of the text
            // that follows them.
            TextBoxXml.CaretIndex = TextBoxXml.Text.Length - ("\" parse=\"xml\" xmlns:xi=\"http://www.w3.org/2001/XInclude\" />".Length);
            TextBoxXml.Focus();
        }

        #endregion Eventhandler
    }
}
