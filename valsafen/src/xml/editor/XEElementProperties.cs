/*
 * Reads optional size, font-size and type attributes from an XmlEditor config node once, then
 * applies them to a WPF control through Set. Every numeric value starts at -1, and Set only uses
 * values above zero. A missing, unparsable, zero or negative attribute therefore leaves the
 * control's own value untouched, or the supplied minimum default where one is given.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Xml;

namespace valsafen.xml.editor
{
    /// <summary>
    /// Provides the element properties of the XmlEditor element from the config file.
    /// </summary>
    public class XEElementProperties
    {
        public const string ELEMENT_NAME = "XmlEditor";
        public const string ATTRIBUTE_TYPE = "type";
        public const string ATTRIBUTE_TYPE_PASSWORD = "password";
        public const char TYPE_PASSWORD_CHAR = '*';
        public const string TYPE_PASSWORD_DISPLAY_VALUE = "********";

        private int _width = -1, _minWidth = -1, _maxWidth = -1,
            _height = -1, _minHeight = -1, _maxHeight = -1,
            _fontSize = -1;

        /// <summary>
        /// Null when the config has no type attribute; IsPassword and IsHTML compare it
        /// case-sensitively.
        /// </summary>
        private string _type = null;

        public XEElementProperties(XmlNode config)
        {
            // With a null config every value keeps its default, so Set only applies the caller's
            // minimum defaults.
            if (config != null)
            {
                if (config.Attributes["width"] != null)
                {
                    // TryParse writes 0 on failure, replacing the -1, so "abc" and "0" are both
                    // skipped by Set.
                    Int32.TryParse(config.Attributes["width"].Value, out _width);
                }

                if (config.Attributes["minWidth"] != null)
                {
                    Int32.TryParse(config.Attributes["minWidth"].Value, out _minWidth);
                }

                if (config.Attributes["maxWidth"] != null)
                {
                    Int32.TryParse(config.Attributes["maxWidth"].Value, out _maxWidth);
                }

                if (config.Attributes["height"] != null)
                {
                    Int32.TryParse(config.Attributes["height"].Value, out _height);
                }

                if (config.Attributes["minHeight"] != null)
                {
                    Int32.TryParse(config.Attributes["minHeight"].Value, out _minHeight);
                }

                if (config.Attributes["maxHeight"] != null)
                {
                    Int32.TryParse(config.Attributes["maxHeight"].Value, out _maxHeight);
                }

                if (config.Attributes["fontSize"] != null)
                {
                    Int32.TryParse(config.Attributes["fontSize"].Value, out _fontSize);
                }

                if (config.Attributes[ATTRIBUTE_TYPE] != null)
                {
                    _type = config.Attributes[ATTRIBUTE_TYPE].Value;
                }
            }
        }

        public bool IsPassword
        {
            get
            {
                // Only the exact, case-sensitive value "password" counts; "Password" does not.
                return _type != null && _type.Equals(ATTRIBUTE_TYPE_PASSWORD);
            }
        }

        public bool IsHTML
        {
            get
            {
                return _type != null && _type.Equals("html");
            }
        }

        /// <summary>
        /// Eventually corrects given width/height of control.
        /// </summary>
        /// <param name="obj"></param>
        public void Set(Control obj, int defaultMinWidth, int defaultMinHeight)
        {
            // Each size is applied independently; Width and Height are set only when configured
            // above zero.
            if (_width > 0)
            {
                obj.Width = _width;
            }

            // A configured minimum wins over the default. For example, minWidth="0" with
            // defaultMinWidth 100 gives MinWidth 100, while minWidth="50" gives 50.
            if (_minWidth > 0)
            {
                obj.MinWidth = _minWidth;
            }
            else if (defaultMinWidth > 0)
            {
                obj.MinWidth = defaultMinWidth;
            }

            if (_maxWidth > 0)
            {
                obj.MaxWidth = _maxWidth;
            }

            if (_height > 0)
            {
                obj.Height = _height;
            }

            if (_minHeight > 0)
            {
                obj.MinHeight = _minHeight;
            }
            else if (defaultMinHeight > 0)
            {
                obj.MinHeight = defaultMinHeight;
            }

            if (_maxHeight > 0)
            {
                obj.MaxHeight = _maxHeight;
            }

            // FontSize is only overridden when configured above zero.
            if (_fontSize > 0)
                obj.FontSize = _fontSize;
        }
    }
}
