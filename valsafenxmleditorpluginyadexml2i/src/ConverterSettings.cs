namespace valsafen.xml.editor.plugin.yade.xml2ini.converter {
    /// <summary>
    /// The converter's user settings: its profiles and the profile of each XML file.
    /// </summary>
    public sealed class ConverterSettings : XEConverterSettings {
        private static readonly ConverterSettings _default = (ConverterSettings)Synchronized(new ConverterSettings());

        public static ConverterSettings Default {
            get { return _default; }
        }
    }
}
