/*
 * Runs an XSL transformation of the XML file open in the editor. ProcessCurrentTabXml stores the
 * tab's file, schema path and document and opens WindowMain. AutosaveCurrentTabXml looks up the
 * profile saved for the file and, when that profile has autotransform on, copies its values and
 * calls Convert directly. Convert either runs the profile's command file or starts Java with the
 * Saxon Transform class, writing into the XML's folder unless an output directory is set. Profiles
 * are stored as strings in ConverterSettings and parsed by ProfileValueResolver.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using valsafen.util;

#endregion

namespace valsafen.xml.editor.plugin.xsl.transformer
{
    /// <summary>
    /// Plug-in that transforms the open XML file with an XSL file: in Java with Saxon-HE's
    /// command line, or with a command file of the profile.
    /// </summary>
    public class XslTransormer : XEPluginBase, IXEPlugin
    {
        #region Constants

        public const string PROFILE_NEW_NAME = "New";
        public const string NAME = "Xsl Transformer";
        public const string SAXON_MAIN_CLASS = "net.sf.saxon.Transform";

        #endregion

        #region Constructors

        public XslTransormer()
        {
            Title = NAME;
            // Extension is .xml until Convert replaces it with the extension for the stylesheet's
            // output.
            Extension = ".xml";
            SetAutosaveNotificationWindowAsNormal();
        }

        #endregion

        #region IXEPlugin

        public string ToolBarName { get { return NAME; } }

        public string MenuBarName { get { return NAME; } }

        public string ContextMenuName { get { return NAME; } }

        public Assembly Assembly { get; set; }

        public string ExecutableNameWithoutExtension { get; set; }

        public Image ToolBarImage { get { return CreatePluginImage(); } }

        public Image MenuBarImage { get { return CreatePluginImage(); } }

        /// <summary>
        /// Each read builds a new ToolTip, and MenuBarToolTip reads this property, so the two never
        /// share an instance.
        /// </summary>
        public ToolTip ToolBarToolTip { get { return new ToolTip { Content = "Transform the current XML file with XSL" }; } }

        public ToolTip MenuBarToolTip { get { return ToolBarToolTip; } }

        /// <summary>
        /// Null, so no context menu item is offered.
        /// </summary>
        public MenuItem ContextMenuItem { get { return null; } }

        public bool IsEnabled { get; set; }

        public bool IsXmlTabDependent { get { return true; } }

        public void ProcessCurrentTabXml(bool isNew, FileInfo xml, string xsd, XmlDocument doc)
        {
            IsNew = isNew;
            SetXmlFile(xml);
            XsdFilePath = xsd;
            XmlDoc = doc;
            // The window gets this plug-in as its handler and the application window as its owner;
            // the method returns once the window is shown.
            new WindowMain { Handler = this, Owner = AppWindow }.Show();
        }

        /// <summary>
        /// Transforms the saved file when its profile says so, with a desktop alert on request.
        /// </summary>
        public void AutosaveCurrentTabXml(FileInfo xml, string xsd)
        {
            // Settings are loaded before each lookup; with no profile stored under the file's full
            // path, nothing is transformed.
            InitUserSettings();
            string profile = GetUserSettingValue(ConverterSettings.Default.Files2Profile, xml.FullName);
            if (profile == null)
            {
                return;
            }
            ProfileValueResolver resolver = new ProfileValueResolver();
            // The stored string is parsed over the defaults, so autotransform is off unless the
            // stored value turns it on.
            resolver.ResolveFromString(profile, GetUserSettingValue(ConverterSettings.Default.Profiles, profile));
            if (!resolver.IsAutotransform)
            {
                return;
            }
            SetXmlFile(xml);
            XsdFilePath = xsd;
            SetProfileValues(resolver);
            bool ok = Convert();
            if (resolver.IsAutotransformNotification)
            {
                // OutputFile is null after a command-file run, so the message then names only the
                // XML file.
                CreateAutosaveAlert(ok, xml.Name + " transformed" + (OutputFile == null ? "" : " to " + OutputFile.FullName),
                    "Transformation of " + xml.Name + " failed.");
            }
        }

        #endregion

        #region Properties

        public string Profile { get; set; }

        public bool IsCmdExecution { get; set; }

        public string CmdFile { get; set; }

        public string CmdFileArguments { get; set; }

        public string XslFile { get; set; }

        public string OutputDirectory { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Copies only the run settings; the autotransform flags stay in the resolver.
        /// </summary>
        public void SetProfileValues(ProfileValueResolver resolver)
        {
            Profile = resolver.Profile;
            IsCmdExecution = resolver.IsCmdExecution;
            CmdFile = resolver.CmdFile;
            CmdFileArguments = resolver.CmdFileArguments;
            XslFile = resolver.XslFile;
            OutputDirectory = resolver.OutputDirectory;
        }

        public void InitUserSettings()
        {
            InitUserSettings(ConverterSettings.Default);
        }

        /// <summary>
        /// Runs the current profile; true when the transformation succeeded.
        /// </summary>
        public bool Convert()
        {
            // An empty OutputDirectory means the XML's own folder; CreateDirectory does nothing
            // when the folder exists.
            string outputDirectory = string.IsNullOrEmpty(OutputDirectory) ? XmlFile.DirectoryName : OutputDirectory;
            Directory.CreateDirectory(outputDirectory);
            if (IsCmdExecution)
            {
                if (string.IsNullOrEmpty(CmdFile) || !File.Exists(CmdFile))
                {
                    ShowErrorMessage("Command file not found: " + CmdFile);
                    return false;
                }
                // A command file's output is not known here, so OutputFile is cleared.
                OutputFile = null;
                return RunProcess(CmdFile, CmdFileArguments, outputDirectory);
            }
            if (!CheckJava())
            {
                return false;
            }
            if (string.IsNullOrEmpty(XslFile) || !File.Exists(XslFile))
            {
                ShowErrorMessage("Xsl file not found: " + XslFile);
                return false;
            }
            // The stylesheet's output extension also replaces the plug-in's Extension.
            Extension = GetOutputExtension(XslFile);
            OutputFile = new FileInfo(Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(XmlFile.Name) + Extension));
            // An output with the same full path as the input, compared without case, gets ".out"
            // before the extension: data\a.xml with .xml output in data becomes a.out.xml.
            if (OutputFile.FullName.Equals(XmlFile.FullName, StringComparison.OrdinalIgnoreCase))
            {
                OutputFile = new FileInfo(Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(XmlFile.Name) + ".out" + Extension));
            }
            // Gives -cp "<class path>" net.sf.saxon.Transform -s:"<xml>" -xsl:"<xsl>"
            // -o:"<output>", with each path quoted.
            string arguments = "-cp \"" + GetJavaClassPath() + "\" "
                               + SAXON_MAIN_CLASS
                               + " -s:\"" + XmlFile.FullName + "\" -xsl:\"" + XslFile + "\" -o:\"" + OutputFile.FullName + "\"";
            return RunProcess(JavaExe, arguments, outputDirectory);
        }

        /// <summary>
        /// Error lines in red, warnings in tomato, the rest in black.
        /// </summary>
        public override Paragraph CreateRichParagraph(string line)
        {
            return CreateColouredParagraph(line);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The extension for the output of xsl:output's method: .html, .txt or .xml.
        /// </summary>
        private static string GetOutputExtension(string xslFile)
        {
            // Any load or parse failure falls back to .xml.
            try
            {
                XmlDocument xsl = new XmlDocument();
                xsl.Load(xslFile);
                // Only an output element that is a direct child of the stylesheet root, in the
                // XSLT namespace, counts. html or xhtml gives .html, text gives .txt, and no
                // output element or any other method gives .xml.
                XmlElement output = xsl.DocumentElement.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == "output" && e.NamespaceURI == "http://www.w3.org/1999/XSL/Transform");
                string method = output == null ? "" : output.GetAttribute("method");
                return method == "html" || method == "xhtml" ? ".html" : method == "text" ? ".txt" : ".xml";
            }
            catch (Exception)
            {
                return ".xml";
            }
        }

        #endregion

        #region ProfileValueResolver

        /// <summary>
        /// The values of one profile and their stored form: "key=value" pairs separated by ";",
        /// with escaped values.
        /// </summary>
        public class ProfileValueResolver
        {
            public string Profile { get; set; }

            public bool IsCmdExecution { get; set; }

            public string CmdFile { get; set; }

            public string CmdFileArguments { get; set; }

            public string XslFile { get; set; }

            public string OutputDirectory { get; set; }

            public bool IsAutotransform { get; set; }

            public bool IsAutotransformNotification { get; set; }

            public void SetDefaults(string profile)
            {
                Profile = profile;
                IsCmdExecution = false;
                CmdFile = "";
                CmdFileArguments = "";
                XslFile = "";
                OutputDirectory = "";
                IsAutotransform = false;
                IsAutotransformNotification = true;
            }

            /// <summary>
            /// The default stylesheet is "default.xsl" in the plug-in's own folder, where one is
            /// installed.
            /// </summary>
            public void SetDefaultXslFile()
            {
                string file = Path.Combine(GetPluginDirectory(typeof(XslTransormer).Assembly), "default.xsl");
                // Empty when no default.xsl lies in the plug-in's folder.
                XslFile = File.Exists(file) ? file : "";
            }

            public string Convert2String()
            {
                // Booleans are written as "True" or "False", which bool.Parse reads back. Strings
                // go through EscapeDataString, so ';' or '=' in a path do not split pairs: "a;b"
                // is stored as "a%3Bb". Null strings are stored as empty.
                return "IsCmdExecution=" + IsCmdExecution
                       + ";CmdFile=" + Uri.EscapeDataString(CmdFile ?? "")
                       + ";CmdFileArguments=" + Uri.EscapeDataString(CmdFileArguments ?? "")
                       + ";XslFile=" + Uri.EscapeDataString(XslFile ?? "")
                       + ";OutputDirectory=" + Uri.EscapeDataString(OutputDirectory ?? "")
                       + ";IsAutotransform=" + IsAutotransform
                       + ";IsAutotransformNotification=" + IsAutotransformNotification;
            }

            /// <summary>
            /// Takes the profile's values from its stored form; missing values keep their
            /// defaults.
            /// </summary>
            public void ResolveFromString(string name, string value)
            {
                // Defaults come first, so keys missing from value keep them. Unknown keys are
                // ignored, and a flag that is not a boolean makes bool.Parse throw.
                SetDefaults(name);
                foreach (var pair in ResolveProfileValues(value))
                {
                    switch (pair.Key)
                    {
                        case "IsCmdExecution": IsCmdExecution = bool.Parse(pair.Value); break;
                        case "CmdFile": CmdFile = pair.Value; break;
                        case "CmdFileArguments": CmdFileArguments = pair.Value; break;
                        case "XslFile": XslFile = pair.Value; break;
                        case "OutputDirectory": OutputDirectory = pair.Value; break;
                        case "IsAutotransform": IsAutotransform = bool.Parse(pair.Value); break;
                        case "IsAutotransformNotification": IsAutotransformNotification = bool.Parse(pair.Value); break;
                    }
                }
            }
        }

        #endregion
    }
}
