/*
 * Static helpers for showing errors and for file, path and grid housekeeping. ShowException
 * formats an exception and its inner exceptions into a message and a trace. ShowError shows these
 * in a WindowMessage and falls back to the Windows event log plus a MessageBox when that window
 * cannot be shown. MoveDirectory copies a tree with CopyDirectory, clears attributes with
 * SetFileAttributesNormal and deletes the source. The remaining methods stand alone.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using valsafen.xml.editor;

namespace valsafen.util {
    public static class VALSAFENUtils {

        /// <summary>
        /// show exception handler window
        /// </summary>
        /// <param name="e"></param>
        public static void ShowException(this Exception e) {
            // A null receiver can arrive because this is an extension method; it gets a plain
            // message box instead of the error window.
            if (e == null) {
                MessageBox.Show("Exception ist NULL", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            String msg = e.Message + Environment.NewLine + Environment.NewLine;
            
            String msgTrace = "##### Begin StackTrace #####";
            // The trace holds the outer exception first and then each inner exception in order;
            // each block is headed by its type and method, and inner blocks are set apart by a
            // line of # signs.
            msgTrace += FormatShowException(e, false);
            
            if (e.InnerException != null) {
                Exception oldEx = e.InnerException;
                int counter = 0;
                while (oldEx != null) {
                    msgTrace += FormatShowException(oldEx, true);
                    oldEx = oldEx.InnerException;
                    counter++;
                }
            }
            msgTrace += Environment.NewLine;
            msgTrace += "##### End StackTrace #####";
            ShowError(msg, msgTrace);
        }

        /// <summary>
        /// Mesaage Window
        /// </summary>
        /// <param name="msg"></param>
        public static void ShowError(String msg, String details) {
            try {
                WindowMessage wm = new WindowMessage(WindowMessage.Type.Error, "Error", msg, details);
                wm.ShowActivated = true;
                // The error window is owned by the main window only when that window is a loaded
                // XEWindowMain; otherwise it opens unowned. Show does not block, so the caller
                // continues while the window is open.
                Window w = Application.Current.MainWindow;
                if(w != null && (w is XEWindowMain) && ((XEWindowMain)w).IsLoaded){
                     wm.Owner = w;
                }
                wm.Show();
            } catch (Exception ) {
                // error handler window is not available so show exception via message box
                WriteError2EventLog(msg + details);
                // When the window cannot be shown, message and trace are joined for the event log,
                // then shown in a message box with the trace as text and the message as caption.
                MessageBox.Show(details, msg, MessageBoxButton.OK, MessageBoxImage.Error);                
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="e"></param>
        /// <param name="nl"></param>
        /// <returns></returns>
        private static String FormatShowException(Exception e, Boolean nl) {
            try {
                String msg = "";
                if (e != null) {
                    // With nl true, two blank lines and a # rule go first, which separates inner
                    // exceptions from the outer one.
                    if (nl) {
                        msg = Environment.NewLine + Environment.NewLine;
                        msg += "##########################";
                    }
                    
                    msg = msg + Environment.NewLine + Environment.NewLine;
                    // TargetSite is null for an exception that was never thrown, such as one
                    // created and passed in directly; the method line is then left out.
                    if (e.TargetSite != null) {
                        msg = msg + e.TargetSite.ReflectedType.Name + "." + e.TargetSite.Name + "()";
                    }
                    msg = msg + Environment.NewLine + Environment.NewLine;
                    msg += e.StackTrace;
                }
                return msg;
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// write error message to system event log if error output can't be 
        /// shown anywhere else
        /// </summary>
        private static void WriteError2EventLog(String msg) {
            try {
                // Registering a new source can fail, for example without the needed rights; the
                // catch then uses the log name itself as the source.
                String appName = "VALSAFEN GmbH XML Editor";
                String defaultLogname = "Application";
                try {
                    if (!EventLog.SourceExists(appName)) {
                        EventLog.CreateEventSource(appName, defaultLogname);
                    }
                } catch (Exception ) {
                    appName = defaultLogname;
                }
                // Written with event id 99; any failure here is swallowed, so the message box that
                // follows still shows.
                EventLog.WriteEntry(appName, msg, EventLogEntryType.Error, 99);
            } catch (Exception ) {

            }
        }
        /// <summary>
        /// move a directory
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public static void MoveDirectory(DirectoryInfo source, DirectoryInfo target) {
            try {
                // Copies and then deletes through the three-argument overload, with no allowed
                // list.
                MoveDirectory(source, target, null);
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// FiIll number with nulls: Number 1 --> 001
        /// number based
        /// </summary>
        /// <param name="s"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static String FillNulls(int s, int len) {
            return FillNulls(s.ToString(), len);
        }
        /// <summary>
        /// Fill number with with nulls
        /// string based
        /// </summary>
        /// <param name="s"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static String FillNulls(String s, int len) {
            // Pads by one zero per recursive call until the length reaches len: FillNulls(7, 3)
            // goes "7", "07", "007". Strings of length len or longer, null and empty come back
            // unchanged.
            if (s != null && s.Length > 0 && s.Length < len) {
                s = FillNulls("0" + s, len);
            }
            return s;
        }

        /// <summary>
        /// create a file
        /// </summary>
        public static void CreateFile(String path) {
            try {
                // A StreamWriter opened without append creates the file or truncates an existing
                // one to zero length.
                StreamWriter writer = new StreamWriter(path);
                writer.Close();
                writer.Dispose();
            } catch (Exception ex) {
                throw new Exception(path + Environment.NewLine + ex.Message, ex);
            }
        }

        /// <summary>
        /// set attributes for reading and deleting if deletion fails due to protection
        /// </summary>
        /// <param name="source"></param>
        public static void SetFileAttributesNormal(DirectoryInfo source) {
            // Normal clears read-only and other flags on the directory, its files and every
            // subdirectory, so the recursive Directory.Delete in MoveDirectory is not stopped by a
            // read-only entry.
            source.Attributes = FileAttributes.Normal;
            FileInfo[] fis = source.GetFiles();
            foreach (FileInfo fi in fis) {
                fi.Attributes = FileAttributes.Normal;
            }
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) {
                SetFileAttributesNormal(diSourceSubDir);
            }
        }

        /// <summary>
        /// move a directory
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="allowedDirs"></param>
        public static void MoveDirectory(DirectoryInfo source, DirectoryInfo target, ArrayList allowedDirs) {
            try {
                // CopyDirectory is given no allowed list, so every subdirectory except those whose
                // names start with .svn is copied before the source is deleted.
                CopyDirectory(source, target, null);
                // now delete the source directory completely
                if (Directory.Exists(source.FullName)) {
                    try {
                        SetFileAttributesNormal(source);
                        Directory.Delete(source.FullName, true);
                    } catch (Exception ex){
                        
                        throw new Exception(source.FullName + Environment.NewLine + ex.Message, ex);
                    }
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// copy a directory
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="allowedDirs"></param>
        public static void CopyDirectory(DirectoryInfo source, DirectoryInfo target, ArrayList allowedDirs) {
            try {
                // ************ Problem with svn directories ***********
                if (source.Name.StartsWith(".svn")) {
                    return;
                }
                // Check if the target directory exists, if not, create it.
                if (Directory.Exists(target.FullName) == false) {
                    try {
                        Directory.CreateDirectory(target.FullName);
                    } catch (Exception ex) {
                        throw new Exception(target.FullName + Environment.NewLine + ex.Message, ex);
                    }
                }

                // Copy each file into it's new directory.
                foreach (FileInfo fi in source.GetFiles()) {
                    string targetpath = System.IO.Path.Combine(target.ToString(), fi.Name);
                    try {
                        // Files already in the target are overwritten.
                        fi.CopyTo(targetpath, true);

                    } catch (Exception ex) {
                        throw new Exception(targetpath + Environment.NewLine + ex.Message, ex);
                    }
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) {
                    // ************ Problem with svn directories ***********
                    if (diSourceSubDir.Name.StartsWith(".svn")) {
                        continue;
                    }
                    DirectoryInfo targetdir = null;
                    try {
                        // CreateSubdirectory runs before the allowed-list test, so a subdirectory
                        // whose name is not in the list still appears in the target, empty.
                        targetdir = target.CreateSubdirectory(diSourceSubDir.Name);

                    } catch (Exception ex) {
                        throw new Exception(target + Environment.NewLine +
                            diSourceSubDir.Name + Environment.NewLine + ex.Message, ex);
                    }
                    // Names are matched with ArrayList.Contains against the subdirectory name, and
                    // the same list is passed down, so nested directories must be listed too; a
                    // null or empty list copies everything.
                    if (allowedDirs != null && allowedDirs.Count > 0) {
                        if (allowedDirs.Contains(targetdir.Name)) {
                            CopyDirectory(diSourceSubDir, targetdir, allowedDirs);
                        }
                    } else { // no check: copy all
                        CopyDirectory(diSourceSubDir, targetdir, allowedDirs);
                    }
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// normalizepath
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static String NormalizePath(String dir) {
            // Example: C:\data\in becomes C:/data/in/; a null dir throws.
            dir = dir.Replace('\\', '/');
            if (!dir.EndsWith("/")) {
                return dir + "/";
            }
            return dir;
        }

        /// <summary>
        /// clear grid from all children
        /// </summary>
        /// <param name="grid"></param>
        public static void ClearGrid(Grid grid) {
            try {
                if (grid == null) {
                    throw new Exception("grid panel is null");
                }
                if (grid.Children != null) {
                    // first fetch all children
                    ArrayList childrens = new ArrayList();
                    // Children are first copied to a separate list, because removing them while
                    // indexing the live collection would shift later items down and skip them.
                    for (int i = 0; i < grid.Children.Count; i++) {
                        childrens.Add(grid.Children[i]);
                    }
                    // now clear the children
                    for (int i = 0; i < childrens.Count; i++) {
                        grid.Children.Remove((UIElement)childrens[i]);
                    }

                    // Row definitions are cleared the same way; column definitions are left as
                    // they are.
                    ArrayList definitions = new ArrayList();
                    for (int i = 0; i < grid.RowDefinitions.Count; i++) {
                        definitions.Add(grid.RowDefinitions[i]);
                    }
                    for (int i = 0; i < definitions.Count; i++) {
                        grid.RowDefinitions.Remove((RowDefinition)definitions[i]);
                    }
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
