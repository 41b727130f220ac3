/*
 * Shows, in a WPF tab page, where a schema key value is referenced by keyref items in an editor
 * tree. Find reads the keyref definitions for the root element from the configuration document,
 * derives the element names and field to match, and has UCDetails collect the matching items. It
 * then adds them as a new result group at the top of the local tree. Double-clicking a selected
 * entry brings the owning editor tab to the front and navigates to the item. The close commands in
 * the header menu are passed on to the owning XEUsages container.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Xml;
using System.Collections;
using System.ComponentModel;

using valsafen.xml.editor.usercontrols;

using valsafen.util;

namespace valsafen.xml.editor
{
    /// <summary>
    /// A results tab tied to one editor tab (_parentTab) and one details control, whose handler
    /// supplies the root item and the tree that is searched.
    /// </summary>
    public class XEUsagesTabItem : TabItem, INotifyPropertyChanged
    {
        private XEUsages _parent;
        private UCDetails _ucDetails;
        private XETabItem _parentTab;
        private TreeView _treeView;

        public event PropertyChangedEventHandler PropertyChanged;

        public XEUsagesTabItem(UCDetails ucDetails, XEUsages parent)
        {
            _ucDetails = ucDetails;
            // Must be set before SetHeader and CreateMain, which read the file name and the window
            // resources from this tab.
            _parentTab = ucDetails.Handler.TabItem;
            _parent = parent;            
            SetHeader();
            CreateMain();
        }
        private void CreateMain()
        {
            ScrollViewer sv = new ScrollViewer();
            sv.Margin = new Thickness(10, 0, 10, 0);
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Scrolls by whole items rather than by pixels.
            sv.CanContentScroll = true;
            sv.Background = Brushes.White;

            _treeView = new TreeView();
            _treeView.ItemContainerStyle = (Style)_parentTab.WindowMain.Resources["valsafenUsagesTreeViewItem"];

            _treeView.ContextMenu = null;
            
            sv.Content = _treeView;
            
            this.Content = sv;
            this.Background = Brushes.White;
        }
        public void SetHeader()
        {
            TextBlock tb = new TextBlock();
            tb.Text = _parentTab.FileInfoXML.Name;
            this.Header = tb;

            // The menu is attached to the tab itself; the TextBlock only carries the file name.
            CreateContextMenu(tb);
        }
        private void CreateContextMenu(TextBlock tb)
        {
            ContextMenu menu = new ContextMenu();

            MenuItem mi = new MenuItem();
            mi.Header = "Close";
            mi.ToolTip = "Close file";
            mi.Click += new RoutedEventHandler(mi_closeTab_Click);
            menu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Close all";
            mi.ToolTip = "Close all tabs";
            mi.Click += new RoutedEventHandler(mi_closeAllTabs_Click);
            menu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = "Close all but this";
            mi.ToolTip = mi.Header;
            mi.Click += new RoutedEventHandler(mi_closeTabs_Click);
            menu.Items.Add(mi);

            menu.Items.Add(new Separator());

            mi = new MenuItem();
            mi.Header = "Clear";
            mi.ToolTip = mi.Header;
            mi.Click += new RoutedEventHandler(mi_clearTab_Click);
            menu.Items.Add(mi);

            this.ContextMenu = menu;
        }
        private void mi_closeTabs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is false here for "Close all but this" and true in
                // mi_closeAllTabs_Click for "Close all".
                _parent.CloseTabs(this, false);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }
        private void mi_closeTab_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _parent.CloseTab(this);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }
        private void mi_closeAllTabs_Click(object sender, RoutedEventArgs e)
        {
            try
            {                
                _parent.CloseTabs(this, true);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }
        private void mi_clearTab_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removes every result group but keeps the tab open.
                _treeView.Items.Clear();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }
        /// <summary>
        /// Expects list[0] to be the XETreeViewItem whose usages are wanted and list[1] its
        /// XEObject, which holds SchemaKey and InputValue; returns with no change when there is no
        /// schema key.
        /// </summary>
        public void Find(ArrayList list)
        {
            XETreeViewItem tvi = (XETreeViewItem)list[0];
            XEObject xeo = (XEObject)list[1];

            if (xeo.SchemaKey == null)
            {
                return;
            }

            XETreeViewItem itemRoot = _ucDetails.Handler.GetRoot();

            // For root "config" and key "userKey" this selects
            // ./schema/element[@name='config']/keys/keyref[@refer='userKey']/selector/@xpath,
            // giving one attribute per matching keyref.
            string select = "./schema/element[@name='" + itemRoot.ElementName + "']/keys/keyref[@refer='" + xeo.SchemaKey + "']/selector/@xpath";
            XmlNodeList xmlNodes = _ucDetails.ConfigNode.OwnerDocument.SelectNodes(select);
            if (xmlNodes == null || xmlNodes.Count == 0)
                throw new Exception("schema keyref refer " + xeo.SchemaKey + " not found: " + select);

            ArrayList keyNodes = new ArrayList();
            foreach (XmlAttribute a in xmlNodes)
            {
                // Keeps only the last path step, e.g. "./list/item" becomes "item"; a value with
                // no slash is kept whole, because LastIndexOf returns -1.
                string s = a.Value.Substring(a.Value.LastIndexOf('/') + 1);
                keyNodes.Add(s);
            }
            select = "./schema/element[@name='" + itemRoot.ElementName + "']/keys/keyref[@refer='" + xeo.SchemaKey + "']/field/@xpath";

            // Only the first matching field is used, and its first character is dropped, e.g.
            // "@id" becomes "id".
            String field = _ucDetails.ConfigNode.OwnerDocument.SelectSingleNode(select).Value.Substring(1);

            // Collapses earlier result groups so the new group, inserted at the top, is the one
            // left open.
            foreach (System.Windows.Controls.TreeViewItem item in _treeView.Items)
            {
                item.IsExpanded = false;
            } 
            
            // Searches the editor tab's tree, not this one, starting from an empty list that
            // collects the matches.
            ArrayList items = _ucDetails.FindKeyRefItems(_ucDetails.Handler.TabItem.TreeView.Items, keyNodes, field, xeo.InputValue, new ArrayList());
            XEUsagesTreeViewItem itemParent = new XEUsagesTreeViewItem();
            itemParent.HeaderPart1 = "Usages of " + tvi.ElementName;
            itemParent.HeaderPart2 = tvi.AdditionFull;
            // Three matches give " (found 3)"; a null result gives " (found 0)".
            itemParent.HeaderPart3 = " (found " + (items == null ? "0" : "" + items.Count) + ")";
            itemParent.Style = (Style)_parentTab.WindowMain.Resources["valsafenUsagesTreeViewItem"];
            // Tag holds the source editor item, which the double-click handler reads back for
            // navigation.
            itemParent.Tag = tvi;
            itemParent.ToolTip = "Go to " + tvi.ElementName;
            itemParent.Cursor = Cursors.Hand;
            itemParent.ContextMenu = null;
            itemParent.MouseDoubleClick += new MouseButtonEventHandler(tvItem_MouseDoubleClick);
            
            if (items != null)
            {
                foreach (XETreeViewItem item in items)
                {
                    XEUsagesTreeViewItem itemChild = new XEUsagesTreeViewItem();
                    itemChild.HeaderPart1 = item.ElementName;
                    itemChild.HeaderPart2 = item.AdditionFull;
                    itemChild.Style = (Style)_parentTab.WindowMain.Resources["valsafenUsagesTreeViewItem"];
                    itemChild.Tag = item;
                    itemChild.ToolTip = "Go to " + item.ElementName;
                    itemChild.Cursor = Cursors.Hand;
                    itemChild.ContextMenu = null;
                    itemChild.MouseDoubleClick += new MouseButtonEventHandler(tvItem_MouseDoubleClick);
                    itemParent.Items.Add(itemChild);
                }
                // Expanded only when there is a result list to show.
                itemParent.IsExpanded = true;
            }
            // Inserted at index 0 so the newest search appears first.
            _treeView.Items.Insert(0, itemParent);
        }
        private void tvItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click events bubble from a child entry up to its group, which has the same
            // handler; marking the event handled, and checking IsSelected below, keeps navigation
            // to the single entry that was clicked.
            e.Handled = true;
            try
            {
                XEUsagesTreeViewItem tvi = (XEUsagesTreeViewItem)sender;                
                if (!tvi.IsSelected)
                {
                    return;
                }
                // Switches the left tab control to the editor tab first, so that the item
                // navigated to can be seen.
                if (!_ucDetails.Handler.TabItem.WindowMain.TabControlLeft.SelectedItem.Equals(_parentTab))
                {
                    _ucDetails.Handler.TabItem.WindowMain.TabControlLeft.SelectedItem = _parentTab;
                }
                XETreeViewItem itemParent = (XETreeViewItem)tvi.Tag;
                
                _ucDetails.GoToItem(itemParent, false);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
            finally 
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The editor tab whose tree was searched and whose file name forms the header.
        /// </summary>
        public XETabItem ParentTab
        {
            get { return _parentTab; }
        }
    }
}
