/*
 * Runs a WPF window that converts one XML file with a chosen conversion profile and manages the
 * user's stored profiles. The caller sets Handler and shows the window; on load it fills the
 * profile list, selecting the profile already mapped to this XML file, or the "new" entry.
 * Selecting a list item loads that profile into _current, and the Store button writes the edited
 * fields back to ConverterSettings. Execute pushes _current into the handler, runs the conversion
 * and records which profile this file used. Closing saves the settings and deletes the temporary
 * copy of the XML file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using valsafen.util;

namespace valsafen.xml.editor.plugin.yade.xml2ini.converter {
    /** <summary>
     * The YADE XML2INI WPF Windows class. 
     * It is the entry point for a YADE converter main window and can be created with ::(new WindowYadeConverter()).Show()</summary>
     */
    public partial class WindowYadeConverter : Window {
        /// <summary>
        /// Converter that does the actual work; it must be set before the window loads, because
        /// EventWindowLoaded returns early when it is null and the other handlers use it without a
        /// null check.
        /// </summary>
        public YadeConverter Handler { get; set; }
        /// <summary>
        /// Profile being shown and edited in the settings panel; SetProfileSettings fills it from a
        /// list selection, StoreProfile fills it from the form, and Execute passes it to
        /// Handler.SetProfileValues.
        /// </summary>
        YadeConverter.ProfileValueResolver _current;
        // The temporary copy that this window converts; the handler may since have let it go.
        System.IO.FileInfo _xmlTmpFile;

        public WindowYadeConverter() {
            this.InitializeComponent();
            this._current = new YadeConverter.ProfileValueResolver();
        }


        /// <summary>
        /// The handler gets _current's values before the empty-profile check, so the check applies
        /// to the profile the handler now holds. The Open button is enabled only when Convert
        /// returns true, but the file-to-profile mapping below is written whatever Convert
        /// returned. Any exception, including the empty-profile one, is shown in a message box.
        /// </summary>
        private void EventButtonExecuteFileClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
            try {
                this.Handler.SetProfileValues(this._current);
                if (String.IsNullOrEmpty(this.Handler.Profile)) {
                    throw new Exception("Current execution profile is empty");
                }
                if (this.Handler.Convert(this.TextBoxXsdSchema.Text)) {
                    this.ButtonOpenConvertedFile.IsEnabled = true;
                }
                // The "new" entry is not a stored profile, so no file mapping is written for it.
                if (this.Handler.Profile.Equals(YadeConverter.PROFILE_NEW_NAME)) return;
                // Adds the mapping the first time this file is converted and overwrites it
                // afterwards, so each XML path keeps one profile.
                if (this.Handler.GetUserSettingValue(ConverterSettings.Default.Files2Profile, this.Handler.XmlFile.FullName) == null) {
                    this.Handler.Add2UserSetting(ConverterSettings.Default.Files2Profile, this.Handler.XmlFile.FullName, this.Handler.Profile);
                }
                else {
                    this.Handler.UpdateUserSettingValue(ConverterSettings.Default.Files2Profile, this.Handler.XmlFile.FullName, this.Handler.Profile);
                }
                return;
            }
            catch (Exception ex) {
                MessageBox.Show(ex.ToString() , "Error occured", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Opens the output file with the shell's default program for its type; it does nothing if
        /// there is no handler or no output file yet.
        /// </summary>
        void EventButtonOpenConvertedFileClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
            try {
                if (this.Handler != null && this.Handler.OutputFile != null)
                    Process.Start(this.Handler.OutputFile.FullName);
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /// <summary>
        /// Runs once when the window is shown, after Handler has been set.
        /// </summary>
        private void EventWindowLoaded(object sender, RoutedEventArgs e) {
            e.Handled = true;
            try {
                if (this.Handler == null) return;
                // The reference is captured at load, so EventWindowClosing can delete this copy
                // even if the handler later lets it go.
                this._xmlTmpFile = this.Handler.XmlTmpFile;
                this.Title = "YADE Xml2Ini Converter: " + XEUtils.NormalizeName4Show(this.Handler.XmlFile.Name);
                this.LabelTransformFile.Content = XEUtils.NormalizeName4Show(this.Handler.XmlFile.Name);
                // Selecting an item inside SetProfiles raises SelectionChanged, which loads that
                // profile into _current and the form.
                this.SetProfiles();
                // Needs Owner to be set; without it this line throws and the exception is shown,
                // skipping the remaining setup.
                this.Resources = Owner.Resources;
                this.Handler.RichOutput = this.RichTextBoxOutput;
                this.TextBoxXsdSchema.Text = this.Handler.XsdFilePath;
                this.TextBoxXsdSchema.ToolTip = this.TextBoxXsdSchema.Text;
                ToolTipService.SetShowOnDisabled(this.TextBoxXsdSchema, true);
                // The tooltip stays visible for 20 seconds, long enough to read
                // a long schema path.
                ToolTipService.SetShowDuration(this.TextBoxXsdSchema, XEUtils.TOOLTIP_DURATION);
                // Lets the user open output from an earlier run straight away.
                if (this.Handler.OutputFile != null && this.Handler.OutputFile.Exists)
                    this.ButtonOpenConvertedFile.IsEnabled = true;
                this.Handler.CheckSettings();
                this.Handler.SetRichTextFromAutosave();
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /// <summary>
        /// e.Cancel is never set, so the window always closes. A failure to delete the temporary
        /// file is swallowed so it cannot stop the close.
        /// </summary>
        private void EventWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            try {
                ConverterSettings.Default.Save();
                if (this._xmlTmpFile != null) {
                    try {
                        if (this._xmlTmpFile.Exists) this._xmlTmpFile.Delete();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /// <summary>
        /// Stores the chosen folder in Settings.Default.JavaHome, which is a different settings
        /// object from ConverterSettings; TextBoxJavaHome is not updated here.
        /// </summary>
        private void EventButtonOpenDirectoryClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
            try {
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.SelectedPath = Settings.Default.JavaHome;
                var button = (Button)sender;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    Settings     .Default.JavaHome = dlg.SelectedPath;
                }
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }



        #region Profiles 

        /// <summary>
        /// Double-clicking a list entry selects it, which loads its settings.
        /// </summary>
        private void EventListViewItemMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
            ((ListViewItem)sender).IsSelected = true;
        }

        /** <summary>Strore/Update profile in settings</summary> */
        private void EventButtonStoreProfileClick(object sender, RoutedEventArgs e) {
            try {
                e.Handled = true;
                // The fields are locked again only when validation and storing succeed; otherwise
                // they stay editable so the user can correct the name.
                if (this.StoreProfile((ListViewItem)this.ListViewProfiles.SelectedItem)) SetEnabled(false);
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /** <summary>Remove profile in settings</summary> */
        private void EventButtonRemoveProfileClick(object sender, RoutedEventArgs e) {
            try {
                e.Handled = true;
                // Removal requires the selected item's Tag to match _current.Profile. The "new"
                // entry has no Tag, so it can never be removed.
                if (string.IsNullOrEmpty(this._current.Profile)) throw new Exception("No profile selected.");
                var item = (ListViewItem)this.ListViewProfiles.SelectedItem;
                if (item == null || item.Tag == null || !item.Tag.ToString().Equals(this._current.Profile)) throw new Exception("No profile selected. Could not find selected list view item of the profile " + this._current.Profile);
                if (MessageBox.Show("Really remove profile \"" + this._current.Profile + "\"?", "Confirm remove operation", 
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    if (this.Handler.RemoveUserSetting(ConverterSettings.Default.Profiles, this._current.Profile)) {
                        var doLoop = true;
                        // Each call removes one file mapping that points to the profile. The loop
                        // repeats until a call reports that nothing was removed, so every file
                        // mapped to it is cleared.
                        while (doLoop) { if (!this.Handler.RemoveUserSettingByValue(ConverterSettings.Default.Files2Profile, this._current.Profile)) doLoop = false; }
                        ConverterSettings.Default.Save();
                        ((ListViewItem)this.ListViewProfiles.Items[0]).IsSelected = true;
                        this.ListViewProfiles.Items.Remove(item);
                    }
                }
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /// <summary>
        /// A null selection, for example while the list is cleared, is ignored by
        /// SetProfileSettings.
        /// </summary>
        private void EventListViewProfilesSelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                e.Handled = true;
                this.SetProfileSettings((ListViewItem)this.ListViewProfiles.SelectedItem);
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /** <summary>Event handler for the edit button</summary> */
        private void EventButtonEditProfileClick(object sender, RoutedEventArgs e) {
            try {
                this.SetEnabled(true);
            }
            catch (Exception ex) {
                ex.ShowException();
            }
        }

        /// <summary>
        /// ConverterSettings.Default.Profiles is a flat list of name/value pairs: even indexes hold
        /// names, odd indexes hold serialized values. For example, ["A","v1","B","v2"] gives the
        /// list items A and B. The "new" entry always sits at index 0 with no Tag.
        /// </summary>
        private void SetProfiles() {
            this.Handler.InitUserSettings();
            this.ListViewProfiles.Items.Clear();
            var item = new ListViewItem() { Content = YadeConverter.PROFILE_NEW_NAME, Foreground = Brushes.DarkBlue, FontWeight = FontWeights.Bold };
            item.MouseDoubleClick += this.EventListViewItemMouseDoubleClick;
            this.ListViewProfiles.Items.Add(item);
            var profileframefile = this.Handler.GetUserSettingValue(ConverterSettings.Default.Files2Profile, this.Handler.XmlFile.FullName);
            var i = 0;
            // Handler.Profile stays null unless a stored profile matches this file's mapping.
            this.Handler.Profile = null;
            foreach(string profile in ConverterSettings.Default.Profiles) {
                if (i%2==0) {
                item = this.AddNewListViewItem(profile);
                if (profileframefile != null && profileframefile.Equals(profile)) {
                    this.Handler.Profile = profile;
                    item.IsSelected = true;
                }
                }
                i++;
            }
            // If no mapping matched, the "new" entry is selected so the form is never empty.
            if (this.ListViewProfiles.SelectedItem == null) ((ListViewItem)this.ListViewProfiles.Items[0]).IsSelected = true;
        }



        /// <summary>
        /// A non-null Tag marks an item as a stored profile. The Tag holds the name under which it
        /// is saved.
        /// </summary>
        private ListViewItem AddNewListViewItem(string profile) {
            var item = new ListViewItem() { Content = profile, Tag = profile };
            item.MouseDoubleClick += this.EventListViewItemMouseDoubleClick;
            this.ListViewProfiles.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Tag must follow Content after a rename, because later renames use the Tag as the old key
        /// and removal checks against it.
        /// </summary>
        private void UpdateListViewItem(ListViewItem item, string profile) {
            item.Content = profile;
            item.Tag = profile;
        }

        /// <summary>
        /// A null Tag means the "new" entry: defaults are loaded, the form opens for editing and
        /// Remove is disabled. A stored profile is parsed from its saved value and shown read-only
        /// until Edit is pressed.
        /// </summary>
        private void SetProfileSettings(ListViewItem item) { 
            if (item == null) return;
            var profile = item.Content.ToString();
            var isnew = item.Tag == null;
            if (isnew) {
                this._current.SetDefaults(profile);
                this.SetEnabled(true);
                this.ButtonRemoveProfile.IsEnabled = false; 
            } 
            else {
                this._current.ResolveFromString(profile, this.Handler.GetUserSettingValue(ConverterSettings.Default.Profiles, profile));
                this.SetEnabled(false);
                this.ButtonRemoveProfile.IsEnabled = true;
            }

            this.GroupBoxProfileSettings.Header = "Profile Settings: ";
            this.GroupBoxProfileSettings.Header += isnew ? YadeConverter.PROFILE_NEW_NAME : "Edit " + this._current.Profile;
            this.TextBoxProfile.Text = this._current.Profile;
            this.CheckBoxAutosave.IsChecked = this._current.IsAutotransform;
            this.CheckBoxAutosaveNotification.IsChecked = this._current.IsAutotransformNotification;
        }



        /// <summary>
        /// Names are trimmed and compared ignoring case under the current culture. A new profile
        /// may not be named like the "new" entry and may not clash with any other item. A renamed
        /// profile is checked only when its name changes by more than letter case. For example,
        /// "abc" to "ABC" passes, while renaming to the "new" entry's name fails because that
        /// entry's Content matches.
        /// </summary>
        private bool CheckProfile(ListViewItem item) {
            if (item == null) return false;
            var isnew = item.Tag == null;
            var profile = this.TextBoxProfile.Text.Trim();
            var profileold = isnew? null: item.Tag.ToString();
            if (isnew) {
                if (profile.Equals(YadeConverter.PROFILE_NEW_NAME, StringComparison.CurrentCultureIgnoreCase)) {
                    MessageBox.Show("Please rename 'New' profile.", "New profile", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                foreach(ListViewItem itemold in this.ListViewProfiles.Items)
                    if (!itemold.Equals(item) && itemold.Content.ToString().Equals(profile, StringComparison.CurrentCultureIgnoreCase)) {
                        MessageBox.Show("Profile already exists. Please rename.", "New profile", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
            }
            else {
                if (!profileold.Equals(profile, StringComparison.CurrentCultureIgnoreCase)) {
                    foreach (ListViewItem itemold in this.ListViewProfiles.Items)
                        if (!itemold.Equals(item) && itemold.Content.ToString().Equals(profile, StringComparison.CurrentCultureIgnoreCase)) {
                            MessageBox.Show("Profile already exists. Please rename.", "Edit profile", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return false;
                        }
                }
            }
            return true;
        }


        /// <summary>
        /// For a new profile, the stored value is added and a new list item is selected; that
        /// selection reloads it read-only. For an existing profile, the entry is updated under the
        /// old and new names. If the handler is using that profile, it gets the new values at once.
        /// </summary>
        private bool StoreProfile(ListViewItem item) {
            if (!this.CheckProfile(item)) return false;
            var isnew = item.Tag == null;
            var profile = this.TextBoxProfile.Text.Trim();
            var profileold = isnew ? null : item.Tag.ToString();
            this._current.Profile = profile;
            this._current.IsAutotransform = this.CheckBoxAutosave.IsChecked.HasValue && this.CheckBoxAutosave.IsChecked.Value;
            this._current.IsAutotransformNotification = this.CheckBoxAutosaveNotification.IsChecked.HasValue && this.CheckBoxAutosaveNotification.IsChecked.Value;
            var value =this._current.Convert2String();
            if (isnew) {
                this.Handler.Add2UserSetting(ConverterSettings.Default.Profiles, this._current.Profile, value);
                this.AddNewListViewItem(this._current.Profile).IsSelected = true;
            }
            else {
                this.Handler.UpdateUserSetting(ConverterSettings.Default.Profiles, profileold, this._current.Profile, value);
                this.UpdateListViewItem(item, profile);
                if (this.Handler.Profile != null && this.Handler.Profile.Equals(profileold)) {
                    this.Handler.SetProfileValues(this._current);
                }
                //update filename to profile settings
                var i = 0;
                var ar = new ArrayList();
                foreach (string settingvalue in ConverterSettings.Default.Files2Profile) {
                    if ((i - 1) % 2 == 0 && settingvalue.Equals(profileold)) ar.Add(i);
                    i++;
                }
                foreach (object profilindex in ar) ConverterSettings.Default.Files2Profile[int.Parse(profilindex.ToString())] = this._current.Profile;
            }
            return true;
        }

        /// <summary>
        /// Switches between edit mode and read-only mode. Exactly one of the Edit and Store buttons
        /// is visible at a time.
        /// </summary>
        private void SetEnabled(bool enabled) {
            TextBoxProfile.IsEnabled = enabled; 
            this.TextBoxJavaHome.IsEnabled = enabled;
            this.CheckBoxAutosave.IsEnabled = enabled;
            this.CheckBoxAutosaveNotification.IsEnabled = enabled;
            this.ButtonOpenJavaHome.IsEnabled = enabled;
            this.ButtonEditProfile.Visibility = enabled? Visibility.Collapsed: Visibility.Visible;
            this.ButtonStoreProfile.Visibility = enabled? Visibility.Visible  : Visibility.Collapsed;
        }

        #endregion Profiles 

    }


} // namespace valsafen.xml.editor.plugin.yade.xml2ini.converter
