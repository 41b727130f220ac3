/*
 * Builds a single xi:include element from the href and xpointer text boxes, previews it as text,
 * and can resolve it on demand to show the included XML. On OK, it resolves the element against
 * the edited file's location and validates the result against the tab's schema. It then inserts
 * the result into the tree, either as a child of the item or in place of it. The _changed flag
 * gates OK: without an edit or a supplied file, OK only closes. SetHrefPath is the single place
 * that writes TextBoxHref, applying the relative or absolute path setting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;
using System.Text;
using Microsoft.Win32;
using GotDotNet.XInclude;
using System.Security;
using System.Security.Permissions;
using valsafen.util;


namespace valsafen.xml.editor
{
	public partial class WindowXInclude
	{
		private XETreeViewHandler _handler = null;
		private XETreeViewItem _item = null;
		private string _operation = null;
		FileInfo _includeFile = null;
		string _xpointer = null;
		/// <summary>
		/// Set by text edits and, after loading, only when a file was passed in; OK does nothing
		/// but close while it is false.
		/// </summary>
		bool _changed = false;



		public WindowXInclude(XETreeViewHandler handler, XETreeViewItem item, string operation, FileInfo includeFile, string xpointer)
		{
			this.InitializeComponent();

			_handler = handler;
			_item = item;
			_operation = operation;
			_includeFile = includeFile;
			_xpointer = xpointer;
		}



		private void EventButtonClickClose(object sender, RoutedEventArgs e)
		{
			this.Close();
		}



		private void EventButtonClickOk(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_changed)
				{
					this.Close();
					return;
				}

				// Every return and exception below still reaches the finally block, which resets
				// the wait state.
				_handler.TabItem.WindowMain.SetWaitForAll();

				bool bOK = false;
				String strInclude = GetXIncludeAsString();

				XmlDocument xmlElements = new XmlDocument();
				xmlElements.LoadXml(strInclude);

				if (xmlElements.DocumentElement == null)
				{
					string strN = System.Environment.NewLine + System.Environment.NewLine;
					string strText = "xml can't be imported." + strN + "Not found root node.";
					MessageBox.Show(strText, "Error on import xml", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxResult.OK);
					return;
				}

				// xdocNode keeps the unresolved xi:include element, while xmlElements is replaced
				// by the resolved content; the tree item receives both.
				XmlDocument xdocNode = xmlElements;
				// The tab's XML file path is the base URI, so a relative href resolves against the
				// edited file's folder, not the process's working directory.
				XIncludingReader xr = new XIncludingReader(XmlReader.Create(new StringReader(strInclude), null, _handler.TabItem.FileInfoXML.FullName));
				xmlElements = new XmlDocument();
				xmlElements.Load(xr);

				XEXmlSchemaValidator xv = new XEXmlSchemaValidator();
				if (xv.ValidateXml(xmlElements, _handler.TabItem.FileXSD))
				{
					bOK = true;
				}
				else
				{
					string strLn = "------------------------------------------------------------------" + System.Environment.NewLine;
					
					string strText = "Include xml " + System.Environment.NewLine + strLn;
					strText += xv.Error;
					strText += System.Environment.NewLine + System.Environment.NewLine;
					strText += "Schema file: " + _handler.TabItem.FileXSD;
					strText += System.Environment.NewLine + strLn + System.Environment.NewLine;
					strText += "Proceed anyway?";
					// If validation fails, the user may still insert the content; answering No
					// leaves the window open.
					if (MessageBox.Show(strText, "Include xml. Error on validate.", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error, MessageBoxResult.OK) == MessageBoxResult.Yes)
					{
						bOK = true;
					}
				}

				if (bOK)
				{
					XmlElement xe = xdocNode.DocumentElement;
					XETreeViewItem newItem = null;

					// As a child with no item, the include becomes a top-level item at index 0,
					// and the tree's context menu is cleared.
					if (_operation.Equals("xml_editor_operation_xinclude_file_as_child"))
					{
						if (_item == null)
						{
							_handler.TabItem.TreeView.ContextMenu = null;
							newItem = _handler.AddItem(xmlElements.DocumentElement, null, null, 0, xe);
						}
						else
						{
							newItem = _handler.AddItem(xmlElements.DocumentElement, _item, xe);
						}
					}
					else
					{
						// When replacing, the new item is added at the old item's index and the
						// old one is removed afterwards. If the parent is neither an
						// XETreeViewItem nor a TreeView, nothing is added, but the window still
						// closes.
						if (_item.Parent is XETreeViewItem)
						{
							XETreeViewItem parent = (XETreeViewItem)_item.Parent;
							int index = parent.Items.IndexOf(_item);
							newItem = _handler.AddItem(xmlElements.DocumentElement, parent, null, index, xe);
							_handler.RemoveItem(parent, _item);
						}
						else if (_item.Parent is TreeView)
						{
							TreeView tv = (TreeView)_item.Parent;
							int index = tv.Items.IndexOf(_item);
							newItem = _handler.AddItem(xmlElements.DocumentElement, null, null, index, xe);
							_handler.RemoveItem(tv, _item);
						}
					}

					if (newItem != null)
					{
						// The include element is written self-closing by GetXIncludeAsString, so
						// the second list of child nodes is empty.
						_handler.AddItems(xmlElements.DocumentElement.ChildNodes, newItem, (xdocNode.DocumentElement == null ? null : xdocNode.DocumentElement.ChildNodes));													
						newItem.IsSelected = true;
						_handler.ExpandItem(newItem, true);														
						_handler.TabItem.IsChanged = true;
					}

					this.Close();
				}
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
			finally
			{
				_handler.TabItem.WindowMain.ResetWaitForAll();
			}
		}



		private void EventButtonClickOpenFile(object sender, RoutedEventArgs e)
		{
			try
			{
				// The dialog starts in the last directory used for an include, or in the schema
				// file's folder when none is stored.
				String strDir = (string.IsNullOrEmpty(Settings.Default.XIncludeLastDirectory) ? System.IO.Path.GetDirectoryName(_handler.TabItem.FileXSD) : Settings.Default.XIncludeLastDirectory);

				OpenFileDialog od = new OpenFileDialog();

				od.Filter = "XML-Files, (*.xml)|*.xml|All files, (*.*)|*.*";
				od.Multiselect = false;
				od.RestoreDirectory = true;
				od.InitialDirectory = strDir;

				bool? bResult = od.ShowDialog(this);
				if (bResult == true)
				{
					// The chosen folder is stored so the next open dialog starts there.
					Settings.Default.XIncludeLastDirectory = System.IO.Path.GetDirectoryName(od.FileName);

					SetHrefPath(od.FileName);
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
				// Without an item the include is added at the top of the tree.
				string itemName = _item == null ? "" : XEUtils.NormalizeName4Show(_item.ElementName);
				this.Title = "xi:include ";
				this.Title += (_operation.Equals("xml_editor_operation_xinclude_file_as_child") ? "as \"" + itemName + "\" child node" : "and replace \"" + itemName + "\" node");


				// For an item that already is an include, href and xpointer are prefilled from its
				// node. The item's xpointer replaces the one given to the constructor.
				if (_item != null && _item.IsXInclude && _item.XIncludeNode != null && _item.XIncludeNode.Attributes != null)
				{
					if (_item.XIncludeNode.Attributes["href"] != null)
					{
						SetHrefPath(_item.XIncludeNode.Attributes["href"].Value);
					}

					if (_item.XIncludeNode.Attributes["xpointer"] != null)
					{
						_xpointer = _item.XIncludeNode.Attributes["xpointer"].Value;
					}
				}

				// Runs after the item's href, so a supplied file wins over the existing href.
				if (_includeFile != null)
				{
					SetHrefPath(_includeFile.FullName);
				}


				if (_xpointer != null)
				{
					this.TextBoxXpointer.Text = _xpointer;
				}


				
				// The expander opens only when there is already an href to show.
				if (TextBoxHref.Text.Length > 0)
				{
					// Set cursor at end
					TextBoxHref.CaretIndex = TextBoxHref.Text.Length;
					Expander.IsExpanded = true;
				}



				TextBoxHref.Focus();


				this.CheckBoxRelative.Content = "relative to " + XEUtils.NormalizeName4Show(_handler.TabItem.FileInfoXML.FullName);

				// A window opened with a file has its include ready to be written.
				_changed = _includeFile != null;
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
		}



		/// <summary>
		/// Resolves the current include exactly as OK does and shows the resulting XML, without
		/// validating it or touching the tree.
		/// </summary>
		private void EventButtonClickCheck(object sender, RoutedEventArgs e)
		{
			try
			{
				_handler.TabItem.WindowMain.SetWaitForAll();

				XIncludingReader xr = new XIncludingReader(XmlReader.Create(new StringReader(GetXIncludeAsString()), null, _handler.TabItem.FileInfoXML.FullName));
				XmlDocument xd = new XmlDocument();
				xd.Load(xr);

				this.TextBoxPreviewXincludeResult.Text = XEUtils.WriteXml2String(xd, null, _handler.PasswordElements);
				this.TextBoxPreviewXincludeResult.Text += System.Environment.NewLine;

				if (TextBoxPreviewXincludeResult.Visibility.Equals(Visibility.Collapsed))
				{
					TextBoxPreviewXincludeResult.Visibility = Visibility.Visible;
				}
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
			finally
			{
				_handler.TabItem.WindowMain.ResetWaitForAll();
			}
		}



		/// <summary>
		/// Any edit makes the last check result stale, so it is cleared and hidden, and the preview
		/// is rebuilt.
		/// </summary>
		private void EventTextBoxTextChanged(object sender, TextChangedEventArgs e)
		{
			_changed = true;

			ClearXIncludeResult();
			
			ShowXInclude();
		}



		/// <summary>
		/// Writes an XML declaration with the handler's encoding, followed by one self-closing
		/// xi:include with parse="xml" and the XInclude namespace. SecurityElement.Escape turns
		/// quotes, ampersands and angle brackets in the user's text into entities, so the attribute
		/// stays well formed. The xpointer attribute is added only when its box is not empty; for
		/// example, href a.xml with no xpointer yields just the href, parse and namespace
		/// attributes.
		/// </summary>
		private string GetXIncludeAsString()
		{
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"" + _handler.XmlEncoding + "\"?>");
			sb.Append(System.Environment.NewLine);
			sb.Append("<xi:include href=\"" + SecurityElement.Escape(TextBoxHref.Text) + "\" parse=\"xml\" xmlns:xi=\"http://www.w3.org/2001/XInclude\"");

			if (string.IsNullOrEmpty(TextBoxXpointer.Text))
			{
				sb.Append(" />");
			}
			else
			{
				sb.Append(System.Environment.NewLine);
				sb.Append("                   xpointer=\"" + SecurityElement.Escape(TextBoxXpointer.Text) + "\"");
				sb.Append(System.Environment.NewLine);
				sb.Append(" />");
			}

			return sb.ToString();
		}



		private void ShowXInclude()
		{
			TextBoxPreviewXinclude.Text = System.Environment.NewLine + GetXIncludeAsString() + System.Environment.NewLine;
		}



		private void ClearXIncludeResult()
		{
			TextBoxPreviewXincludeResult.Text = "";

			if (TextBoxPreviewXincludeResult.Visibility.Equals(Visibility.Visible))
			{
				TextBoxPreviewXincludeResult.Visibility = Visibility.Collapsed;
			}
		}



		private void SetHrefPath(string href)
		{
			href = href.Trim();

			if (string.IsNullOrEmpty(href))
			{
				TextBoxHref.Text = "";
				return;
			}


			if (href.ToLower().StartsWith("http://") || href.ToLower().StartsWith("https://"))
			{
				TextBoxHref.Text = href;
				return;
			}

			if (Settings.Default.XIncludeUseRelativePath)
			{
				if (System.IO.Path.IsPathRooted(href))
				{
					TextBoxHref.Text = XEUtils.GetRelativePathTo(_handler.TabItem.FileInfoXML, new FileInfo(href));
				}
				else
				{
					TextBoxHref.Text = href;
				}
			}
			else
			{
				if (System.IO.Path.IsPathRooted(href))
				{
					TextBoxHref.Text = href;
				}
				else
				{
						
					TextBoxHref.Text = XEUtils.GetAbsolutePathTo(_handler.TabItem.FileInfoXML.Directory, href);
				}
			}
			
		}




		/// <summary>
		/// Re-applies the path rule to the current href, so the box follows the current
		/// XIncludeUseRelativePath value.
		/// </summary>
		private void EventCheckBoxClick(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			ClearXIncludeResult();

			SetHrefPath(TextBoxHref.Text);
		}


		private void EventTextBoxTextChangedXIncludeResult(object sender, TextChangedEventArgs e)
		{
			e.Handled = true;


			// Hides the result box whenever its text becomes empty.
			if (TextBoxPreviewXincludeResult.Text.Length <= 0)
			{
				if (TextBoxPreviewXincludeResult.Visibility.Equals(Visibility.Visible))
				{
					TextBoxPreviewXincludeResult.Visibility = Visibility.Collapsed;
				}
			}
		}

	}
}
