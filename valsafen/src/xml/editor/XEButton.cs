/*
 * A Button subclass that carries references to an input and an output TextBox and a Type string
 * for whatever code handles it; it adds no behaviour of its own.
 */
using System;
using System.Windows.Controls;

namespace valsafen.xml.editor
{
    /// <summary>
    /// XEButton
    /// </summary>
    public class XEButton : Button
    {
        private TextBox _input = null;
        private TextBox _output = null;

        /// <summary>
        /// Input
        /// </summary>
        public TextBox Input
        {
            get { return _input; }
            set { _input = value; }
        }

        /// <summary>
        /// Output
        /// </summary>
        public TextBox Output
        {
            get { return _output; }
            set { _output = value; }
        }

        /// <summary>
        /// Type starts as an empty string, not null.
        /// </summary>
        private string _type = "";
        /// <summary>
        /// Type
        /// </summary>
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
