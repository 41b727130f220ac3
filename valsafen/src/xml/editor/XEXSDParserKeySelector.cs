/*
 * Pairs an XML configuration node with a parent element name; the constructor sets both once, and
 * they are read-only afterwards.
 */
using System;
using System.Xml;

namespace valsafen.xml.editor {

    internal class XEXSDParserKeySelector { 

        public XEXSDParserKeySelector(XmlNode config, String parentElement) {
            Config = config;
            ParentElement = parentElement;
        }

        public XmlNode Config {
            get;
            private set;
        }

        public String ParentElement {
            get;
            private set;
        }
    }
}
