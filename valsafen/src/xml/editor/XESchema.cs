/*
 * A cache of loaded XML schemas keyed by XSD file path, with Current holding a schema path as a
 * string. RemoveSchemaIfExists resolves the path from a schema reference and an XML file through
 * XEUtils.GetXsdPath and drops that entry. Clear drops every entry.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Schema;
using valsafen.util;

#endregion

namespace valsafen.xml.editor {
    public class XESchema {
        #region Constructors
        public XESchema() {
            this._schemas = new Hashtable();
        }
        #endregion

        #region Internal Methods
        public void RemoveSchemaIfExists(String schema, FileInfo xml) {
            String xsdPath = XEUtils.GetXsdPath(schema, xml);
            // A null path from GetXsdPath is skipped, because Hashtable keys cannot be null.
            if (xsdPath != null && _schemas.ContainsKey(xsdPath)) {
                _schemas.Remove(xsdPath);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Replaces the table instead of emptying it, so a reference taken earlier from Schemas
        /// keeps its old entries.
        /// </summary>
        public void Clear() {
            _schemas = new Hashtable();
        }
        #endregion

        #region Properties
        public String Current { get; set; }

        /// <summary>
        /// A <see cref="System.Collections.Hashtable"/>
        /// Key = XSD file path
        /// Value = schema object of type <see cref="System.Xml.Schema.XmlSchema"/>
        /// </summary>
        public Hashtable Schemas {
            get { return _schemas; }
            set { _schemas = value; }
        }
        #endregion

        #region Private Fields
        private Hashtable _schemas;
        #endregion
    }

}
