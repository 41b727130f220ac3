/*
 * Backs the XSL transformer window: a list of named transformation profiles, an editor for the
 * selected profile and buttons that run the transformation and open its result. The field _current
 * holds the profile being shown or edited; the Execute button copies it into Handler, which
 * converts the XML file. Profiles and file-to-profile links are kept in ConverterSettings as flat
 * string lists of alternating key and value entries. Handler must be set before the window loads,
 * and Owner must be set too, since its resources are copied. A list item with a null Tag is the
 * unsaved "new" placeholder, and every stored profile carries its name in Tag.
 */
using System;
using valsafen.util;
using System.IO;
using System.Text;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;

using Microsoft.Win32;

namespace valsafen.xml.editor.plugin.xsl.transformer
{
    /// <summary>
    /// Interaktionslogik für WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Working copy of the profile shown in the editor fields. It is filled from settings when
        /// a profile is selected and from the fields when Store is pressed.
        /// </summary>
        private XslTransormer.ProfileValueResolver _current;

        /// <summary>
        /// Transformer that runs the conversion and reads and writes the user settings lists. It
        /// must be assigned before the window loads, because the Loaded handler returns early when
        /// it is null.
        /// </summary>
        public XslTransormer Handler { get; set; }

        public WindowMain() {
            InitializeComponent();
            _current = new XslTransormer.ProfileValueResolver();
        }

