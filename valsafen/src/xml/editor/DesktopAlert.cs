/*
 * Stores an alert's message text and its background and foreground brushes as WPF dependency
 * properties, so markup can bind and style them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace valsafen.xml.editor
{
    public partial class DesktopAlert : XEDesktopAlert
    {
        /// <summary>
        /// No metadata is given, so Message reads as null until it is set or bound.
        /// </summary>
        public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(DesktopAlert));

        [Bindable(true)]
        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        /// <summary>
        /// The registered type is SolidColorBrush, so assigning another brush type is rejected; the
        /// value is null until assigned.
        /// </summary>
        public static DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(SolidColorBrush), typeof(DesktopAlert));

        [Bindable(true)]
        public SolidColorBrush Background
        {
            get => (SolidColorBrush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public static DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(SolidColorBrush), typeof(DesktopAlert));

        [Bindable(true)]
        public SolidColorBrush Foreground
        {
            get => (SolidColorBrush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        /// <summary>
        /// Loads the markup half of this partial class.
        /// </summary>
        public DesktopAlert()
        {
            // This call is required by the designer.
            InitializeComponent();
        }
    }
}
