#region

using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using valsafen.util;

#endregion

namespace valsafen.xml.editor.plugin.yade.xml2ini.converter
{
    /// <summary>
    /// Plug-in that converts the open YADE settings file to an INI file with the Java xml2ini
    /// converter of its lib folder.
    /// </summary>
    public class YadeConverter : XEPluginBase, IXEPlugin
    {
        #region Constants

        public const string PROFILE_NEW_NAME = "New";
        public const string NAME = "YADE Xml2Ini Converter";
        public const string CONVERTER_MAIN_CLASS = "xml2ini.XmlToIniConverter";

        #endregion

        #region Constructors

        public YadeConverter()
        {
            Title = NAME;
            Extension = ".ini";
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

        public ToolTip ToolBarToolTip { get { return new ToolTip { Content = "Convert the current XML file to INI" }; } }

        public ToolTip MenuBarToolTip { get { return ToolBarToolTip; } }

        public MenuItem ContextMenuItem { get { return null; } }

        public bool IsEnabled { get; set; }

        public bool IsXmlTabDependent { get { return true; } }

        /// <summary>
        /// A tab with unsaved edits is written to a temporary file, which is converted in its
        /// place; the window deletes it when it closes.
        /// </summary>
        public void ProcessCurrentTabXml(bool isNew, FileInfo xml, string xsd, XmlDocument doc)
        {
            IsNew = isNew;
            XmlFile = xml;
            XsdFilePath = xsd;
            XmlDoc = doc;
            XmlTmpFile = null;
            if (isNew && doc != null)
            {
                XmlTmpFile = GetTempFilePathWithExtension(".xml");
                doc.Save(XmlTmpFile.FullName);
            }
            new WindowYadeConverter { Handler = this, Owner = AppWindow }.Show();
        }

        /// <summary>
        /// Converts the saved file when its profile says so, with a desktop alert on request.
        /// </summary>
        public void AutosaveCurrentTabXml(FileInfo xml, string xsd)
        {
            InitUserSettings();
            string profile = GetUserSettingValue(ConverterSettings.Default.Files2Profile, xml.FullName);
            if (profile == null)
            {
                return;
            }
            ProfileValueResolver resolver = new ProfileValueResolver();
            resolver.ResolveFromString(profile, GetUserSettingValue(ConverterSettings.Default.Profiles, profile));
            if (!resolver.IsAutotransform)
            {
                return;
            }
            XmlFile = xml;
            XmlTmpFile = null;
            XsdFilePath = xsd;
            SetProfileValues(resolver);
            bool ok = Convert(xsd);
            if (resolver.IsAutotransformNotification)
            {
                CreateAutosaveAlert(ok, xml.Name + " converted to " + OutputFile.FullName, "Conversion of " + xml.Name + " failed.");
            }
        }

        #endregion

        #region Properties

        public string Profile { get; set; }

        #endregion

        #region Public Methods

        public void SetProfileValues(ProfileValueResolver resolver)
        {
            Profile = resolver.Profile;
        }

        public void InitUserSettings()
        {
            InitUserSettings(ConverterSettings.Default);
        }

        /// <summary>
        /// Runs the converter with the schema, the XML file (or its temporary copy) and the INI
        /// file beside the XML file; true when it succeeded.
        /// </summary>
        public bool Convert(string xsd)
        {
            if (!CheckJava())
            {
                return false;
            }
            FileInfo source = XmlTmpFile ?? XmlFile;
            OutputFile = new FileInfo(Path.ChangeExtension(XmlFile.FullName, Extension));
            string arguments = "-cp \"" + GetJavaClassPath() + "\" "
                               + CONVERTER_MAIN_CLASS
                               + " \"" + xsd + "\" \"" + source.FullName + "\" \"" + OutputFile.FullName + "\"";
            return RunProcess(JavaExe, arguments, XmlFile.DirectoryName);
        }

        /// <summary>
        /// Error lines in red, warnings in tomato, the rest in black.
        /// </summary>
        public override Paragraph CreateRichParagraph(string line)
        {
            return CreateColouredParagraph(line);
        }

        #endregion

        #region ProfileValueResolver

        /// <summary>
        /// The values of one profile and their stored form: "key=value" pairs separated by ";".
        /// </summary>
        public class ProfileValueResolver
        {
            public string Profile { get; set; }

            public bool IsAutotransform { get; set; }

            public bool IsAutotransformNotification { get; set; }

            public void SetDefaults(string profile)
            {
                Profile = profile;
                IsAutotransform = false;
                IsAutotransformNotification = true;
            }

            public string Convert2String()
            {
                return "IsAutotransform=" + IsAutotransform + ";IsAutotransformNotification=" + IsAutotransformNotification;
            }

            /// <summary>
            /// Takes the profile's values from its stored form; missing values keep their
            /// defaults.
            /// </summary>
            public void ResolveFromString(string name, string value)
            {
                SetDefaults(name);
                foreach (var pair in ResolveProfileValues(value))
                {
                    switch (pair.Key)
                    {
                        case "IsAutotransform": IsAutotransform = bool.Parse(pair.Value); break;
                        case "IsAutotransformNotification": IsAutotransformNotification = bool.Parse(pair.Value); break;
                    }
                }
            }
        }

        #endregion
    }
}
