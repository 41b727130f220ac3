/*
 * Edits the saved list of default schema paths as plain text, one path per line. On close it
 * writes every non-blank trimmed line back to the settings and saves them. It then refreshes the
 * schema combo box of each tab in the main window's left tab control.
 */
using System.Windows;
using Environment = System.Environment;

namespace valsafen.xml.editor
{
    /// <summary>
    ///     Interaction logic for WindowSettingsAssignSchema.xaml
    /// </summary>
    public partial class WindowSettingsAssignSchema
    {
        #region Constructors

        public WindowSettingsAssignSchema()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Eventhandler

        private void EventWindowLoaded(object sender, RoutedEventArgs e)
        {
            TextBox.Text = "";
            // With no saved list the box stays empty, and the method returns before setting focus
            // or marking the event handled.
            if (Settings.Default.DefaultSchemasList == null)
                return;
            foreach (var schemaPath in Settings.Default.DefaultSchemasList)
                TextBox.Text += schemaPath + Environment.NewLine;
            TextBox.Focus();
            e.Handled = true;
        }

        private void EventButtonCloseClick(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt from scratch, so removed lines are dropped and blank lines are
            // skipped.
            Settings.Default.DefaultSchemasList = new System.Collections.Specialized.StringCollection();
            var lines = TextBox.LineCount;
            for (var i = 0; i < lines; i++)
            {
                var line = TextBox.GetLineText(i).Trim();
                if (string.IsNullOrEmpty(line))
                    continue;
                Settings.Default.DefaultSchemasList.Add(line);
            }
            Settings.Default.Save();
            // Refreshes only tabs whose handler has a schema combo box, so open tabs show the new
            // list without reopening.
            foreach (XETabItem tabItem in ((XEWindowMain) Application.Current.MainWindow).TabControlLeft.Items)
                if (tabItem.Handler != null && tabItem.Handler.ComboBoxSchema != null)
                    tabItem.Handler.SetComboBoxSchemaValues();
            Close();
            e.Handled = true;
        }

        #endregion Eventhandler
    }
}