        private void EventButtonExecuteClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try
            {
                // Copies the shown profile into the handler first, so the empty check and Convert
                // both use the values that were last loaded or stored.
                Handler.SetProfileValues(_current);
                if (String.IsNullOrEmpty(Handler.Profile))
                {
                    throw new Exception("Current execution profile is empty");
                }
                // The open button is enabled only when Convert reports success. A failed
                // conversion leaves the button in its earlier state.
                if (Handler.Convert()) {
                    ButtonOpenConvertedFile.IsEnabled = true;
                }
                // The placeholder profile is never stored, so no file is linked to it.
                if (Handler.Profile.Equals(XslTransormer.PROFILE_NEW_NAME)) {
                    return;
                }
                // Files2Profile alternates file path and profile name. A null lookup means this
                // XML file has no link yet, so a new pair is added; otherwise the existing link is
                // pointed at the current profile.
                if (Handler.GetUserSettingValue(ConverterSettings.Default.Files2Profile, Handler.XmlFile.FullName) == null)
                {
                    Handler.Add2UserSetting(ConverterSettings.Default.Files2Profile, Handler.XmlFile.FullName, Handler.Profile);
                }
                else
                {
                    Handler.UpdateUserSettingValue(ConverterSettings.Default.Files2Profile, Handler.XmlFile.FullName, Handler.Profile);
                }
                
            } catch(Exception x) {
                // Shows the full exception text, stack included, rather than going through
                // VALSAFENUtils.ShowException as the other handlers do.
                System.Windows.MessageBox.Show(x.ToString(), "Error occured", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EventButtonOpenConvertedFileClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try {
                if (Handler != null)
                {
                    // A command-line run opens Explorer on the output directory. An XSL run opens
                    // the output file itself, using whatever program Windows associates with its
                    // extension.
                    if (Handler.IsCmdExecution)
                    {
                        if(!String.IsNullOrEmpty(Handler.OutputDirectory)) {
                            Process.Start("explorer.exe", "/e," + Handler.OutputDirectory);
                        }
                    }
                    else if (Handler.OutputFile != null)
                    {
                        Process.Start(Handler.OutputFile.FullName);
                    }
                }

            } catch (Exception x) {
                VALSAFENUtils.ShowException(x);
            }
        }

        private void EventButtonOpenDirectoryClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try
            {

                // One handler serves two buttons, and the sender's name decides whether it edits
                // the Java home setting or the profile's output directory.
                bool isJava = (((Button)sender).Name.Equals("ButtonOpenJavaHome"));
                string path = (isJava) ? Settings.Default.JavaHome : _current.OutputDirectory;

                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.SelectedPath = path;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (isJava)
                    {
                        // The Java home goes straight into application settings, not into
                        // _current, so it is shared by all profiles.
                        Settings.Default.JavaHome = dialog.SelectedPath;
                    }
                    else
                    {
                        _current.OutputDirectory = dialog.SelectedPath;
                        TextBoxOutputLocation.Text = _current.OutputDirectory;
                    }
                }
               
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            }
        }

        private void EventWindowLoaded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try
            {
                if (Handler == null) {
                    return;
                }
                // Every step below reads Handler, which the null check above guarantees is set.
                this.Title = "Xsl Transformer: " + XEUtils.NormalizeName4Show(Handler.XmlFile.Name);
                LabelTransformFile.Content = XEUtils.NormalizeName4Show(Handler.XmlFile.Name);

                SetProfiles();

                // Copies the owner's resources so this window uses the same styles. A null Owner
                // throws here, and the catch below reports it.
                this.Resources = Owner.Resources; 

                Handler.RichOutput = RichTextBoxOutput;
                if (Handler.OutputFile != null && Handler.OutputFile.Exists)
                {
                    ButtonOpenConvertedFile.IsEnabled = true;
                }

                // Runs after RichOutput is assigned, so anything these calls write can already
                // reach the output box.
                Handler.CheckSettings();
                Handler.SetRichTextFromAutosave();
                
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            }
        }

        private void EventWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Profile edits and file links are written to disk here. Removing a profile is the
                // only step that also saves right away.
                ConverterSettings.Default.Save();
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            }
        }

        private void EventButtonOpenXslFileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Configure open file dialog box
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                // The filter string holds display-text and pattern pairs separated by "|", giving
                // an XSL filter and an all-files filter.
                dlg.Filter = "XSL-Files, (*.xsl)|*.xsl|All files, (*.*)|*.*";
                dlg.RestoreDirectory = true;
                dlg.Multiselect = false;

                // Opens the dialog in the folder of the XSL file already set. With no file set,
                // the dialog picks its own starting folder.
                if(!String.IsNullOrEmpty(_current.XslFile)) {
                    dlg.InitialDirectory = Path.GetDirectoryName(_current.XslFile);
                }

                // Show open file dialog box
                Nullable<bool> result = dlg.ShowDialog(this);

                // Process open file dialog box results
                if (result == true)
                {
                    _current.XslFile = dlg.FileName;
                    TextBoxXslFile.Text = _current.XslFile;
                }
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            } 
        }

        private void EventButtonOpenCmdFileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Configure open file dialog box
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                // Same flow as the XSL picker, but for the command file of a command-line profile.
                dlg.Filter = "CMD-Files, (*.cmd)|*.cmd|All files, (*.*)|*.*";
                dlg.RestoreDirectory = true;
                dlg.Multiselect = false;

                if (!String.IsNullOrEmpty(_current.CmdFile))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(_current.CmdFile);
                }

                // Show open file dialog box
                Nullable<bool> result = dlg.ShowDialog(this);

                // Process open file dialog box results
                if (result == true)
                {
                    _current.CmdFile = dlg.FileName;
                    TextBoxCmdFile.Text = _current.CmdFile;
                }
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            }
        }

        /// <summary>
        /// Double-clicking an item makes sure it becomes the selected one. Every list item,
        /// including the "new" placeholder, is wired to this handler.
        /// </summary>
        private void EventListViewItemMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ((ListViewItem)sender).IsSelected = true;
        }

        private void EventButtonStoreProfileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                // Fields are locked again only after the profile passes the name checks and is
                // stored. On rejection the editor stays open.
                if (StoreProfile((ListViewItem)ListViewProfiles.SelectedItem)) {
                    SetEnabled(false);
                }
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            }
        }

        private void EventButtonRemoveProfileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                // Removal needs both a loaded profile name and a selected list item whose Tag
                // matches it, so the placeholder (Tag null) can never be removed.
                if (String.IsNullOrEmpty(_current.Profile))
                {
                    throw new Exception("No profile selected.");
                }
                ListViewItem current = (ListViewItem)ListViewProfiles.SelectedItem;
                if (current == null || current.Tag == null || !current.Tag.ToString().Equals(_current.Profile))
                {
                    throw new Exception("No profile selected. Could not find selected list view item of the profile " + _current.Profile);
                }
                if (MessageBox.Show("Really remove profile \"" + _current.Profile + "\"?", "Confirm remove operation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (Handler.RemoveUserSetting(ConverterSettings.Default.Profiles, _current.Profile))
                    {
                        // Each call removes one file link whose value is this profile. Looping
                        // until a call returns false clears all files linked to the deleted
                        // profile.
                        bool foundIndex = true;
                        while (foundIndex)
                        {
                            if (!Handler.RemoveUserSettingByValue(ConverterSettings.Default.Files2Profile, _current.Profile)) {
                                foundIndex = false;
                            }
                        }
                        ConverterSettings.Default.Save();
                        ((ListViewItem)ListViewProfiles.Items[0]).IsSelected = true;
                        ListViewProfiles.Items.Remove(current);
                    }

                }
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            } 
        }

        private void EventListViewProfilesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // A null selection, as when the list is cleared, is ignored inside
                // SetProfileSettings.
                SetProfileSettings((ListViewItem)ListViewProfiles.SelectedItem);
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            } 
        }

        private void EventButtonEditProfileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlocks the editor fields. Store locks them again once it succeeds.
                SetEnabled(true);
            }
            catch (Exception x)
            {
                VALSAFENUtils.ShowException(x);
            } 
        }

        private void SetProfiles()
        {

            // Loads the settings lists before any lookup below reads them.
            Handler.InitUserSettings();
            ListViewProfiles.Items.Clear();

            // The placeholder is built without a Tag, and that null Tag is what marks it as new
            // elsewhere.
            ListViewItem lviNew = new ListViewItem();
            lviNew.Content = XslTransormer.PROFILE_NEW_NAME;
            lviNew.Foreground = Brushes.DarkBlue;
            lviNew.FontWeight = FontWeights.Bold;
            lviNew.MouseDoubleClick+=new MouseButtonEventHandler(EventListViewItemMouseDoubleClick);

            ListViewProfiles.Items.Add(lviNew);

            string profile = Handler.GetUserSettingValue(ConverterSettings.Default.Files2Profile, Handler.XmlFile.FullName);
            ListViewItem item = null;
            int i = 0;
            // Cleared first, so the handler only has a profile when this file's stored link names
            // an existing one.
            Handler.Profile = null;

            foreach (string s in ConverterSettings.Default.Profiles)
            {
                // Profiles alternates name and serialized value, so only even indices are names.
                // For ["A","a-data","B","b-data"], items A (i=0) and B (i=2) are created.
                if (i % 2 == 0)
                {
                    item = AddNewListViewItem(s);
                    if (profile != null && profile.Equals(s))
                    {
                        Handler.Profile = s;
                        item.IsSelected = true;
                    }
                }
                i++;
            }
            // With no link, or a link to a missing profile, the placeholder is selected instead.
            if (ListViewProfiles.SelectedItem == null) {
                ((ListViewItem)ListViewProfiles.Items[0]).IsSelected = true;
            }
        }

        private ListViewItem AddNewListViewItem(string profile)
        {
            ListViewItem item = new ListViewItem();
            item.Content = profile;
            // Tag keeps the stored name, which later serves as the key when the profile is updated
            // or removed.
            item.Tag = profile;
            item.MouseDoubleClick += new MouseButtonEventHandler(EventListViewItemMouseDoubleClick);
            ListViewProfiles.Items.Add(item);
            return item;
        }

        private void UpdateListViewItem(ListViewItem item, string profile)
        {
            item.Content = profile;
            item.Tag = profile;
        }

        private void SetProfileSettings(ListViewItem item)
        {
            if (item == null) {
                return;
            }
            string current = item.Content.ToString();
            // The placeholder gets default values and an unlocked editor, with Remove disabled. A
            // stored profile is parsed from its serialized string and shown read-only.
            bool isNew = (item.Tag == null);

            if (isNew)
            {
                _current.SetDefaults(current);
                _current.SetDefaultXslFile();
                SetEnabled(true);
                ButtonRemoveProfile.IsEnabled = false;
            }
            else
            {
                // The item's text is the key into Profiles, and the matching odd-index entry is
                // the serialized data.
                _current.ResolveFromString(current, Handler.GetUserSettingValue(ConverterSettings.Default.Profiles, current));
                SetEnabled(false);
                ButtonRemoveProfile.IsEnabled = true;
            }
            GroupBoxProfileSettings.Header = "Profile Settings: ";
            GroupBoxProfileSettings.Header += (isNew) ? XslTransormer.PROFILE_NEW_NAME : "Edit " + _current.Profile;
            RadioButtonExecuteCmd.IsChecked = _current.IsCmdExecution;
            RadioButtonExecuteJava.IsChecked = !_current.IsCmdExecution;

            TextBoxProfile.Text = _current.Profile;
            TextBoxCmdFile.Text = _current.CmdFile;
            TextBoxCmdFileArguments.Text = _current.CmdFileArguments;
            TextBoxXslFile.Text = _current.XslFile;
            TextBoxOutputLocation.Text = _current.OutputDirectory;
            CheckBoxAutosave.IsChecked = _current.IsAutotransform;
            CheckBoxAutosaveNotification.IsChecked = _current.IsAutotransformNotification;
        }

        /// <summary>
        /// Returns false after showing a message when the name in the profile text box cannot be
        /// stored for this item. Names are compared without regard to case, using the current
        /// culture.
        /// </summary>
        private bool CheckProfile(ListViewItem item) {
            if (item == null) {
                return false;
            }
            bool isNew = item.Tag == null;
            string newProfile = TextBoxProfile.Text.Trim();
            string oldProfile = (isNew) ? null : item.Tag.ToString();

            if (isNew)
                {
                    // A new profile may not keep the placeholder's name, so "new" in any casing is
                    // rejected.
                    if (newProfile.Equals(XslTransormer.PROFILE_NEW_NAME,StringComparison.CurrentCultureIgnoreCase)) {
                        System.Windows.MessageBox.Show("Please rename 'New' profile.", "New profile", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    foreach (ListViewItem lvi in ListViewProfiles.Items)
                    {
                        // The item being edited is skipped, so only other entries count as
                        // duplicates.
                        if (!(lvi.Equals(item))) 
                        {
                            if (lvi.Content.ToString().Equals(newProfile, StringComparison.CurrentCultureIgnoreCase))
                            {
                                System.Windows.MessageBox.Show("Profile already exists. Please rename.", "New profile", MessageBoxButton.OK, MessageBoxImage.Error);
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // Keeping the old name, even in a new casing, skips the duplicate check.
                    // Renaming to the placeholder's name fails here, because the placeholder is
                    // one of the items compared.
                    if (!oldProfile.Equals(newProfile, StringComparison.CurrentCultureIgnoreCase))
                    {
                        foreach (ListViewItem lvi in ListViewProfiles.Items)
                        {
                            if (!(lvi.Equals(item)))
                            {
                                if (lvi.Content.ToString().Equals(newProfile, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    System.Windows.MessageBox.Show("Profile already exists. Please rename.", "Edit profile", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return false;
                                }
                            }
                        }
                    }
                }
            return true;
        }

        /// <summary>
        /// Validates, copies every editor field into _current, serializes it and then adds or
        /// updates the Profiles entry. On a rename, it also moves every file link from the old name
        /// to the new one. Nothing is saved to disk here.
        /// </summary>
        private bool StoreProfile(ListViewItem item)
        {
            if (!CheckProfile(item)) { 
                return false; 
            }
            bool isNew = item.Tag == null;
            // Read again just as CheckProfile read it, so the name that was checked is the name
            // that gets stored.
            string newProfile = TextBoxProfile.Text.Trim();
            string oldProfile = (isNew) ? null : item.Tag.ToString();
            // Store profile
            _current.Profile = newProfile;
            _current.IsCmdExecution = (RadioButtonExecuteCmd.IsChecked == true);
            _current.CmdFile = TextBoxCmdFile.Text;
            _current.CmdFileArguments = TextBoxCmdFileArguments.Text;
            _current.XslFile = TextBoxXslFile.Text;
            _current.OutputDirectory = TextBoxOutputLocation.Text;
            _current.IsAutotransform = (CheckBoxAutosave.IsChecked == true);
            _current.IsAutotransformNotification = (CheckBoxAutosaveNotification.IsChecked == true);
            // The whole profile becomes one string stored as the value next to its name in
            // Profiles.
            string profile = _current.Convert2String();
            if (isNew)
            {
                Handler.Add2UserSetting(ConverterSettings.Default.Profiles, _current.Profile, profile);
                // The new item is added with its Tag set and selected, replacing the placeholder
                // as the current selection.
                AddNewListViewItem(_current.Profile).IsSelected = true;
            }
            else
            {
                Handler.UpdateUserSetting(ConverterSettings.Default.Profiles, oldProfile, _current.Profile, profile);
                UpdateListViewItem(item, newProfile);
                // If the handler is running the profile being edited, it picks up the new values
                // without a reload.
                if (Handler.Profile != null && Handler.Profile.Equals(oldProfile))
                {
                    Handler.SetProfileValues(_current);
                }
                int i = 0;
                System.Collections.ArrayList items = new System.Collections.ArrayList();
                foreach (string s in ConverterSettings.Default.Files2Profile)
                {
                    // File links sit at odd indices. For i=0, (i-1)%2 is -1 in C#, so file paths
                    // are never matched. With ["x.xml","P","y.xml","Q","z.xml","P"] and P renamed,
                    // indices 1 and 5 are collected.
                    if ((i-1) % 2 == 0 && s.Equals(oldProfile))
                    {
                        items.Add(i);
                    }
                    i++;
                }
                // Indices are gathered first and written afterwards, so the collection is not
                // changed while the loop above enumerates it.
                foreach (object idx in items)
                {
                    ConverterSettings.Default.Files2Profile[int.Parse(idx.ToString())] = _current.Profile;
                }
            }
            return true;
        }

        /// <summary>
        /// Toggles every editor control together and swaps Edit and Store, so only one of those two
        /// buttons is visible at a time.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            RadioButtonExecuteCmd.IsEnabled = enabled;
            RadioButtonExecuteJava.IsEnabled = enabled;

            TextBoxProfile.IsEnabled = enabled;
            TextBoxJavaHome.IsEnabled = enabled;
            TextBoxCmdFile.IsEnabled = enabled;
            TextBoxCmdFileArguments.IsEnabled = enabled;
            TextBoxOutputLocation.IsEnabled = enabled;
            TextBoxXslFile.IsEnabled = enabled;
            
            CheckBoxAutosave.IsEnabled = enabled;
            CheckBoxAutosaveNotification.IsEnabled = enabled;
            ButtonOpenCmdFile.IsEnabled = enabled;
            ButtonOpenJavaHome.IsEnabled = enabled;
            ButtonOpenOutputDir.IsEnabled = enabled;
            ButtonOpenXslFile.IsEnabled = enabled;
            ButtonEditProfile.Visibility = (enabled) ? Visibility.Collapsed : Visibility.Visible;
            ButtonStoreProfile.Visibility = (enabled) ? Visibility.Visible : Visibility.Collapsed;
        }
        public static bool BooleanTrue = true;
        public static bool BooleanFalse = false;
    }
}
