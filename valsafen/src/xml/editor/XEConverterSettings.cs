using System.Collections.Specialized;
using System.Configuration;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Base of a plug-in's user settings, as flat pairs: Profiles holds profile name, serialized
    /// profile; Files2Profile holds XML file path, profile name. Each plug-in derives its own
    /// class, so each keeps its own settings group.
    /// </summary>
    public abstract class XEConverterSettings : ApplicationSettingsBase
    {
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
