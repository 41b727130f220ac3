/*
 * Shows a confirmation dialog for turning an embedded tree item into an xi:include. The user can
 * export the item to a new XML file or pick an existing file. Either way the file goes to the
 * handler's IncludeNodeFromXmlFile with the replace operation. The handler and item are fixed in
 * the constructor and read by the load and button handlers.
 */
using System;
using System.Windows;
using System.IO;
using valsafen.util;
using Microsoft.Win32;


namespace valsafen.xml.editor
{
	public partial class WindowConvertEmbeddedNodeToXInclude
	{
		private XETreeViewHandler _handler = null;
		private XETreeViewItem    _item    = null;

		
		public WindowConvertEmbeddedNodeToXInclude(XETreeViewHandler handler, XETreeViewItem item)
		{
			this.InitializeComponent();

			_handler = handler;
			_item    = item;
		}


		private void EventButtonCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}


		private void EventButtonSaveClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;

			try
			{
				// The dialog is closed before the export and include run, so both steps happen
				// after it is gone; any exception they throw is reported by ShowException.
				this.Close();

				FileInfo fi = _handler.ExportNodeToXmlFile(_item, true);

				// A null result from the export ends the operation without adding an include.
				if (fi != null)
				{
					_handler.IncludeNodeFromXmlFile(_item, "xml_editor_operation_xinclude_file_as_replace", fi, null);
				}
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
		}


		private void EventWindowLoaded(object sender, RoutedEventArgs e)
		{
            try
            {
                tb_text.Text = "Really convert embedded node \"" + _item.ElementName + "\"";
                tb_text.Text += Environment.NewLine + Environment.NewLine;
                tb_text.Text += "to xi:include node?";
            }
            catch (System.Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
		}


		private void EventWindowClosed(object sender, System.EventArgs e)
		{
		}


		/// <summary>
		/// Replaces the item with an include of a file the user already has, skipping the export;
		/// cancelling the dialog leaves the window open and the tree unchanged.
		/// </summary>
		private void EventButtonOpenClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			
			OpenFileDialog od = new OpenFileDialog();
			od.Filter = "XML-Files, (*.xml)|*.xml|All files, (*.*)|*.*";
			// One node is replaced by one include, so one file is picked.
			od.Multiselect = false;
			
			bool? bResult = od.ShowDialog(this);
			if (bResult != true) { return; }

			this.Close();
			_handler.IncludeNodeFromXmlFile(_item, "xml_editor_operation_xinclude_file_as_replace", new FileInfo(od.FileName), null);
		}
	}
}
