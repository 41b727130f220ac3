#region

using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using valsafen.util;

#endregion

namespace valsafen.xml.editor.plugin.yade.xml2ini.converter {
    /// <summary>
    /// Plug-in that converts the open YADE settings file to an INI file with the Java xml2ini
    /// converter of its lib folder.
    /// </summary>
    public class YadeConverter : XEPluginBase, IXEPlugin {
        #region Constants

        public const string PROFILE_NEW_NAME = "New";
        public const string NAME = "YADE Xml2Ini Converter";
        public const string CONVERTER_MAIN_CLASS = "xml2ini.XmlToIniConverter";

        #endregion

        #region Constructors

        public YadeConverter() {
            this.Title = NAME;
            this.Extension = ".ini";
            this.SetAutosaveNotificationWindowAsNormal();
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

        public ToolTip ToolBarToolTip { get { return new ToolTip { Content = "Convert the current XML file to INI" }; } }

        public ToolTip MenuBarToolTip { get { return this.ToolBarToolTip; } }

        public MenuItem ContextMenuItem { get { return null; } }

        public bool IsEnabled { get; set; }

        public bool IsXmlTabDependent { get { return true; } }

        /// <summary>
        /// A tab with unsaved edits is written to a temporary file, which is converted in its
        /// place; the window deletes it when it closes.
        /// </summary>
        public void ProcessCurrentTabXml(bool isNew, FileInfo xml, string xsd, XmlDocument doc) {
            this.IsNew = isNew;
            this.SetXmlFile(xml);
            this.XsdFilePath = xsd;
            this.XmlDoc = doc;
            this.XmlTmpFile = null;
            if (isNew && doc != null) {
                this.XmlTmpFile = GetTempFilePathWithExtension(".xml");
                doc.Save(this.XmlTmpFile.FullName);
            }
            new WindowYadeConverter { Handler = this, Owner = this.AppWindow }.Show();
        }

        /// <summary>
        /// Converts the saved file when its profile says so, with a desktop alert on request.
        /// </summary>
        public void AutosaveCurrentTabXml(FileInfo xml, string xsd) {
            this.InitUserSettings();
            string profile = this.GetUserSettingValue(ConverterSettings.Default.Files2Profile, xml.FullName);
            if (profile == null) {
                return;
            }
            ProfileValueResolver resolver = new ProfileValueResolver();
            resolver.ResolveFromString(profile, this.GetUserSettingValue(ConverterSettings.Default.Profiles, profile));
            if (!resolver.IsAutotransform) {
                return;
            }
            this.SetXmlFile(xml);
            this.XmlTmpFile = null;
            this.XsdFilePath = xsd;
            this.SetProfileValues(resolver);
            bool ok = this.Convert(xsd);
            if (resolver.IsAutotransformNotification) {
                this.CreateAutosaveAlert(ok, xml.Name + " converted" + (this.OutputFile == null ? "" : " to " + this.OutputFile.FullName),
                    "Conversion of " + xml.Name + " failed.");
            }
        }

        #endregion

        #region Properties

        public string Profile { get; set; }

        #endregion

        #region Public Methods

        public void SetProfileValues(ProfileValueResolver resolver) {
            this.Profile = resolver.Profile;
        }

        public void InitUserSettings() {
            this.InitUserSettings(ConverterSettings.Default);
        }

        /// <summary>
        /// Runs the converter with the schema, the XML file (or its temporary copy) and the INI
        /// file beside the XML file; true when it succeeded.
        /// </summary>
        public bool Convert(string xsd) {
            if (!this.CheckJava()) {
                return false;
            }
            FileInfo source = this.XmlTmpFile ?? this.XmlFile;
            this.OutputFile = new FileInfo(Path.ChangeExtension(this.XmlFile.FullName, this.Extension));
            string arguments = "-cp \"" + this.GetJavaClassPath() + "\" "
                               + CONVERTER_MAIN_CLASS
                               + " \"" + xsd + "\" \"" + source.FullName + "\" \"" + this.OutputFile.FullName + "\"";
            return this.RunProcess(this.JavaExe, arguments, this.XmlFile.DirectoryName);
        }

        /// <summary>
        /// Error lines in red, warnings in tomato, the rest in black.
        /// </summary>
        public override Paragraph CreateRichParagraph(string line) {
            return this.CreateColouredParagraph(line);
        }

        #endregion

        #region ProfileValueResolver

        /// <summary>
        /// The values of one profile and their stored form: "key=value" pairs separated by ";".
        /// </summary>
        public class ProfileValueResolver {
            public string Profile { get; set; }

            public bool IsAutotransform { get; set; }

            public bool IsAutotransformNotification { get; set; }

            public void SetDefaults(string profile) {
                this.Profile = profile;
                this.IsAutotransform = false;
                this.IsAutotransformNotification = true;
            }

            public string Convert2String() {
                return "IsAutotransform=" + this.IsAutotransform + ";IsAutotransformNotification=" + this.IsAutotransformNotification;
            }

            /// <summary>
            /// Takes the profile's values from its stored form; missing values keep their
            /// defaults.
            /// </summary>
            public void ResolveFromString(string name, string value) {
                this.SetDefaults(name);
                foreach (var pair in ResolveProfileValues(value)) {
                    switch (pair.Key) {
                        case "IsAutotransform": this.IsAutotransform = bool.Parse(pair.Value); break;
                        case "IsAutotransformNotification": this.IsAutotransformNotification = bool.Parse(pair.Value); break;
                    }
                }
            }
        }

        #endregion
    }
}
