/*
 * WPF entry point for the editor. Main runs the application, OnStartup creates the main window,
 * applies the command-line arguments to it and then shows it. Each argument either switches the
 * window to read-only or is opened as a tab. A failure during startup is passed to ShowException
 * instead of being propagated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using valsafen.util;
using System.Windows.Threading;

namespace valsafen.xml.editor
{
    /// <summary>
    /// XEApplication
    /// </summary>
    public class XEApplication : Application
    {
        /// <summary>
        /// The main window, created in OnStartup; it stays null until then.
        /// </summary>
        private XEWindowMain _xeWin = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public XEApplication()
        {
        }

        /// <summary>
        /// Program start: runs the application, which opens the main window in OnStartup.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            new XEApplication().Run();
        }

        /// <summary>
        /// OnStartup
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);

                // The window must exist before ProcessArgs, because every argument is applied
                // through _xeWin.
                _xeWin = new XEWindowMain();
                ProcessArgs(e.Args, true);

                // The window is shown only after all tabs from the arguments have been created.
                _xeWin.Show();
            }
            catch (Exception ex)
            {
                valsafen.util.VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// ProcessArgs
        /// </summary>
        public void ProcessArgs(string[] args, bool firstInstance)
        {
            bool setReadOnly = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Blank or whitespace-only arguments are skipped. The switch test trims and
                // lower-cases first, so " -READONLY " matches too.
                if (args[i].Trim().Length > 0)
                {
                    if (args[i].Trim().ToLower().Equals("-readonly"))
                    {
                        setReadOnly = true;
                        _xeWin.SetIsReadOnly(setReadOnly);
                    }
                    else
                    {
                        // Any argument other than the switch is passed, trimmed, to CreateTab.
                        _xeWin.CreateTab(args[i].Trim(), true);
                    }
                }
            }
            if (setReadOnly == true)
            {
                // SetIsReadOnly runs here a second time, after every argument, so it also follows
                // any tabs created by arguments that came after the switch.
                _xeWin.SetIsReadOnly(setReadOnly);
            }
        }

        /// <summary>
        /// Exposes the main window; the setter lets outside code replace it.
        /// </summary>
        public XEWindowMain XEWin
        {
            get { return _xeWin; }
            set { _xeWin = value; }
        }

    }
}
