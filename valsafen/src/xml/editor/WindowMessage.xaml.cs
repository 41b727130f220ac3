/*
 * A message dialog that keeps its type, trimmed message and details from the constructor and fills
 * its label and text box once loaded. Errors are shown in red and bold. Closing the dialog shuts
 * the application down when no other main window exists.
 */
using System;
using System.Windows;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Interaktionslogik für WindowMessage.xaml
    /// </summary>
    public partial class WindowMessage : Window
    {
        private string _msg;
        private string _msgDetails;
        /// <summary>
        /// The Info default is always overwritten by the constructor argument.
        /// </summary>
        private Type _type = Type.Info;

        public enum Type { Error, Warning, Info };

        public WindowMessage(Type messageType, String windowTitle, String message, String messageDetails)
        {
            InitializeComponent();

            Title = windowTitle;
            _type = messageType;
            _msg = message;
            if (_msg != null)
            {
                _msg = _msg.Trim();
            }
            _msgDetails = messageDetails;

            // The controls are filled in Loaded rather than here, so the styling and content are
            // set after the window's content is ready.
            this.Loaded += new RoutedEventHandler(EventWindowMessageLoaded);
            this.Closed += new EventHandler(EventWindowMessageClosed);
        }

        private void EventWindowMessageClosed(object sender, EventArgs e)
        {
            // if there is no other main window, quit the program
            Window mainWindow = Application.Current.MainWindow;
            // Covers a dialog shown when no main window exists, or when a message window is itself
            // the main window; Shutdown then ends the application and closes any windows still
            // open.
            if ( mainWindow == null || mainWindow is WindowMessage)
            {
                // if there are any windows still opened, they get closed
                Application.Current.Shutdown();
            }
        }

        private void EventWindowMessageLoaded(object sender, RoutedEventArgs e)
        {
            // Only Error changes the label's look; Warning and Info both keep the default styling.
            if (_type.Equals(Type.Error))
            {
                LabelMessage.Background = System.Windows.Media.Brushes.Red;
                LabelMessage.Foreground = System.Windows.Media.Brushes.White;
                LabelMessage.FontWeight = FontWeights.Bold;
            }

            LabelMessage.Content = _msg;
            TextBoxMessage.Text = _msgDetails;
        }
    }
}
