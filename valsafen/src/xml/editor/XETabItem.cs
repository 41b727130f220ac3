#region

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;
using valsafen.xml.editor.usercontrols;

#endregion

namespace valsafen.xml.editor
{
    /// <summary>
    /// One open XML file: its document, its schema, and the tree and details pane that edit it.
    /// </summary>
    public class XETabItem : TabItem
    {
        #region Private Fields

        private bool _isChanged;
        private readonly TextBlock _header = new TextBlock();
        private readonly TextBlock _statusBarInfoLeft = new TextBlock();

        #endregion

        #region Constructors

        public XETabItem(XEWindowMain windowMain, FileInfo fileInfoXML)
        {
            WindowMain = windowMain;
            FileInfoXML = fileInfoXML;

            UCDetails = new UCDetails();
            Handler = new XETreeViewHandler(this, UCDetails);
            UCDetails.Handler = Handler;

            StatusBar statusBar = new StatusBar();
            statusBar.Items.Add(new StatusBarItem { Content = _statusBarInfoLeft });
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(statusBar, Dock.Bottom);
            panel.Children.Add(statusBar);
            panel.Children.Add(UCDetails);
            Content = panel;

            Header = _header;
            ToolTip = fileInfoXML.FullName;
            SetHeader();
        }

        #endregion

        #region Properties

        public XEWindowMain WindowMain { get; private set; }

        public XETreeViewHandler Handler { get; private set; }

        public UCDetails UCDetails { get; private set; }

        public FileInfo FileInfoXML { get; private set; }

        /// <summary>
        /// The schema file of the document: from its xsi:noNamespaceSchemaLocation, else the one
        /// picked in the schema box; null while it has none.
        /// </summary>
        public string FileXSD { get; set; }

        public XmlDocument XmlDocument { get; private set; }

        public TreeView TreeView
        {
            get { return UCDetails.TreeView; }
        }

        /// <summary>Shown as a "*" after the file name in the header.</summary>
        public bool IsChanged
        {
            get { return _isChanged; }
            set
            {
                _isChanged = value;
                SetHeader();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the file, finds its schema and builds the tree.
        /// </summary>
        public void Load()
        {
            XmlDocument = new XmlDocument();
            XmlDocument.Load(FileInfoXML.FullName);

            XmlAttribute location = XmlDocument.DocumentElement == null ? null
                : XmlDocument.DocumentElement.Attributes[XEUtils.ATTRIBUTE_NAME_NO_NAMESPACE_SCHEMA_LOCATION];
            if (location != null)
            {
                FileXSD = XEUtils.GetXsdPath(location.Value, FileInfoXML);
            }
            Handler.Load();
            IsChanged = false;
        }

        public void SetStatusBarInfoLeft(string info)
        {
            _statusBarInfoLeft.Text = info;
        }

        /// <summary>
        /// The next item after the selected one (or from the root) that the finder matches, up
        /// to the end of the tree; null when none does.
        /// </summary>
        public XETreeViewItem Find(XEFinder finder)
        {
            XETreeViewItem selected = TreeView.SelectedItem as XETreeViewItem;
            XETreeViewItem item = selected == null ? Handler.GetRoot() : Next(selected);
            while (item != null)
            {
                if (Matches(item, finder))
                {
                    return item;
                }
                item = Next(item);
            }
            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The walk ends where FindNextItem comes back to the item itself or to a top-level item.
        /// </summary>
        private static XETreeViewItem Next(XETreeViewItem item)
        {
            XETreeViewItem next = XETreeViewHandlerHelper.FindNextItem(item);
            if (next == null || next == item || !(next.Parent is XETreeViewItem))
            {
                return null;
            }
            return next;
        }

        private static bool Matches(XETreeViewItem item, XEFinder finder)
        {
            if (finder.IsElementNameSearch && finder.Match(item.ElementName, finder.Search))
            {
                return true;
            }
            XmlNode node = item.Tag as XmlNode;
            if (node == null || node.Attributes == null)
            {
                return false;
            }
            foreach (XmlAttribute a in node.Attributes)
            {
                if (finder.IsAttributeNameSearch && finder.Match(a.Name, finder.Search))
                {
                    return true;
                }
                if (finder.IsAttributeValueSearch && finder.Match(a.Value, finder.Search))
                {
                    return true;
                }
                if (finder.IsAttributeNameValueSearch && finder.AttributeName != null &&
                    finder.Match(a.Name, finder.AttributeName) && finder.Match(a.Value, finder.AttributeValue))
                {
                    return true;
                }
            }
            return false;
        }

        private void SetHeader()
        {
            _header.Text = FileInfoXML.Name + (_isChanged ? " *" : "");
            if (WindowMain != null)
            {
                WindowMain.Usages.UpdateParentTab(this);
            }
        }

        #endregion
    }
}
