/*
 * Static helpers for an XML editor built on WPF. They cover the user-settings upgrade, debug
 * logging, temp and relative file paths, schema-location handling on both the edited XML and the
 * editor's attribute configuration, XML output to a file or string, binding refresh over a visual
 * tree, and HTML help rendering. Tooltips work in steps: CreateWebBrowserToolTip stores wrapped
 * HTML in the tooltip's Tag, the Opened handler builds a Windows Forms browser from that Tag,
 * DocumentCompleted sizes the browser to its content, and Closed disposes it again. DecodeXmlName
 * and EncodeXmlName must be used as a pair so that names stored in config map back to real
 * attribute names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Xml;
using System.Xml.Schema;
using Microsoft.VisualBasic.FileIO;
using MessageBox = System.Windows.MessageBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using SearchOption = Microsoft.VisualBasic.FileIO.SearchOption;
using Uri = System.Uri;

namespace valsafen.xml.editor
{
	public static class XEUtils
	{
		/// <summary>
		/// Tooltip display time in milliseconds.
		/// </summary>
		public const int TOOLTIP_DURATION = 1000 * 20; // 20 seconds
		public const int THREAD_SLEEP = 200;
		public const string ATTRIBUTE_NAME_NO_NAMESPACE_SCHEMA_LOCATION = "xsi:noNamespaceSchemaLocation";
		public const string WEBBROWSER_PROPERTIES_STYLE = "font-size:10pt;font-family:Arial;margin:0 0 0 5;padding:0;height:100%;width:100%;scroll:no;overflow:hidden;";
		public static bool DoDebugDestruct;
		/// <summary>
		/// XInclude namespace URIs; both the 2001 and the 2003 forms are defined.
		/// </summary>
		public const string NAMESPACE_XINCLUDE = "http://www.w3.org/2001/XInclude";
		public const string NAMESPACE_XINCLUDE_NEW = "http://www.w3.org/2003/XInclude";

		/// <summary>
		/// Runs the settings upgrade once. While the stored UpdateSettings flag is true, Upgrade
		/// pulls in values from an earlier settings version, and clearing and saving the flag stops
		/// later starts from repeating it.
		/// </summary>
		public static void UpdateSettings()
		{
			if ( !Settings.Default.UpdateSettings ) {
				return;
			}
			Settings.Default.Upgrade();
			Settings.Default.UpdateSettings = false;
			Settings.Default.Save();
		}

		/// <summary>
		/// When DoDebugDestruct is set, appends a timestamped line to DebugDestruct.txt in the
		/// current working directory, creating the file on first use. The line holds the object's
		/// runtime type, plus " = identifier" when one is given; o must not be null.
		/// </summary>
		public static void DebugDestruct( object o, string identifier )
		{
			if ( !DoDebugDestruct ) {
				return;
			}
			string identifierString = ( identifier == null ) ? "" : " = " + identifier;
			string message = " !!! DESTRUCT " + o.GetType() + identifierString;
			using ( StreamWriter w = File.AppendText( "DebugDestruct.txt" ) ) {
				w.WriteLine( DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + "    : " + message );
			}
		}

		public static void DebugMemoryUsage()
		{
			if ( !DoDebugDestruct ) {
				return;
			}
		}

		/// <summary>
		/// Path of the per-user configuration file that user-scoped settings are saved to.
		/// </summary>
		public static string GetUserSettingsConfigFilePath()
		{
			return ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.PerUserRoamingAndLocal ).FilePath;
		}

		public static string GetFileNameWithoutExtension( FileInfo f )
		{
			return Path.GetFileNameWithoutExtension( f.FullName );
		}

		/// <summary>
		/// The extension needs its leading dot, so ".xml" gives &lt;temp dir&gt;\&lt;new
		/// guid&gt;.xml. Only the FileInfo is built; no file is created on disk.
		/// </summary>
		public static FileInfo GetTempFilePathWithExtension( string extension )
		{
			string tempPath = Path.GetTempPath();
			string fileName = Guid.NewGuid() + extension;
			string tempFile = Path.Combine( tempPath, fileName );
			return new FileInfo( tempFile );
		}

		/// <summary>
		/// Adds to n1 a deep copy of every child of n2 whose Name matches no child of n1, then
		/// returns n1, which is changed in place. For example, n1 children a,b and n2 children b,c
		/// leave n1 with a,b,c. If either node is null or has no children, the other is returned
		/// unchanged. Errors are rethrown with the same message and the original as inner
		/// exception.
		/// </summary>
		public static XmlNode MergeNodes( XmlNode n1, XmlNode n2 )
		{
			try {
				if ( n1 == null || !n1.HasChildNodes ) {
					return n2;
				}
				if ( n2 == null || !n2.HasChildNodes ) {
					return n1;
				}
				foreach ( XmlNode n in n2.ChildNodes ) {
					bool found = false;
					foreach ( XmlNode nn in n1.ChildNodes ) {
						if ( nn.Name.Equals( n.Name ) ) {
							found = true;
							break;
						}
					}
					if ( !found ) {
						n1.AppendChild( n.CloneNode( true ) );
					}
				}
				return n1;
			}
			catch ( Exception ex ) {
				throw new Exception( ex.Message, ex );
			}
		}

		/// <summary>
		/// Only for the root tree item, adds to the attribute configuration an "attribute" element
		/// for xsi:noNamespaceSchemaLocation. It is typed root_nospace and carries a CDATA note
		/// naming the tab's validation schema. The lookup skips the insert when such an entry
		/// already exists, so repeated calls add it once. configNodeAttributes must not be null; it
		/// is returned as passed, changed in place.
		/// </summary>
		public static XmlNode AddXsiNoNamespaceSchemaLocation2ConfigNode( XETreeViewItem tvi, XmlNode configNodeAttributes )
		{
			if ( tvi != null && tvi.IsRoot ) {
				// The config stores names with the colon replaced, so the XPath lookup and the
				// stored name both use the replaced form.
				string attributeName = DecodeXmlName( ATTRIBUTE_NAME_NO_NAMESPACE_SCHEMA_LOCATION );
				if ( configNodeAttributes.SelectSingleNode( "./attribute[@name='" + attributeName + "']" ) == null && configNodeAttributes.OwnerDocument != null ) {
					XmlNode configNode = configNodeAttributes.OwnerDocument.CreateNode( XmlNodeType.Element, "attribute", "" );
					XmlAttribute configNodeName = configNodeAttributes.OwnerDocument.CreateAttribute( "name" );
					configNodeName.Value = attributeName;
					XmlAttribute configNodeType = configNodeAttributes.OwnerDocument.CreateAttribute( "type" );
					configNodeType.Value = "root_nospace";
					if ( configNode.Attributes != null ) {
						configNode.Attributes.Append( configNodeName );
						configNode.Attributes.Append( configNodeType );
					}
					XmlNode annotation = configNodeAttributes.OwnerDocument.CreateNode( XmlNodeType.Element, "annotation", "" );
					XmlNode documentation = configNodeAttributes.OwnerDocument.CreateNode( XmlNodeType.Element, "documentation", "" );
					string commentString = "This value will be only written into XML file without validation against this schema." + Environment.NewLine;
					commentString += "The actuall validation schema is " + tvi.ucDetails.Handler.TabItem.FileXSD;
					documentation.AppendChild( configNodeAttributes.OwnerDocument.CreateCDataSection( commentString ) );
					annotation.AppendChild( documentation );
					configNode.AppendChild( annotation );
					configNodeAttributes.AppendChild( configNode );
				}
			}
			return configNodeAttributes;
		}

		/// <summary>
		/// Resolves a relative schema path against the XML file's folder, e.g. "schema.xsd" with
		/// C:\data\a.xml gives C:\data\schema.xsd. Some values are returned as given: http and
		/// https locations in any case, rooted paths, null or empty values, and relative paths when
		/// xmlFile is null.
		/// </summary>
		public static string GetXsdPath( string xsd, FileInfo xmlFile )
		{
			if ( !string.IsNullOrEmpty( xsd ) ) {
				if ( !xsd.ToLower().StartsWith( "http://" ) && !xsd.ToLower().StartsWith( "https://" ) ) {
					if ( !Path.IsPathRooted( xsd ) ) {
						if ( xmlFile != null ) {
							return Path.Combine( Path.GetDirectoryName( xmlFile.FullName ), xsd );
						}
					}
				}
			}
			return xsd;
		}

		/// <summary>
		/// Gives the root element an xsi:noNamespaceSchemaLocation attribute set to val, or to
		/// empty for null, unless it already has one under that qualified name. Non-root items and
		/// a root with no XML node are left alone.
		/// </summary>
		public static void AddXsiNoNamespaceSchemaLocation2Xml( XETreeViewItem tvi, string val )
		{
			if ( tvi != null && tvi.IsRoot ) {
				XmlNode xmlNode = (XmlNode)tvi.Tag;
				if ( xmlNode != null && xmlNode.Attributes[ ATTRIBUTE_NAME_NO_NAMESPACE_SCHEMA_LOCATION ] == null ) {
					XmlAttribute a = CreateXsiNoNamespaceSchemaLocationAttribute( xmlNode.OwnerDocument );
					a.Value = val ?? "";
					xmlNode.Attributes.Append( a );
					tvi.Tag = xmlNode;
				}
			}
		}

		/// <summary>
		/// Re-reads bound values from their sources across a whole visual tree. For each type from
		/// the object's own up to, but not including, object, the public fields of type
		/// DependencyProperty are collected. Any binding on them has UpdateTarget called, and then
		/// the same is done recursively for each visual child.
		/// </summary>
		public static void UpdateAllBindings( this DependencyObject o )
		{
			List<FieldInfo> fieldInfos = new List<FieldInfo>();

			for ( Type objet = o.GetType() ; objet != typeof( object ) ; objet = objet.BaseType )
				fieldInfos.AddRange( objet.GetFields() );

			foreach ( var field in fieldInfos.Where( x => x.FieldType == typeof( DependencyProperty ) ) ) {
				BindingExpression expression = BindingOperations.GetBindingExpression( o, field.GetValue( o ) as DependencyProperty );
				if ( expression != null ) {
					expression.UpdateTarget();
				}
			}
			int count = VisualTreeHelper.GetChildrenCount( o );
			for ( int i = 0 ; i < count ; i++ ) {
				UpdateAllBindings( VisualTreeHelper.GetChild( o, i ) );
			}
		}

		public static XmlAttribute CreateXsiNoNamespaceSchemaLocationAttribute( XmlDocument doc )
		{
			return doc.CreateAttribute( "xsi", "noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance" );
		}

		/// <summary>
		/// Swaps every colon for a fixed placeholder run so a qualified name can be stored where a
		/// colon is unwanted. EncodeXmlName is the exact reverse, as long as the name does not
		/// already contain that run.
		/// </summary>
		public static string DecodeXmlName( string name )
		{
			return name.Replace( ":", "XXXXXXXXXX" );
		}

		public static string EncodeXmlName( string name )
		{
			return name.Replace( "XXXXXXXXXX", ":" );
		}

		/// <summary>
		/// Doubles each underscore, so "a_b" becomes "a__b"; null gives an empty string.
		/// </summary>
		public static string NormalizeName4Show( string name )
		{
			if ( name == null ) {
				return "";
			}
			return name.Replace( "_", "__" );
		}

		/// <summary>
		/// The encoding name is looked up with Encoding.GetEncoding, so an unknown name fails
		/// before anything is written. Output is indented, and the writer is closed even when Save
		/// throws. Any error is rethrown with the same message and the original as inner exception.
		/// </summary>
		public static void WriteXml2File( XmlDocument xmlDoc, string fileName, string encoding )
		{
			try {
				XmlTextWriter xmlWriter = new XmlTextWriter( fileName, Encoding.GetEncoding( encoding ) );
				try {
					xmlWriter.Formatting = Formatting.Indented;
					xmlDoc.Save( xmlWriter );
				}
				finally {
					xmlWriter.Close();
				}
			}
			catch ( Exception ex ) {
				throw new Exception( ex.Message, ex );
			}
		}

		/// <summary>
		/// StringWriter writes UTF-16, so the declaration written by WriteStartDocument says
		/// utf-16, and the final Replace puts the requested encoding name in its place. With a null
		/// encoding, no declaration is started.
		/// </summary>
		public static string WriteXml2String( XmlDocument xmlDoc, string encoding, ArrayList passwordElements )
		{
			StringWriter textWriter = new StringWriter();
			try {
				XmlTextWriter xmlWriter = new XmlTextWriter( textWriter );
				xmlWriter.Formatting = Formatting.Indented;
				if ( encoding != null ) xmlWriter.WriteStartDocument();
				xmlDoc.WriteTo( xmlWriter );
				return textWriter.ToString().Replace( "encoding=\"utf-16\"", "encoding=\"" + encoding + "\"" );
			}
			catch ( Exception ex ) {
				throw new Exception( ex.Message, ex );
			}
			finally {
				textWriter.Close();
				textWriter.Dispose();
			}
		}

		/// <summary>
		/// Major.Minor.Build of the executing assembly, e.g. 3.1.7; the revision part is left out.
		/// </summary>
		public static string GetAssemblyVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.Major + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor + "." + Assembly.GetExecutingAssembly().GetName().Version.Build;
		}

		/// <summary>
		/// Trims the HTML and adds target="_blank" to each lowercase "&lt;a " tag so that links
		/// target a new window; null yields an empty string.
		/// </summary>
		public static string PrepareContent4WebBrowser( string val )
		{
			if ( val != null ) {
				return val.Trim().Replace( "<a ", "<a target=\"_blank\" " );
			}
			return "";
		}

		/// <summary>
		/// The tooltip stays open and keeps the full HTML page in Tag; no browser exists until
		/// Opened fires.
		/// </summary>
		public static XEToolTip CreateWebBrowserToolTip( string html )
		{
			html = "<html><header><meta charset=\"utf-8\" /></header><body style=\"background:#f5f5f5;font-size:10pt;font-family:Arial;margin:0 0 0 5;padding:0;height:100%;width:100%;scroll:no;overflow:hidden;\"><br />" + html + "<br /></body></html>";
			XEToolTip toolTip = new XEToolTip();
			toolTip.StaysOpen = true;
			toolTip.Tag = html;
			toolTip.Opened += XEToolTip_Opened;
			toolTip.Closed += XEToolTip_Closed;
			return toolTip;
		}

		private static void XEToolTip_Closed( object sender, RoutedEventArgs e )
		{
			try {
				XEToolTip toolTip = (XEToolTip)sender;
				toolTip.IsOpen = false;
				// Opening builds a new browser, so the closed one is released.
				IDisposable host = toolTip.Content as IDisposable;
				toolTip.Content = null;
				if ( host != null ) {
					host.Dispose();
				}
			}
			catch ( Exception ) {
			}
		}

		private static void XEToolTip_Opened( object sender, RoutedEventArgs e )
		{
			XEToolTip toolTip = (XEToolTip)sender;
			// The browser starts 500 pixels wide and 0 high, and DocumentCompleted sets the real
			// height once the page has loaded. Tag links the browser back to its host.
			System.Windows.Forms.WebBrowser webWindowsBrowser = new System.Windows.Forms.WebBrowser();
			webWindowsBrowser.Width = 500;
			webWindowsBrowser.Height = 0;
			webWindowsBrowser.DocumentText = toolTip.Tag.ToString();
			webWindowsBrowser.DocumentCompleted += WebBrowserWindowsForms_DocumentCompleted;
			System.Windows.Forms.Integration.WindowsFormsHost windowsHost = new System.Windows.Forms.Integration.WindowsFormsHost();
			windowsHost.Child = webWindowsBrowser;
			webWindowsBrowser.Tag = windowsHost;
			toolTip.Content = windowsHost;
		}

		/// <summary>
		/// Fits the browser height to the loaded content: the active element's scroll height plus
		/// 10. If the document or element is missing, or reading it throws, the height is 150 + 10
		/// = 160.
		/// </summary>
		private static void WebBrowserWindowsForms_DocumentCompleted( object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e )
		{
			int newHeight = 150;
			System.Windows.Forms.WebBrowser webWindowsBrowser = (System.Windows.Forms.WebBrowser)sender;
			try {
				if ( webWindowsBrowser.Document != null && webWindowsBrowser.Document.ActiveElement != null ) {
					newHeight = webWindowsBrowser.Document.ActiveElement.ScrollRectangle.Height;
				}
			}
			catch ( Exception ) {
			}
			webWindowsBrowser.Height = newHeight + 10;
		}

		/// <summary>
		/// Removing the handler before adding it means repeated calls on the same browser don't
		/// stack LoadCompleted handlers.
		/// </summary>
		public static void SetWebBrowserAsHelp( System.Windows.Controls.WebBrowser wb, string val )
		{
			string htmlValue = PrepareContent4WebBrowser( val );
			wb.NavigateToString( "<html><header><meta charset=\"utf-8\" /></header><body style=\"background:#a3c2ea;font-size:10pt;font-family:Arial;margin:0 0 0 5;padding:0;height:100%;width:100%;scroll:no;overflow:hidden;\">" + htmlValue + "</body></html>" );
			wb.LoadCompleted -= WebBrowser_LoadCompleted;
			wb.LoadCompleted += WebBrowser_LoadCompleted;
		}

		/// <summary>
		/// Sets the height to the active element's scroll height plus 10. When there is no
		/// document, or the cast or read fails, the height is 150 with no extra 10.
		/// </summary>
		public static void WebBrowser_LoadCompleted( object sender, NavigationEventArgs e )
		{
			WebBrowser wb = (WebBrowser)sender;
			mshtml.HTMLDocument htmlDocument = (mshtml.HTMLDocument)wb.Document;
			int newHeight = 150;
			if ( htmlDocument != null ) {
				try {
					newHeight = ( (mshtml.IHTMLElement2)htmlDocument.activeElement ).scrollHeight + 10;
				}
				catch ( Exception ) {
				}
			}
			wb.Height = newHeight;
		}

		/// <summary>
		/// Raises the Click routed event on the button so its Click handlers run without any mouse
		/// input.
		/// </summary>
		public static void ButtonClick( Button b )
		{
			b.RaiseEvent( new RoutedEventArgs( Button.ClickEvent ) );
		}

		/// <summary>
		/// Combines from's full path with to and normalizes the result, e.g. folder C:\a with
		/// "..\b.xsd" gives C:\b.xsd. A rooted to is returned normalized as it is.
		/// </summary>
		public static string GetAbsolutePathTo( this FileSystemInfo from, string to )
		{
			return System.IO.Path.GetFullPath( System.IO.Path.Combine( from.FullName, to ) );
		}

		/// <summary>
		/// Same as GetRelativePathTo with the arguments swapped.
		/// </summary>
		public static string GetRelativePathFrom( this FileSystemInfo to, FileSystemInfo from )
		{
			return GetRelativePathTo( from, to );
		}

		/// <summary>
		/// Builds a relative path through Uri.MakeRelativeUri. Directories get a trailing backslash
		/// so they count as folders: from C:\a\ to C:\a\b\c.txt gives b\c.txt, whereas without the
		/// slash "a" would be treated as a file name and the result would be a\b\c.txt. Escapes
		/// such as %20 are undone, and slashes become the platform separator.
		/// </summary>
		public static string GetRelativePathTo( this FileSystemInfo from, FileSystemInfo to )
		{
			Func<FileSystemInfo, string> getPath = fsi => {
				DirectoryInfo directory = fsi as DirectoryInfo;
				if ( directory != null ) {
					return directory.FullName.TrimEnd( '\\' ) + "\\";
				}
				return fsi.FullName;
			};
			string fromPath = getPath( from );
			string toPath = getPath( to );
			Uri fromUri = new Uri( fromPath );
			Uri toUri = new Uri( toPath );
			return Uri.UnescapeDataString( fromUri.MakeRelativeUri( toUri ).ToString() ).Replace( '/', Path.DirectorySeparatorChar );
		}
	}
}
