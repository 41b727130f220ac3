/*
 * Keeps one tab per open XML file, a usages panel below them, and the controls that plug-ins from
 * the program's "plugins" folder add to the toolbar, the menu and tree context menus. Tabs are
 * opened through CreateTab, written through SaveTab, which then runs each plug-in's autosave, and
 * closed through CloseTab, which asks about unsaved edits, closes the usages tabs belonging to the
 * tab and drops a pending paste item taken from it. Plug-in enabled state is recomputed after each
 * tab open or close and after each selection change of the tab control itself. A plug-in click
 * hands the selected tab's file, schema and document to that plug-in. Read-only mode disables the
 * Save menu, makes SaveTab return at once and lets CloseTab discard edits without asking.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using Microsoft.Win32;
using valsafen.util;

#endregion

namespace valsafen.xml.editor
{
    /// <summary>
    /// The editor's main window: one XETabItem per open file, the usages panel below, and the
    /// plug-ins' toolbar, menu and context menu entries.
    /// </summary>
    public partial class XEWindowMain : Window
    {
        #region Constructors

        /// <summary>
        /// Order matters: InitializeComponent creates the named controls that XEUsages and
        /// AddPlugin use, and Plugins must exist before LoadPlugins adds to it.
        /// </summary>
        public XEWindowMain()
        {
            InitializeComponent();

            DesktopAlerts = new List<DesktopAlert>();
            Plugins = new List<IXEPlugin>();
            Schema = new XESchema();
            Usages = new XEUsages(TabControlUsages);

            XEUtils.UpdateSettings();
            LoadPlugins();
            // No tab is open yet, so SelectedTab is null here and every plug-in marked
            // IsXmlTabDependent starts disabled.
            SetPluginsEnabled();
        }

        #endregion

        #region Properties

        /// <summary>The item that was cut or copied, waiting to be pasted.</summary>
        public XETreeViewItem PasteObj { get; set; }

        public List<DesktopAlert> DesktopAlerts { get; private set; }

        public List<IXEPlugin> Plugins { get; private set; }

        /// <summary>Parsed schemas of all tabs, per resolved schema path.</summary>
        public XESchema Schema { get; private set; }

        public XEUsages Usages { get; private set; }

        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not an XETabItem.
        /// </summary>
        public XETabItem SelectedTab
        {
            get { return TabControlLeft.SelectedItem as XETabItem; }
        }

        #endregion

        #region Public Methods

        public void SetWaitForAll()
        {
            // The override applies to the whole application until it is set back to null, so each
            // call needs a matching ResetWaitForAll, as CreateTab makes in its finally block.
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void ResetWaitForAll()
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Read-only blocks every edit and save, in the open tabs and in tabs opened later.
        /// </summary>
        public void SetIsReadOnly(bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
            MenuItemSave.IsEnabled = !isReadOnly;
            Title = isReadOnly ? "XML Editor (read-only)" : "XML Editor";
            // Each open tab redraws its schema combo box and its details view so that they pick up
            // the new flag; the details view is redrawn for the tree's current selection, which
            // may be null.
            foreach (XETabItem tab in TabControlLeft.Items)
            {
                tab.Handler.SetComboBoxSchemaValues();
                tab.UCDetails.ShowDetails(tab.TreeView.SelectedItem as XETreeViewItem);
            }
        }

        /// <summary>
        /// Opens the file in a new tab, or selects its tab when it is open already.
        /// </summary>
        public XETabItem CreateTab(string file, bool select)
        {
            try
            {
                FileInfo fi = new FileInfo(file);
                // FileInfo resolves the path to a full path and the match ignores case, so
                // "C:\a.xml" and "c:\A.XML" select the same tab instead of opening a second one.
                XETabItem tab = TabControlLeft.Items.Cast<XETabItem>()
                    .FirstOrDefault(t => t.FileInfoXML.FullName.Equals(fi.FullName, StringComparison.OrdinalIgnoreCase));
                if (tab == null)
                {
                    SetWaitForAll();
                    tab = new XETabItem(this, fi);
                    // Load runs before the tab is added, so a file that fails to load goes to the
                    // catch block and no half-loaded tab appears.
                    tab.Load();
                    TabControlLeft.Items.Add(tab);
                }
                if (select)
                {
                    tab.IsSelected = true;
                }
                // Recomputed because opening or selecting a tab can enable the plug-ins that
                // depend on an XML tab.
                SetPluginsEnabled();
                return tab;
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
                // Callers get null after a failure; the error has already been shown here.
                return null;
            }
            finally
            {
                ResetWaitForAll();
            }
        }

        /// <summary>
        /// Writes the tab's document in its encoding, clears the changed mark and lets every
        /// plug-in run its autosave.
        /// </summary>
        public void SaveTab(XETabItem tab)
        {
            if (tab == null || IsReadOnly)
            {
                return;
            }
            // The changed mark is cleared only after the write returns, so a failed write leaves
            // the tab marked changed and the exception goes to the caller.
            XEUtils.WriteXml2File(tab.XmlDocument, tab.FileInfoXML.FullName, tab.Handler.XmlEncoding);
            tab.IsChanged = false;
            foreach (IXEPlugin plugin in Plugins)
            {
                // Each plug-in gets its own try block, so one failing autosave neither stops the
                // others nor undoes the file that was already written.
                try
                {
                    plugin.AutosaveCurrentTabXml(tab.FileInfoXML, tab.FileXSD);
                }
                catch (Exception ex)
                {
                    VALSAFENUtils.ShowException(ex);
                }
            }
        }

        /// <summary>
        /// Asks to save a changed tab; false when the user cancels.
        /// </summary>
        public bool CloseTab(XETabItem tab)
        {
            // An unchanged tab, or any tab in read-only mode, closes without asking and its edits
            // are discarded.
            if (tab.IsChanged && !IsReadOnly)
            {
                MessageBoxResult r = MessageBox.Show("Save changes of \"" + tab.FileInfoXML.Name + "\"?", "Close",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (r == MessageBoxResult.Cancel)
                {
                    return false;
                }
                if (r == MessageBoxResult.Yes)
                {
                    // If saving throws, the exception leaves this method before the tab is
                    // removed, so the tab stays open with its edits.
                    SaveTab(tab);
                }
            }
            TabControlLeft.Items.Remove(tab);
            // The matching usages tabs are collected into a list first, so the loop does not run
            // over the Items collection while Usages.CloseTab may change it.
            foreach (XEUsagesTabItem usages in TabControlUsages.Items.Cast<XEUsagesTabItem>().Where(u => u.ParentTab == tab).ToList())
            {
                Usages.CloseTab(usages);
            }
            // A cut or copied item from the closed tab's details view is dropped so that a later
            // paste cannot take it from a closed document.
            if (PasteObj != null && PasteObj.ucDetails == tab.UCDetails)
            {
                PasteObj = null;
            }
            SetPluginsEnabled();
            return true;
        }

        /// <summary>
        /// The plug-ins' entries for a tree item's context menu.
        /// </summary>
        public IEnumerable<MenuItem> GetPluginContextMenuItems()
        {
            // Entries are produced lazily, when the caller enumerates; the filter matches the
            // condition under which AddPlugin stored a menu item for the plug-in.
            foreach (IXEPlugin plugin in Plugins.Where(p => !string.IsNullOrEmpty(p.ContextMenuName)))
            {
                MenuItem mi = (MenuItem)_pluginContextItems[plugin];
                // The same MenuItem is reused for every context menu, and a WPF element can have
                // only one logical parent, so it is detached from the menu that showed it last
                // before it is handed out again.
                ItemsControl owner = mi.Parent as ItemsControl;
                if (owner != null)
                {
                    owner.Items.Remove(mi);
                }
                // Context menu items are not in _pluginControls, so their enabled state is copied
                // here each time a menu is built.
                mi.IsEnabled = plugin.IsEnabled;
                yield return mi;
            }
        }

        #endregion

        #region Plugins

        /// <summary>
        /// Maps each plug-in with a context menu name to its menu item, stored as object and cast
        /// back in GetPluginContextMenuItems.
        /// </summary>
        private readonly Dictionary<IXEPlugin, object> _pluginContextItems = new Dictionary<IXEPlugin, object>();
        /// <summary>
        /// Toolbar buttons and menu bar items, each with its plug-in in Tag, so SetPluginsEnabled
        /// can copy the plug-in's state to the control.
        /// </summary>
        private readonly List<Control> _pluginControls = new List<Control>();

        /// <summary>
        /// Creates every IXEPlugin type found in the DLLs of the "plugins" folder beside the
        /// program.
        /// </summary>
        private void LoadPlugins()
        {
            // BaseDirectory is the program's own folder, independent of the current working
            // directory.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
            {
                // The try block is per DLL: a DLL that fails to load, whose types cannot be listed
                // or whose plug-in constructor throws is reported and the remaining DLLs still
                // load, while plug-ins from that DLL that were added before the failure stay
                // added.
                try
                {
                    Assembly assembly = Assembly.LoadFrom(dll);
                    // Interfaces and abstract classes are skipped because Activator cannot create
                    // them; a plug-in class without a public parameterless constructor throws into
                    // the catch block.
                    foreach (Type type in assembly.GetTypes().Where(t => typeof(IXEPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    {
                        IXEPlugin plugin = (IXEPlugin)Activator.CreateInstance(type);
                        plugin.Assembly = assembly;
                        // For example "plugins\Tools.dll" gives "Tools".
                        plugin.ExecutableNameWithoutExtension = Path.GetFileNameWithoutExtension(dll);
                        // Set before AddPlugin, which reads the plug-in's names, images and
                        // context menu item.
                        plugin.AppWindow = this;
                        AddPlugin(plugin);
                    }
                }
                catch (Exception ex)
                {
                    VALSAFENUtils.ShowException(new Exception("Plugin " + dll + ": " + ex.Message, ex));
                }
            }
        }

        private void AddPlugin(IXEPlugin plugin)
        {
            Plugins.Add(plugin);
            if (!string.IsNullOrEmpty(plugin.ToolBarName))
            {
                // Without an image the button shows the toolbar name, and without a tooltip the
                // name is used too; the object casts let ?? mix an image with a string.
                Button b = new Button { Content = (object)plugin.ToolBarImage ?? plugin.ToolBarName, ToolTip = (object)plugin.ToolBarToolTip ?? plugin.ToolBarName, Tag = plugin };
                b.Click += EventPluginClick;
                ToolBarPlugins.Items.Add(b);
                // Made visible once at least one plug-in adds a button; the menu bar entry below
                // works the same way.
                ToolBarPlugins.Visibility = Visibility.Visible;
                _pluginControls.Add(b);
            }
            if (!string.IsNullOrEmpty(plugin.MenuBarName))
            {
                MenuItem mi = new MenuItem { Header = plugin.MenuBarName, Icon = plugin.MenuBarImage, ToolTip = plugin.MenuBarToolTip, Tag = plugin };
                mi.Click += EventPluginClick;
                MenuItemPlugins.Items.Add(mi);
                MenuItemPlugins.Visibility = Visibility.Visible;
                _pluginControls.Add(mi);
            }
            if (!string.IsNullOrEmpty(plugin.ContextMenuName))
            {
                // A plug-in may supply its own MenuItem; it is not placed in any menu here,
                // GetPluginContextMenuItems hands it out per context menu.
                MenuItem mi = plugin.ContextMenuItem ?? new MenuItem { Header = plugin.ContextMenuName };
                mi.Tag = plugin;
                mi.Click += EventPluginClick;
                _pluginContextItems[plugin] = mi;
            }
        }

        /// <summary>
        /// A plug-in that depends on an XML tab is enabled only while a tab is open.
        /// </summary>
        private void SetPluginsEnabled()
        {
            bool hasTab = SelectedTab != null;
            foreach (IXEPlugin plugin in Plugins)
            {
                // For example, a tab-dependent plug-in with no tab open gets false, while a
                // plug-in that is not tab-dependent is always enabled.
                plugin.IsEnabled = !plugin.IsXmlTabDependent || hasTab;
            }
            foreach (Control c in _pluginControls)
            {
                c.IsEnabled = ((IXEPlugin)c.Tag).IsEnabled;
            }
        }

        private void EventPluginClick(object sender, RoutedEventArgs e)
        {
            // Marks the routed click as handled so it does not bubble on to handlers of the menus
            // or toolbars that contain the control.
            e.Handled = true;
            try
            {
                IXEPlugin plugin = (IXEPlugin)((FrameworkElement)sender).Tag;
                XETabItem tab = SelectedTab;
                if (tab == null)
                {
                    // A context menu item may have been enabled when its menu was built, so the
                    // tab check is repeated here and a tab-dependent plug-in does nothing without
                    // a tab.
                    if (plugin.IsXmlTabDependent)
                    {
                        return;
                    }
                    // Plug-ins that do not need a tab run with no file, schema or document and
                    // with the changed flag false.
                    plugin.XmlFile = null;
                    plugin.ProcessCurrentTabXml(false, null, null, null);
                    return;
                }
                plugin.XmlFile = tab.FileInfoXML;
                // The changed flag tells the plug-in that the document in memory may differ from
                // the file on disk.
                plugin.ProcessCurrentTabXml(tab.IsChanged, tab.FileInfoXML, tab.FileXSD, tab.XmlDocument);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #endregion

        #region Eventhandler

        /// <summary>
        /// The usages row takes its height while the panel is shown, so that the splitter
        /// resizes it, and gives it back when the panel is hidden.
        /// </summary>
        private void EventGridUsagesIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // 200 is in device-independent pixels; Auto lets the row collapse to nothing while the
            // panel is hidden.
            RowDefinitionUsages.Height = GridUsages.IsVisible ? new GridLength(200) : GridLength.Auto;
        }

        private void EventTabControlLeftSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as tree views and
            // combo boxes, so only changes of TabControlLeft itself recompute plug-in state.
            if (e.OriginalSource == TabControlLeft)
            {
                SetPluginsEnabled();
            }
        }

        private void EventMenuOpenClick(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog od = new OpenFileDialog
                {
                    Filter = "XML-Files, (*.xml)|*.xml|All files, (*.*)|*.*",
                    Multiselect = true
                };
                // ShowDialog returns bool?, so comparing with true treats both false and null as
                // cancelled.
                if (od.ShowDialog(this) == true)
                {
                    foreach (string file in od.FileNames)
                    {
                        // Each file is opened and selected in turn, leaving the last one selected;
                        // CreateTab shows any failure itself and the loop goes on with the next
                        // file.
                        CreateTab(file, true);
                    }
                }
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveTab(SelectedTab);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuCloseTabClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedTab != null)
                {
                    CloseTab(SelectedTab);
                }
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuExitClick(object sender, RoutedEventArgs e)
        {
            // Close raises the Closing event, so the save prompts of EventWindowClosing apply to
            // Exit as well.
            Close();
        }

        private void EventWindowClosing(object sender, CancelEventArgs e)
        {
            try
            {
                // A copied list is needed because CloseTab removes tabs from Items during the
                // loop.
                foreach (XETabItem tab in TabControlLeft.Items.Cast<XETabItem>().ToList())
                {
                    if (!CloseTab(tab))
                    {
                        // Cancel on any prompt keeps the window open; tabs closed before that
                        // prompt stay closed.
                        e.Cancel = true;
                        return;
                    }
                }
                // Settings are written only once every tab has closed.
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // A file that could not be saved stays open with its edits.
                e.Cancel = true;
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuFindClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opened without blocking; as an owned window it stays above this window and is
                // minimized with it.
                new WindowFind { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventMenuAssignSchemasClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opened modally, so the editor waits until the dialog closes.
                new WindowSettingsAssignSchema { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// Checks the tab's document against its schema; on failure shows the error and selects
        /// the failing element.
        /// </summary>
        private void EventMenuValidateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                XETabItem tab = SelectedTab;
                if (tab == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(tab.FileXSD))
                {
                    MessageBox.Show("No schema assigned to " + tab.FileInfoXML.Name, "Validate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // When the document uses XInclude, the document returned by ExpandXIncludes is
                // validated instead, so the schema also sees the included content.
                XmlDocument doc = tab.Handler.ContainsXInclude(tab.XmlDocument) ? tab.Handler.ExpandXIncludes(tab.XmlDocument) : tab.XmlDocument;
                XEXmlSchemaValidator validator = new XEXmlSchemaValidator();
                if (validator.ValidateXml(doc, tab.FileXSD))
                {
                    MessageBox.Show(tab.FileInfoXML.Name + " is valid.", "Validate", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Maps the path of the last node the validator reached to a tree item; when no
                // item matches, only the error is shown.
                XETreeViewItem item = tab.Handler.GetItemByPath(validator.PathOfLastNode);
                if (item != null)
                {
                    // Ancestors are expanded first so the item is visible in the tree before
                    // BringIntoView scrolls to it.
                    tab.Handler.ExpandRoot2Item(item);
                    item.IsSelected = true;
                    item.BringIntoView();
                }
                VALSAFENUtils.ShowError("Validation of " + tab.FileInfoXML.Name + " failed", validator.Error);
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #endregion
    }
}
