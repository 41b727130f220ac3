/*
 * Validates an XmlDocument against one schema file and reports the outcome through Failed, Error
 * and PathOfLastNode, which hold the results of the most recent ValidateXml call. Validation
 * messages arrive through ValidationEventHandler and build up in the error text. ValidateXml
 * counts elements per depth to describe where reading stopped.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace valsafen.xml.editor
{
	internal class XEXmlSchemaValidator
	{
		private string _error = "";
		private string _pathOfLastNode = "";
		private bool _failed;

		/// <summary>
		/// Returns true when the schema loads and the document reads without validation or parse
		/// errors.
		/// </summary>
		public bool ValidateXml( XmlDocument xmlDoc, string schemaFilename )
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ValidationType = ValidationType.Schema;

			XmlSchemaSet schemas = new XmlSchemaSet();
			settings.Schemas = schemas;

			settings.ValidationEventHandler += ValidationEventHandler;

			XmlReader xmlReader = null;
			try {
				// A schema file that cannot be read or parsed fails here, and is reported as below.
				schemas.Add( null, schemaFilename );
				xmlReader = XmlReader.Create( new StringReader( xmlDoc.InnerXml ), settings );
			}
			catch ( Exception ex ) {
				_error = "Exception while reading schema file.";
				_error += Environment.NewLine;
				_error += "Please check the validity of the schema file: ";
				_error += schemaFilename;
				_error += Environment.NewLine + Environment.NewLine;
				_error += ex.Message;
				_failed = true;

				if ( xmlReader != null ) {
					xmlReader.Close();
				}
				return false;
			}

			// Reset only after the schema loads; from here on, messages raised while reading are
			// appended by ValidationEventHandler.
			_failed = false;
			_error = "";

			int depth = 0;
			int elementOnLastValidNode = -1;
			// Maps each 1-based depth to the number of elements seen so far at that depth under
			// the current parent.
			Hashtable elementCounters = new Hashtable();
			string elementError = null;

			try {
				while ( xmlReader.Read() ) {
					if ( xmlReader.NodeType.Equals( XmlNodeType.Element ) ) {
						int currentDepth = xmlReader.Depth + 1;
						// On moving back up, counters deeper than the new depth are set to zero,
						// so a new subtree numbers its children from one.
						if ( currentDepth < depth ) {
							ArrayList keyRemove = new ArrayList();
							foreach ( DictionaryEntry k in elementCounters ) {
								if ( (int)k.Key > currentDepth ) {
									keyRemove.Add( k.Key );
								}
							}
							foreach ( object k in keyRemove ) {
								elementCounters[ (int)k ] = 0;
							}
						}
						if ( elementCounters.ContainsKey( currentDepth ) ) {
							int counter = (int)elementCounters[ currentDepth ];
							elementCounters[ currentDepth ] = counter + 1;
						}
						else {
							elementCounters.Add( currentDepth, 1 );
						}
						depth = currentDepth;
					}
					IXmlSchemaInfo schemaInfo = xmlReader.SchemaInfo;
					// Reading stops at the first node reported Invalid, keeping its name and
					// 1-based depth.
					if ( schemaInfo != null && schemaInfo.Validity == XmlSchemaValidity.Invalid ) {
						elementError = xmlReader.Name;
						elementOnLastValidNode = xmlReader.Depth + 1;
						break;
					}
				}
			}
			catch ( XmlException ex ) {
				_failed = true;
				_error += ( _error.Length > 0 ? Environment.NewLine + Environment.NewLine : "" ) + ex.Message;
			}
			finally {
				xmlReader.Close();
			}

			// Joins the nonzero counters in depth order with "-", up to the failing depth. For
			// <r><a/><b><c/><d/></b></r> failing at d, this gives 1-2-2. When nothing failed, the
			// depth stays -1, so only the root counter, "1", is kept.
			var se = from c in elementCounters.Keys.Cast<int>()
					 orderby c
					 select c;
			string result = "";
			int i = 1;
			foreach ( int key in se ) {
				if ( (int)elementCounters[ key ] > 0 ) {
					result = result + "-" + elementCounters[ key ];
				}
				if ( i >= elementOnLastValidNode ) {
					break;
				}
				i++;
			}
			if ( result.StartsWith( "-" ) ) {
				result = result.Substring( 1 );
			}
			_pathOfLastNode = result;
			if ( !string.IsNullOrEmpty( elementError ) ) {
				_error = "Element \"" + elementError + "\"" + Environment.NewLine + Environment.NewLine + _error;
			}
			return !_failed;
		}

		/// <summary>
		/// Records each message rather than letting the reader throw, separating it from earlier
		/// ones with a blank line.
		/// </summary>
		private void ValidationEventHandler( object sender, ValidationEventArgs args )
		{
			_failed = true;
			if ( !string.IsNullOrEmpty( _error ) ) {
				_error = _error + Environment.NewLine + Environment.NewLine;
			}
			_error += args.Message;
		}

		public bool Failed
		{
			get {
				return _failed;
			}
		}

		public string Error
		{
			get {
				return _error;
			}
		}

		public string PathOfLastNode
		{
			get {
				return _pathOfLastNode;
			}
		}
	}
}
