// Stand-in for CubicOrange.Windows.Forms.ActiveDirectory (the directory object picker), which no
// registry serves: a plain WinForms dialog in which the user enters the directory path of one
// object. Only the members that XEActiveDirectoryBrowser calls.
using System;
using System.Windows.Forms;

namespace CubicOrange.Windows.Forms.ActiveDirectory
{
    [Flags]
    public enum Locations
    {
        None = 0,
        JoinedDomain = 1
    }

    public class DirectoryObject
    {
        public DirectoryObject(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class DirectoryObjectPickerDialog : IDisposable
    {
        private Form _form;
        private TextBox _textBox;

        public bool MultiSelect { get; set; }

        public Locations DefaultLocations { get; set; }

        public DirectoryObject[] SelectedObjects { get; private set; }

        /// <summary>
        /// In this stub MultiSelect and DefaultLocations are ignored and the user types one path,
        /// so at most one object is returned, unlike the library, whose native picker honours both.
        /// </summary>
        public DialogResult ShowDialog()
        {
            _form = new Form { Text = "Select directory object", Width = 460, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog };
            _textBox = new TextBox { Left = 10, Top = 10, Width = 420, Text = "LDAP://" };
            Button ok = new Button { Text = "OK", Left = 270, Top = 45, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Left = 355, Top = 45, DialogResult = DialogResult.Cancel };
            _form.Controls.AddRange(new Control[] { _textBox, ok, cancel });
            _form.AcceptButton = ok;
            _form.CancelButton = cancel;
            DialogResult result = _form.ShowDialog();
            string path = _textBox.Text.Trim();
            SelectedObjects = (result == DialogResult.OK && path.Length > 0)
                ? new[] { new DirectoryObject(path) }
                : new DirectoryObject[0];
            return result;
        }

        public void Dispose()
        {
            if (_form != null)
            {
                _form.Dispose();
                _form = null;
            }
        }
    }
}
