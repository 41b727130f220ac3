/*
 * Typed accessors over the string-keyed store of ApplicationSettingsBase, where each property
 * reads and writes the entry that carries its own name. Values with a DefaultSettingValue start
 * from that string, parsed to the property type. One shared instance is reached through Default.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace valsafen.xml.editor
{
    /// <summary>
    /// The editor's user settings. The plug-ins read JavaHome from here too.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that it can be used from several threads.
        /// </summary>
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// With no DefaultSettingValue given, this collection can read as null until a value is
        /// assigned.
        /// </summary>
        [UserScopedSetting]
        public StringCollection DefaultSchemasList
        {
            get { return (StringCollection)this["DefaultSchemasList"]; }
            set { this["DefaultSchemasList"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string XIncludeLastDirectory
        {
            get { return (string)this["XIncludeLastDirectory"]; }
            set { this["XIncludeLastDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool XIncludeUseRelativePath
        {
            get { return (bool)this["XIncludeUseRelativePath"]; }
            set { this["XIncludeUseRelativePath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string JavaHome
        {
            get { return (string)this["JavaHome"]; }
            set { this["JavaHome"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpdateSettings
        {
            get { return (bool)this["UpdateSettings"]; }
            set { this["UpdateSettings"] = value; }
        }
    }
}
