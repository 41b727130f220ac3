/*
 * Shows the element selected in the XML tree. ShowDetails rebuilds the field grid from the schema
 * entry's attributes and from any other attributes the node carries, shows a text box for simple
 * content, and fills the child list. Edits flow back through the event handlers into
 * WriteAttribute or the node's InnerText, and then mark the tab as changed. The _showing flag is
 * set for the whole of ShowDetails, so change events raised while controls are filled write
 * nothing back. Children of the same schema entry can be reordered, which moves both the XmlNode
 * and the tree item. Every handler reports exceptions through ShowException.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using valsafen.util;

#endregion

namespace valsafen.xml.editor.usercontrols
{
    /// <summary>
    /// The tree of a file beside the details of its selected element: one field per attribute
    /// that the schema allows, the element's text, and the list of its children.
    /// </summary>
    public partial class UCDetails : UserControl
    {
        #region Private Fields

        /// <summary>Set while the pane is filled, so that filling writes nothing back.</summary>
        private bool _showing;

        #endregion

        #region Constructors

        public UCDetails()
        {
            InitializeComponent();
            // The drag-and-drop handler is given this control and the child list; the object is
            // not kept in a field.
            new XEDragDropHandlerListView(this, ListViewChilds);
            // Loaded runs ShowDetails again, because ShowDetails only fills the help browser once
            // IsLoaded is true.
            Loaded += EventUCDetailsLoaded;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Must be set before a non-null item is shown; ShowDetails, IsEditable and the handlers
        /// use it without a null check.
        /// </summary>
        public XETreeViewHandler Handler { get; set; }

        /// <summary>The schema entry of the element shown.</summary>
        public XmlNode ConfigNode { get; private set; }

        /// <summary>
        /// Null when nothing is selected; it is set first in ShowDetails, so IsEditable and the
        /// handlers see the item being shown.
        /// </summary>
        public XETreeViewItem CurrentItem { get; private set; }

        public TreeView TreeView
        {
            get { return TreeViewXml; }
        }

        /// <summary>
        /// False with no item, for an xi:include item, or when the main window is read-only;
        /// checked when controls are built and again on every write.
        /// </summary>
        private bool IsEditable
        {
            get { return CurrentItem != null && !CurrentItem.IsXInclude && !Handler.TabItem.WindowMain.IsReadOnly; }
        }

        #endregion

        #region Public Methods

        public void ShowDetails(XETreeViewItem item)
        {
            // _showing stays true until the finally block, so the controls filled below raise
            // change events that WriteAttribute and the text handler ignore.
            _showing = true;
            try
            {
                CurrentItem = item;
                ConfigNode = item == null ? null : item.ConfigNode;
                // Every call starts from an empty grid with text and help hidden; the later steps
                // show only what applies to this item.
                VALSAFENUtils.ClearGrid(GridFields);
                LabelText.Visibility = Visibility.Collapsed;
                TextBoxText.Visibility = Visibility.Collapsed;
                WebBrowserHelp.Visibility = Visibility.Collapsed;
                // For example, an xi:include item named book shows as "book (xi:include)".
                TextBlockElementName.Text = item == null ? "" : item.ElementName + (item.IsXInclude ? " (xi:include)" : "");
                if (item == null)
                {
                    ShowChilds();
                    return;
                }

                string documentation = Handler.GetDocumentation(ConfigNode);
                // The help browser is filled only once the control is loaded; until then the
                // Loaded handler calls ShowDetails again.
                if (documentation.Length > 0 && IsLoaded)
                {
                    WebBrowserHelp.Visibility = Visibility.Visible;
                    XEUtils.SetWebBrowserAsHelp(WebBrowserHelp, documentation);
                }

                // node is null when the item's Tag is not an XmlElement; fields are then shown
                // empty and no text box appears.
                XmlElement node = item.Tag as XmlElement;
                // Runs only for a root item whose config has an attributes child, and before the
                // loop, so the loop reads the config as this call leaves it.
                if (item.IsRoot && ConfigNode != null && ConfigNode.SelectSingleNode("attributes") != null)
                {
                    XEUtils.AddXsiNoNamespaceSchemaLocation2ConfigNode(item, ConfigNode.SelectSingleNode("attributes"));
                }
                // shown collects the names AddField returns, which may be encoded, so the second
                // loop does not add a field twice.
                List<string> shown = new List<string>();
                foreach (XmlElement config in Handler.GetConfigAttributes(ConfigNode))
                {
                    shown.Add(AddField(item, node, config.GetAttribute("name"), config));
                }
                if (node != null)
                {
                    foreach (XmlAttribute a in node.Attributes)
                    {
                        // Attributes not in the schema still get a field without config; namespace
                        // declarations, xmlns and xmlns:prefix, are skipped.
                        if (!shown.Contains(a.Name) && a.Name != "xmlns" && a.Prefix != "xmlns")
                        {
                            AddField(item, node, a.Name, null);
                        }
                    }
                }

                // The config names a simple type or simple content by "type" or "restriction"; an
                // element of a named simpleType gets neither, nor a complex type or attributes.
                bool simple = ConfigNode == null
                    ? node != null && !node.ChildNodes.OfType<XmlElement>().Any()
                    : Handler.GetConfigBlocks(ConfigNode).Count == 0 &&
                      (ConfigNode.Attributes["type"] != null || ConfigNode.SelectSingleNode("restriction") != null ||
                       Handler.GetComplexType(ConfigNode) == null && Handler.GetConfigAttributes(ConfigNode).Count == 0);
                // With no config, an element without child elements counts as simple:
                // <name>x</name> gets the text box and <list><a/></list> does not. The box is made
                // read-only, not hidden, when the pane is not editable.
                if (simple && node != null)
                {
                    LabelText.Visibility = Visibility.Visible;
                    TextBoxText.Visibility = Visibility.Visible;
                    TextBoxText.Text = node.InnerText;
                    TextBoxText.IsReadOnly = !IsEditable;
                }
                ShowChilds();
            }
            finally
            {
                // Reset even when an exception escapes; otherwise every later edit would be
                // ignored by WriteAttribute and the text handler.
                _showing = false;
            }
        }

        /// <summary>
        /// Fills the child list with one entry per child item of the element shown.
        /// </summary>
        public void ShowChilds()
        {
            // Cleared first, so calling this again after a move rebuilds the list instead of
            // appending to it.
            ListViewChilds.Items.Clear();
            if (CurrentItem == null)
            {
                return;
            }
            // Only XETreeViewItem entries are taken; other entries of Items are skipped.
            List<XETreeViewItem> childs = CurrentItem.Items.OfType<XETreeViewItem>().ToList();
            foreach (XETreeViewItem c in childs)
            {
                // IsVisible is true when another child shares the block and child index: for
                // A(0,1), B(0,1) and C(0,2), A and B get true and C gets false.
                ListViewChilds.Items.Add(new XEObject(c.ElementName, c.ConfigNode)
                {
                    Name = c.ElementName,
                    Addition = c.Addition,
                    AdditionFull = c.AdditionFull,
                    Tag = c,
                    BlockIndex = c.BlockIndex,
                    ElementChildIndex = c.ElementChildIndex,
                    IsSequence = c.IsSequence,
                    IsChoice = c.IsChoice,
                    IsUnbounded = c.IsUnbounded,
                    IsVisible = childs.Any(o => o != c && IsSameEntry(o, c))
                });
            }
        }

        /// <summary>
        /// Adds to found every item below items that is one of elementNames and whose attribute
        /// field holds value.
        /// </summary>
        public ArrayList FindKeyRefItems(ItemCollection items, ArrayList elementNames, string field, string value, ArrayList found)
        {
            // Depth-first over the whole subtree: each item is tested, then its children are
            // searched whatever the result, so matches inside matches are found too. found is
            // filled in place and also returned.
            foreach (XETreeViewItem item in items.OfType<XETreeViewItem>())
            {
                string v;
                if (elementNames.Contains(item.ElementName) && item.XmlAttributes != null &&
                    item.XmlAttributes.TryGetValue(field, out v) && v == value)
                {
                    found.Add(item);
                }
                FindKeyRefItems(item.Items, elementNames, field, value, found);
            }
            return found;
        }

        /// <summary>
        /// Expands the way to the item, selects it and brings it into view.
        /// </summary>
        public void GoToItem(XETreeViewItem item, bool expand)
        {
            // The path is expanded first, so the item lies inside expanded ancestors when it is
            // selected, brought into view and focused.
            Handler.ExpandRoot2Item(item);
            item.IsSelected = true;
            if (expand)
            {
                item.IsExpanded = true;
            }
            item.BringIntoView();
            item.Focus();
        }

        #endregion

        #region Child order

        /// <summary>
        /// Children of the same schema entry: same block and child index.
        /// </summary>
        private static bool IsSameEntry(XETreeViewItem a, XETreeViewItem b)
        {
            // MoveChild swaps only children for which this is true, and ShowChilds uses it to flag
            // children.
            return a.BlockIndex == b.BlockIndex && a.ElementChildIndex == b.ElementChildIndex;
        }

        /// <summary>
        /// Moves a child one place past its next neighbour of the same schema entry, up (-1) or
        /// down (1), in the document and in the tree.
        /// </summary>
        private void MoveChild(XETreeViewItem child, int direction)
        {
            ItemCollection items = CurrentItem.Items;
            // The search starts one step past the child and skips children of other entries: in
            // [A0, X, A1], moving A0 down skips X and stops at A1, index 2.
            int i = items.IndexOf(child) + direction;
            while (i >= 0 && i < items.Count && !IsSameEntry((XETreeViewItem)items[i], child))
            {
                i += direction;
            }
            // A read-only pane, or no same-entry neighbour in that direction, leaves everything
            // unchanged.
            if (!IsEditable || i < 0 || i >= items.Count)
            {
                return;
            }
            XETreeViewItem neighbour = (XETreeViewItem)items[i];
            XmlNode model = Handler.ModelNode(child);
            XmlNode other = Handler.ModelNode(neighbour);
            if (direction < 0)
            {
                // XmlNode.InsertBefore and InsertAfter move a node that is already in the tree, so
                // the document node changes place and is not copied.
                model.ParentNode.InsertBefore(model, other);
            }
            else
            {
                model.ParentNode.InsertAfter(model, other);
            }
            // The child is removed before the neighbour's index is read: [X, A1] is left, A1 is at
            // 1, and moving down inserts at 2, giving [X, A1, A0].
            items.Remove(child);
            items.Insert(items.IndexOf(neighbour) + (direction < 0 ? 0 : 1), child);
            // The list is rebuilt to show the new order, then the tab is marked as changed.
            ShowChilds();
            Handler.TabItem.IsChanged = true;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Adds the label, input and hints of one attribute; returns the attribute's name.
        /// </summary>
        private string AddField(XETreeViewItem item, XmlElement node, string name, XmlElement config)
        {
            string type = config == null ? "" : config.GetAttribute("type");
            // For the schema-location type, XEUtils encodes the name before it is used as the
            // attribute name; other names are used as given.
            string attributeName = type == XEXSDParser.TYPE_NO_NAMESPACE_SCHEMA_LOCATION ? XEUtils.EncodeXmlName(name) : name;
            // The field starts with the node's current value, or empty when the node or the
            // attribute is missing.
            XmlAttribute attribute = node == null ? null : node.Attributes[attributeName];
            XEObject xeo = new XEObject(attributeName, config)
            {
                Name = attributeName,
                Type = type,
                DefaultValue = config == null ? null : config.GetAttribute("default"),
                IsRequired = config != null && config.GetAttribute("use") == "required",
                Description = Handler.GetDocumentation(config),
                InputValue = attribute == null ? "" : attribute.Value,
                Tag = item
            };
            // A field that is a key of the root's schema is registered on the item under the key's
            // name.
            xeo.SchemaKey = FindSchemaKey(item, attributeName);
            if (xeo.SchemaKey != null)
            {
                xeo.IsSchemaKey = true;
                item.HasSchemaKeyValues = true;
                item.Add2SchemaKeyValues(xeo.SchemaKey, xeo);
            }

            // Each field takes a new Auto row: label in column 0, input in column 1, hints in
            // column 2.
            int row = GridFields.RowDefinitions.Count;
            GridFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Label label = new Label { Content = XEUtils.NormalizeName4Show(attributeName) + (xeo.IsRequired ? " *" : "") };
            if (xeo.Description.Length > 0)
            {
                label.ToolTip = XEUtils.CreateWebBrowserToolTip(xeo.Description);
            }
            AddToGrid(label, row, 0);

            List<string> enumeration = GetEnumeration(config);
            FrameworkElement input;
            // An attribute with enumeration values gets a combo box; any other gets a text input.
            if (enumeration.Count > 0)
            {
                XEComboBox cb = new XEComboBox(this) { DisplayMemberPath = "Name", IsEnabled = IsEditable, InitialValue = xeo.InputValue, Tag = xeo, Margin = new Thickness(2) };
                if (!xeo.IsRequired)
                {
                    // Optional attributes get an empty first entry; selecting it writes "", which
                    // removes the attribute.
                    cb.Items.Add(new XEObject("", config) { Name = "" });
                }
                foreach (string value in enumeration)
                {
                    XEObject o = new XEObject(value, config) { Name = value, InputValue = value };
                    cb.Items.Add(o);
                    // The handler is attached only after this initial selection, so it writes
                    // nothing; a value not in the list leaves nothing selected.
                    if (value == xeo.InputValue)
                    {
                        cb.SelectedItem = o;
                    }
                }
                cb.SelectionChanged += EventComboBoxFieldSelectionChanged;
                input = cb;
            }
            else
            {
                XETextBlockAutoShrink tb = new XETextBlockAutoShrink { Text = xeo.InputValue, IsReadOnly = !IsEditable, Tag = xeo, Margin = new Thickness(2) };
                // Editor settings come from the config's annotation/documentation child of that
                // name, if one exists; without config, null is passed.
                XmlNode editorConfig = config == null ? null : config.SelectSingleNode("annotation/documentation/" + XEElementProperties.ELEMENT_NAME);
                XEElementProperties properties = new XEElementProperties(editorConfig);
                properties.Set(tb, 200, 0);
                tb.TextChanged += EventTextBoxFieldTextChanged;
                // The field becomes a password input either through those settings or when the
                // handler lists the attribute name; the text box and its password controls are
                // then placed side by side.
                if (properties.IsPassword || Handler.PasswordElements.Contains(attributeName))
                {
                    tb.IsPassword = true;
                    StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
                    tb.PasswordBox.IsEnabled = IsEditable;
                    tb.PasswordBoxFake.IsEnabled = IsEditable;
                    sp.Children.Add(tb);
                    sp.Children.Add(tb.PasswordBox);
                    sp.Children.Add(tb.PasswordBoxFake);
                    sp.Children.Add(tb.PasswordButton);
                    input = sp;
                }
                else
                {
                    input = tb;
                }
            }
            xeo.Input = input;
            AddToGrid(input, row, 1);

            StackPanel hints = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(xeo.DefaultValue))
            {
                hints.Children.Add(new TextBlock { Text = "default: " + xeo.DefaultValue, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(5, 0, 0, 0) });
            }
            // The Usages button appears only when the root config has a keyref that refers to this
            // key.
            if (xeo.IsSchemaKey && Handler.GetRoot().ConfigNode.SelectSingleNode("keys/keyref[@refer='" + xeo.SchemaKey + "']") != null)
            {
                Button usages = new Button { Content = "Usages", Tag = xeo, Margin = new Thickness(5, 0, 0, 0), ToolTip = "Usages of key " + xeo.SchemaKey };
                usages.Click += EventButtonUsagesClick;
                hints.Children.Add(usages);
            }
            AddToGrid(hints, row, 2);
            return attributeName;
        }

        private void AddToGrid(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            GridFields.Children.Add(element);
        }

        /// <summary>
        /// The enumeration values of an attribute entry, inline or through its named simpleType.
        /// </summary>
        private List<string> GetEnumeration(XmlElement config)
        {
            List<string> values = new List<string>();
            if (config == null)
            {
                return values;
            }
            XmlNode restriction = config.SelectSingleNode("restriction");
            // Without an inline restriction, a simpleType attribute names a top-level simpleType
            // of the config document: for simpleType="color" the query is
            // simpleType[@name='color']/restriction.
            if (restriction == null && config.HasAttribute("simpleType"))
            {
                restriction = config.OwnerDocument.DocumentElement.SelectSingleNode("simpleType[@name='" + config.GetAttribute("simpleType") + "']/restriction");
            }
            if (restriction != null)
            {
                // Enumeration values are taken in document order; without a restriction the list
                // stays empty.
                values.AddRange(restriction.SelectNodes("enumeration/@value").Cast<XmlAttribute>().Select(a => a.Value));
            }
            return values;
        }

        /// <summary>
        /// The name of the root's schema key whose selector names the item's element and whose
        /// field is the attribute; null when there is none.
        /// </summary>
        private string FindSchemaKey(XETreeViewItem item, string attributeName)
        {
            XETreeViewItem root = Handler.GetRoot();
            if (root == null || root.ConfigNode == null)
            {
                return null;
            }
            // A key matches when its first field's xpath is "@" plus the attribute name and a
            // selector ends in the element name. For "items/item" only "item" is compared, and a
            // selector without '/' is compared whole.
            foreach (XmlElement key in root.ConfigNode.SelectNodes("keys/key"))
            {
                XmlElement field = (XmlElement)key.SelectSingleNode("field");
                if (field == null || field.GetAttribute("xpath") != "@" + attributeName)
                {
                    continue;
                }
                foreach (XmlElement selector in key.SelectNodes("selector"))
                {
                    string xpath = selector.GetAttribute("xpath");
                    if (xpath.Substring(xpath.LastIndexOf('/') + 1) == item.ElementName)
                    {
                        // The first matching key in document order wins.
                        return key.GetAttribute("name");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a field into the element's node; an empty optional value removes the attribute.
        /// </summary>
        private void WriteAttribute(XEObject xeo, string value)
        {
            // Ignores change events raised while ShowDetails fills the controls, and all writes in
            // a non-editable pane.
            if (_showing || !IsEditable)
            {
                return;
            }
            XETreeViewItem item = (XETreeViewItem)xeo.Tag;
            XmlElement node = (XmlElement)item.Tag;
            // An empty value removes an optional attribute; a required one is kept and set to
            // empty.
            if (value.Length == 0 && !xeo.IsRequired)
            {
                node.RemoveAttribute(xeo.Name);
            }
            else
            {
                XmlAttribute a = node.Attributes[xeo.Name];
                if (a == null)
                {
                    // A missing attribute is created: the schema-location type gets the attribute
                    // XEUtils creates, and others get a plain attribute with the field's name.
                    a = xeo.Type == XEXSDParser.TYPE_NO_NAMESPACE_SCHEMA_LOCATION
                        ? XEUtils.CreateXsiNoNamespaceSchemaLocationAttribute(node.OwnerDocument)
                        : node.OwnerDocument.CreateAttribute(xeo.Name);
                    node.Attributes.Append(a);
                }
                a.Value = value;
            }
            // xeo keeps the last written value; SetItemAdditions is called only after the node has
            // changed.
            xeo.InputValue = value;
            Handler.SetItemAdditions(item);
            Handler.TabItem.IsChanged = true;
        }

        #endregion

        #region Eventhandler

        /// <summary>
        /// The help browser can show a page only once the pane is in a window, so the details
        /// are shown again then.
        /// </summary>
        private void EventUCDetailsLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowDetails(TreeViewXml.SelectedItem as XETreeViewItem);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                // Every selection change rebuilds the pane; a null selection clears it.
                ShowDetails(TreeViewXml.SelectedItem as XETreeViewItem);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventTextBoxFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The Tag is the XEObject built in AddField, whose own Tag leads back to the item
                // and its node.
                TextBox tb = (TextBox)sender;
                WriteAttribute((XEObject)tb.Tag, tb.Text);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventComboBoxFieldSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                XEComboBox cb = (XEComboBox)sender;
                XEObject selected = cb.SelectedItem as XEObject;
                // No selection writes an empty value.
                WriteAttribute((XEObject)cb.Tag, selected == null ? "" : selected.Name);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventTextBoxTextTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Writes only outside ShowDetails, when editable, and for an XmlElement; setting
                // InnerText replaces all of the element's children with the text.
                if (_showing || !IsEditable || !(CurrentItem.Tag is XmlElement))
                {
                    return;
                }
                ((XmlElement)CurrentItem.Tag).InnerText = TextBoxText.Text;
                Handler.TabItem.IsChanged = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventButtonUsagesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                XEObject xeo = (XEObject)((Button)sender).Tag;
                // Find gets the tree item first and then the field's object.
                Handler.TabItem.WindowMain.Usages.Find(this, new ArrayList { xeo.Tag, xeo });
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventButtonChildUpClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag is a child-list entry whose Tag is the tree item; -1 moves it
                // up.
                MoveChild((XETreeViewItem)((XEObject)((Button)sender).Tag).Tag, -1);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventButtonChildDownClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MoveChild((XETreeViewItem)((XEObject)((Button)sender).Tag).Tag, 1);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventListViewChildsMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                XEObject xeo = ListViewChilds.SelectedItem as XEObject;
                if (xeo != null)
                {
                    // Goes to the child in the tree without expanding it.
                    GoToItem((XETreeViewItem)xeo.Tag, false);
                }
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #endregion
    }
}
