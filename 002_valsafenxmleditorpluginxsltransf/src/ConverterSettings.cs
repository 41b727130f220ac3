using System.Collections.Specialized;
using System.Configuration;

namespace valsafen.xml.editor.plugin.xsl.transformer
{
    /// <summary>
    /// The transformer's user settings, as flat pairs: Profiles holds profile name, serialized
    /// profile; Files2Profile holds XML file path, profile name.
    /// </summary>
    public sealed class ConverterSettings : ApplicationSettingsBase
    {
        private static readonly ConverterSettings _default = (ConverterSettings)Synchronized(new ConverterSettings());

        public static ConverterSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting]
        public StringCollection Profiles
        {
            get { return (StringCollection)this["Profiles"]; }
            set { this["Profiles"] = value; }
        }

        [UserScopedSetting]
        public StringCollection Files2Profile
        {
            get { return (StringCollection)this["Files2Profile"]; }
            set { this["Files2Profile"] = value; }
        }
    }
}
