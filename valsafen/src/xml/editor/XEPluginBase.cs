/*
 * Shared state and helpers for an editor plug-in that runs an external Java program on the current
 * XML file and reports the result. RunProcess fills ProcessOutput with the command line, every
 * output and error line, an exit-code error and the duration. CheckSettings and
 * SetRichTextFromAutosave turn lines into RichOutput paragraphs through the overridable
 * CreateRichParagraph. Java is found through Settings.Default.JavaHome, which SetJavaHome fills
 * from the registry or JAVA_HOME. Desktop alerts copy the two notification brush properties, so a
 * SetAutosaveNotificationWindowAs call must come before CreateDesktopAlert. User settings are flat
 * StringCollections of alternating keys and values.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;
using valsafen.util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

#endregion

namespace valsafen.xml.editor {
    public class XEPluginBase {
        #region Constants
        /// <summary>
        /// One text is shared by the message box from ShowJavaHomeErrorMessage and the output line
        /// from CheckSettings, so both report the same wording.
        /// </summary>
        public static readonly string ERROR_JAVA_HOME_EMPTY = "\"Java Home\" setting is empty.";
        #endregion

        #region Public Enumerations
        #endregion

        #region Internal Fields
        #endregion

        #region Private Fields
        private string _autosaveMessage;
        #endregion

        #region Public Constants
        public const string CHARSET = "UTF-8";
        #endregion

        #region Public Fields
        #endregion

        #region Properties
        /// <summary>
        /// Supplies the DesktopAlerts list used to stack and track alerts. When it is null, alerts
        /// still appear but are neither stacked nor tracked.
        /// </summary>
        public XEWindowMain AppWindow { get; set; }

        public bool IsNew { get; set; }

        /// <summary>
        /// Should be set through SetXmlFile, so that output belonging to another file is cleared.
        /// </summary>
        public FileInfo XmlFile { get; set; }

        public FileInfo XmlTmpFile { get; set; }

        public XmlDocument XmlDoc { get; set; }

        public string XsdFilePath { get; set; }

        public FileInfo OutputFile { get; set; }

        /// <summary>
        /// When this is null, RunProcess only fills ProcessOutput. CheckSettings and
        /// SetRichTextFromAutosave write into its Document, so they expect it to be set.
        /// </summary>
        public RichTextBox RichOutput { get; set; }

        /// <summary>
        /// RunProcess replaces this list on every run. It is null before the first run and after
        /// SetXmlFile switches files; in that case SetRichTextFromAutosave returns without changes.
        /// </summary>
        public List<string> ProcessOutput { get; set; }

        /// <summary>
        /// Used in the caption "Plugin (Title)" of error boxes and as the alert title in
        /// CreateAutosaveAlert.
        /// </summary>
        public String Title { get; set; }

        public String Extension { get; set; }

        /// <summary>
        /// These are public instance fields that are read at call time. Replacing one changes the
        /// colours of later paragraphs in CreateColouredParagraph and of later warning or error
        /// alerts.
        /// </summary>
        public SolidColorBrush ERROR_BRUSH = Brushes.Red;
        public SolidColorBrush WARNING_BRUSH = Brushes.Tomato;
        public SolidColorBrush SUCCESS_BRUSH = Brushes.Black;

        /// <summary>
        /// Set by the three SetAutosaveNotificationWindowAs methods and copied into each alert when
        /// CreateDesktopAlert builds it.
        /// </summary>
        public SolidColorBrush AutosaveNotificationWindowBackround { get; set; }

        public SolidColorBrush AutosaveNotificationWindowForeground { get; set; }

        public String AutosaveMessage { get; set; }

        /// <summary>
        /// Appends a fixed relative path to the setting, giving "(JavaHome)\bin\java.exe". It does
        /// not check whether JavaHome is empty; CheckJava does that first.
        /// </summary>
        public String JavaExe { get { return Path.Combine(Settings.Default.JavaHome, "bin\\java.exe"); } }
        #endregion

        #region Public Methods

        /// <summary>
        /// These colours stay in effect for every later alert until another
        /// SetAutosaveNotificationWindowAs call changes them.
        /// </summary>
        public void SetAutosaveNotificationWindowAsNormal() {
            this.AutosaveNotificationWindowBackround = Brushes.Transparent;
            this.AutosaveNotificationWindowForeground = Brushes.Black;
        }

        public void SetAutosaveNotificationWindowAsWarning() {
            this.AutosaveNotificationWindowBackround = this.WARNING_BRUSH;
            this.AutosaveNotificationWindowForeground = Brushes.White;
        }

        public void SetAutosaveNotificationWindowAsError() {
            this.AutosaveNotificationWindowBackround = this.ERROR_BRUSH;
            this.AutosaveNotificationWindowForeground = Brushes.White;
        }
        #endregion

        public void ShowErrorMessage(String msg) {
            // MessageBoxImage.Hand has the same value as Error, so the box shows the error icon.
            MessageBox.Show(msg, "Plugin " + this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        public void ShowJavaHomeErrorMessage() {
            this.ShowErrorMessage(ERROR_JAVA_HOME_EMPTY);
        }

        public void ShowJavaExeErrorMessage() {
            // The full JavaExe path is shown so that the user sees exactly which file was looked
            // for.
            this.ShowErrorMessage("Java executable not found."
                    + Environment.NewLine
                    + this.JavaExe
                    + Environment.NewLine + Environment.NewLine
                    + "Please check your \"Java Home\" setting.");
        }

        /// <summary>
        /// Example: start 10:00:00 and end 10:01:30 give "Duration: 00:01:30 (10:00:00 to
        /// 10:01:30)".
        /// </summary>
        public String GetDurationMessage(DateTime start, DateTime end) {
            TimeSpan duration = end - start;
            // Wrapping the span's ticks in a DateTime lets the HH:mm:ss date format apply to the
            // elapsed time.
            return "Duration: " + String.Format("{0:HH:mm:ss}", new DateTime(duration.Ticks))
                    + " ("
                    + String.Format("{0:HH:mm:ss}", start)
                    + " to "
                    + String.Format("{0:HH:mm:ss}", end)
                    + ")";
        }

        /// <summary>
        /// Replaces the RichOutput content with a single error line, and only when JavaHome is
        /// empty. Otherwise the output is left untouched.
        /// </summary>
        public void CheckSettings() {
            if (!String.IsNullOrEmpty(Settings.Default.JavaHome)) {
                return;
            }
            var fd = new FlowDocument() {
                PageWidth = 2000
            };
            
            var msg = "[ERROR] " + ERROR_JAVA_HOME_EMPTY;
            fd.Blocks.Add(this.CreateRichParagraph(msg));
            this.RichOutput.Document = fd;
        }

        /// <summary>
        /// Rebuilds the whole document from ProcessOutput on every call, one paragraph per line
        /// through CreateRichParagraph, replacing whatever RichOutput showed before.
        /// </summary>
        public void SetRichTextFromAutosave() {
            if (this.ProcessOutput == null) {
                return;
            }
            var fd = new FlowDocument() {
                PageWidth = 2000
            };

            foreach (var s in this.ProcessOutput) {
                fd.Blocks.Add(this.CreateRichParagraph(s));
            }
            this.RichOutput.Document = fd;
        }

        /// <summary>
        /// Checks JavaHome and the Java executable, showing the matching error; true when Java
        /// can be started.
        /// </summary>
        public bool CheckJava() {
            // JavaHome is tested first, so an empty setting gives the setting message rather than
            // a missing-file message for a path with no folder in it.
            if (String.IsNullOrEmpty(Settings.Default.JavaHome)) {
                this.ShowJavaHomeErrorMessage();
                return false;
            }
            if (!File.Exists(this.JavaExe)) {
                this.ShowJavaExeErrorMessage();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The plug-in's own folder beside its DLL: "(plug-in folder)/(DLL name without
        /// extension)".
        /// </summary>
        public static String GetPluginDirectory(System.Reflection.Assembly assembly) {
            // Example: an assembly at "(dir)\Tool.dll" gives "(dir)\Tool".
            return Path.Combine(Path.GetDirectoryName(assembly.Location), Path.GetFileNameWithoutExtension(assembly.Location));
        }

        /// <summary>
        /// The jars of the plug-in's lib folder as a Java class path.
        /// </summary>
        public String GetJavaClassPath() {
            // The trailing "*" is Java's class-path wildcard for every jar in that folder.
            // Example: "(dir)\Tool\lib\*".
            return Path.Combine(GetPluginDirectory(this.GetType().Assembly), "lib", "*");
        }

        /// <summary>
        /// Creates the plug-in's missing setting collections and finds the Java home.
        /// </summary>
        public void InitUserSettings(XEConverterSettings settings) {
            // Fresh settings can hold null collections. Creating them here lets the UserSettings
            // helpers call IndexOf and Add on them directly.
            if (settings.Profiles == null) {
                settings.Profiles = new StringCollection();
            }
            if (settings.Files2Profile == null) {
                settings.Files2Profile = new StringCollection();
            }
            SetJavaHome();
        }

        /// <summary>
        /// The values of a stored profile, "key=value" pairs separated by ";" with escaped values.
        /// </summary>
        public static Dictionary<String, String> ResolveProfileValues(String value) {
            // Null input gives an empty dictionary. Pieces with no "=" are skipped, and a repeated
            // key keeps its last value. Example: "a=1;b=x%20y" gives a = "1" and b = "x y".
            var values = new Dictionary<String, String>();
            foreach (String pair in (value ?? "").Split(';')) {
                int eq = pair.IndexOf('=');
                if (eq > -1) {
                    // The split happens at the first "=", so everything after it, including any
                    // further "=", belongs to the value.
                    values[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            return values;
        }

        /// <summary>
        /// The file that the plug-in works on; the output and the log of another file's run are
        /// dropped, so that a window shows this file's state only.
        /// </summary>
        public void SetXmlFile(FileInfo xml) {
            // Paths are compared ignoring case. A null on either side counts as a change, so
            // setting a file for the first time or clearing it also drops the previous output.
            if (this.XmlFile == null || xml == null || !this.XmlFile.FullName.Equals(xml.FullName, StringComparison.OrdinalIgnoreCase)) {
                this.OutputFile = null;
                this.ProcessOutput = null;
            }
            this.XmlFile = xml;
        }

        /// <summary>
        /// The desktop alert after an autosave run: the message, or the error message in the
        /// error colours when the run failed.
        /// </summary>
        public void CreateAutosaveAlert(bool ok, String msg, String errorMsg) {
            // On success the colours are reset to normal first, because an earlier error alert
            // leaves the error colours in the shared brush properties.
            if (ok) {
                this.SetAutosaveNotificationWindowAsNormal();
                this.CreateDesktopAlert(this.Title, msg);
            } else {
                this.CreateDesktopAlertAsError(this.Title, errorMsg);
            }
        }

        /// <summary>
        /// Runs the program, collects its output and error lines with the duration into
        /// ProcessOutput, and shows them in RichOutput when a window is open. True when it
        /// exits with 0.
        /// </summary>
        public bool RunProcess(String fileName, String arguments, String workingDirectory) {
            // A new list per run drops the previous run's lines. Its first entry is the command
            // line.
            this.ProcessOutput = new List<string>();
            DateTime start = DateTime.Now;
            // Redirecting the streams requires UseShellExecute to be false, and CreateNoWindow
            // keeps a console window from opening.
            var psi = new System.Diagnostics.ProcessStartInfo(fileName, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? ""
            };
            this.ProcessOutput.Add(fileName + " " + arguments);
            int exitCode;
            using (var process = new System.Diagnostics.Process { StartInfo = psi }) {
                // These handlers run on thread-pool threads, possibly at the same time as each
                // other, hence the lock on the list. A null Data value marks the end of a stream
                // and is not stored.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (this.ProcessOutput) this.ProcessOutput.Add(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (this.ProcessOutput) this.ProcessOutput.Add(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream. All output lines are therefore stored before the exit-code and
                // duration lines are added.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            if (exitCode != 0) {
                this.ProcessOutput.Add("[ERROR] exit code " + exitCode);
            }
            this.ProcessOutput.Add(this.GetDurationMessage(start, DateTime.Now));
            // Without an open window the lines stay in ProcessOutput, where a later
            // SetRichTextFromAutosave can show them.
            if (this.RichOutput != null) {
                this.SetRichTextFromAutosave();
            }
            return exitCode == 0;
        }

        /// <summary>
        /// A paragraph for one output line: error lines in the error brush, warnings in the
        /// warning brush, the rest in the success brush.
        /// </summary>
        public Paragraph CreateColouredParagraph(String line) {
            var paragraph = new Paragraph(new Run(line)) { Margin = new Thickness(0) };
            var lower = line.ToLowerInvariant();
            // The test ignores case, and "error" or "exception" take precedence over "warn".
            // Example: "Warning: error in line" gets the error brush.
            paragraph.Foreground = lower.Contains("error") || lower.Contains("exception") ? this.ERROR_BRUSH
                : lower.Contains("warn") ? this.WARNING_BRUSH : this.SUCCESS_BRUSH;
            return paragraph;
        }

        /// <summary>
        /// A 16 x 16 image of the system's application icon for a plug-in's toolbar and menu
        /// entries; a new one each time, since an image can stand in one place only.
        /// </summary>
        public static Image CreatePluginImage() {
            return new Image {
                Width = 16,
                Height = 16,
                Source = (ImageSource)new XESystemIconConverter().Convert(null, null, "Application", null)
            };
        }

        /// <summary>
        /// Hook that CheckSettings and SetRichTextFromAutosave call for every line. The base
        /// returns null; CreateColouredParagraph gives a ready coloured paragraph that an override
        /// can return.
        /// </summary>
        public virtual Paragraph CreateRichParagraph(String line) {
            return null;
        }

        /// <summary>
        /// A GUID name keeps generated names from colliding. The extension is appended as given, so
        /// it needs its own dot, as in ".xml". Only the path is built; no file is created.
        /// </summary>
        public static FileInfo GetTempFilePathWithExtension(String extension) {
            String path = System.IO.Path.GetTempPath();
            String fileName = System.Guid.NewGuid().ToString() + extension;
            return new FileInfo(System.IO.Path.Combine(path, fileName));
        }

        /// <summary>
        /// A zero margin puts the lines directly under each other. The same document is returned so
        /// that calls can be chained.
        /// </summary>
        public FlowDocument AddLineToRichTextBox(FlowDocument fd, String msg) {
            var paragraph = new Paragraph(new Run(msg));
            paragraph.Margin = new System.Windows.Thickness(0);
            fd.Blocks.Add(paragraph);
            return fd;
        }

        /// <summary>
        /// Keeps an existing setting. Otherwise it tries the JavaHome value under the registry key
        /// named by the machine's JRE "CurrentVersion", then the JAVA_HOME environment variable.
        /// The value is only set on Settings.Default in memory; nothing here saves it.
        /// </summary>
        public static void SetJavaHome() {
            if (!String.IsNullOrEmpty(Settings.Default.JavaHome)) {
                return;
            }
            using (RegistryKey rk = Registry.LocalMachine) {
                using (
                    RegistryKey sk =
                        rk.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment")) {
                    if (sk == null) {
                        return;
                    }
                    String currentVersion = sk.GetValue("CurrentVersion").ToString();
                    using (RegistryKey cvk = sk.OpenSubKey(currentVersion)) {
                        if (cvk != null) {
                            Settings.Default.JavaHome = cvk.GetValue("JavaHome").ToString();
                        }
                    }
                }
            }
            // Reached when the registry had no usable entry. The setting stays empty if JAVA_HOME
            // is also unset.
            if (String.IsNullOrEmpty(Settings.Default.JavaHome)) {
                Settings.Default.JavaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            }
        }

        /// <summary>
        /// The error colours remain in the shared brush properties after this alert, until another
        /// SetAutosaveNotificationWindowAs call replaces them.
        /// </summary>
        public void CreateDesktopAlertAsError(String title, String msg) {
            this.AutosaveMessage = msg;
            this. SetAutosaveNotificationWindowAsError();

            CreateDesktopAlert(title, this.AutosaveMessage);
        }

        public void CreateDesktopAlert(String title, String msg) {

            // Sizing the height to the content makes ActualHeight in the Loaded handler match the
            // message length.
            var alert = new DesktopAlert {
                Title = title,
                Message = msg,
                Background = this.AutosaveNotificationWindowBackround,
                Foreground = this.AutosaveNotificationWindowForeground,
                SizeToContent = SizeToContent.Height
            };

            // The handlers are attached before Show so that the Loaded event is not missed.
            alert.Loaded += EventDesktopAlertLoaded;
            alert.Closed += EventDesktopAlertClosed;
            alert.Show();
        }

        /// <summary>
        /// Placement happens in Loaded because ActualHeight is known only after layout. Each new
        /// alert goes 5 units above the last tracked one. Example: previous Top 800 and height 100
        /// give Top 695.
        /// </summary>
        private void EventDesktopAlertLoaded(object sender, RoutedEventArgs e) {
            e.Handled = true;
            try {
                if (AppWindow == null) {
                    return;
                }
                var da = (DesktopAlert)sender;
                // The last list entry is the most recently loaded alert that is still open.
                if (AppWindow.DesktopAlerts.Count > 0) {
                    var prevDa = AppWindow.DesktopAlerts[AppWindow.DesktopAlerts.Count - 1];
                    if (prevDa != null) {
                        da.Top = prevDa.Top - da.ActualHeight - 5;
                    }
                }
                // The Contains check keeps an alert from being listed twice if Loaded fires again.
                if (!AppWindow.DesktopAlerts.Contains(da)) {
                    AppWindow.DesktopAlerts.Add(da);
                }

            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void EventDesktopAlertClosed(object sender, EventArgs e) {
            try {
                if (AppWindow == null) {
                    return;
                }
                var da = (DesktopAlert)sender;
                // Removing closed alerts keeps the list to open ones, so the next alert stacks
                // above the newest open alert. Alerts already shown are not moved.
                if (AppWindow.DesktopAlerts.Contains(da)) {
                    AppWindow.DesktopAlerts.Remove(da);
                }
            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        #region UserSettings
        /// <summary>
        /// The list alternates keys and values, for example ["p1","v1","p2","v2"]. Key "p2" is
        /// found at index 2 and "v2" is returned. IndexOf takes the first exact, case-sensitive
        /// match.
        /// </summary>
        public String GetUserSettingValue(StringCollection sc, String key) {
            int idx = sc.IndexOf(key);
            if (idx > -1) {
                return sc[idx + 1];
            }
            return null;
        }
        /// <summary>
        /// Renames the key and sets its value in place, keeping the pair's position in the list.
        /// </summary>
        public bool UpdateUserSetting(StringCollection sc, String oldKey, String key, String value) {
            int idx = sc.IndexOf(oldKey);
            if (idx >  -1) {
                sc[idx] = key;
                sc[idx + 1] = value;
                return true;
            }
            return false;
        }
        public bool UpdateUserSettingValue(StringCollection sc, String key, String value) {
            int idx = sc.IndexOf(key);
            if (idx >  -1) {
                sc[idx + 1] = value;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Both calls use the same index because the value moves down into the key's slot. Example:
        /// removing "p1" from ["p1","v1","p2","v2"] leaves ["p2","v2"].
        /// </summary>
        public bool RemoveUserSetting(StringCollection sc, String key) {
            int idx = sc.IndexOf(key);
            if (idx >  -1) {
                sc.RemoveAt(idx);
                sc.RemoveAt(idx);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The index must be above 0 because a value needs a key before it. Removing the value
        /// first leaves the key at idx - 1. Example: value "v2" at index 3 removes indexes 3 and 2.
        /// </summary>
        public bool RemoveUserSettingByValue(StringCollection sc, String value) {
            int idx = sc.IndexOf(value);
            if (idx >  0) {
                sc.RemoveAt(idx);
                sc.RemoveAt(idx - 1);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Appends without looking for an existing key, so duplicates can arise. The lookup helpers
        /// then act on the first pair only.
        /// </summary>
        public void Add2UserSetting(StringCollection sc, String key, String value) {
            sc.Add(key);
            sc.Add(value);
        }
        #endregion
    }
}
