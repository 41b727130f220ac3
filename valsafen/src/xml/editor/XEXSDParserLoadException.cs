using System;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Thrown by XEXSDParser.Parse when the schema file cannot be loaded.
    /// </summary>
    public class XEXSDParserLoadException : Exception
    {
        public XEXSDParserLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
