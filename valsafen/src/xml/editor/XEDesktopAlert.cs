using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Base of the plug-ins' desktop alerts: a borderless, topmost window at the bottom right of
    /// the work area that closes itself after a few seconds or when it is clicked.
    /// </summary>
    public class XEDesktopAlert : Window
    {
        public const int CLOSE_AFTER_SECONDS = 6;

        private readonly DispatcherTimer _timer;

        public XEDesktopAlert()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Width = 320;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(CLOSE_AFTER_SECONDS) };
            _timer.Tick += EventTimerTick;

            Loaded += EventXEDesktopAlertLoaded;
            MouseLeftButtonUp += EventXEDesktopAlertMouseLeftButtonUp;
            Closed += EventXEDesktopAlertClosed;
        }

        /// <summary>
        /// Placed before the plug-in's own Loaded handler, which stacks it above earlier alerts.
        /// </summary>
        private void EventXEDesktopAlertLoaded(object sender, RoutedEventArgs e)
        {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Right - ActualWidth - 5;
            Top = workArea.Bottom - ActualHeight - 5;
            _timer.Start();
        }

        private void EventTimerTick(object sender, EventArgs e)
        {
            _timer.Stop();
            Close();
        }

        private void EventXEDesktopAlertMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void EventXEDesktopAlertClosed(object sender, EventArgs e)
        {
            _timer.Stop();
        }
    }
}
