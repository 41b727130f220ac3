/*
 * Runs a search over the tree in the owner window's selected left tab. The owner window is cast to
 * XEWindowMain. Each Find builds a new XEFinder from the text box and check boxes, calls Init, and
 * passes it to the tab's Find. A hit is expanded into view and selected. After every attempt,
 * focus returns to the search box with its text selected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using valsafen.util;




namespace valsafen.xml.editor
{
	public partial class WindowFind
	{
		public WindowFind()
		{
			this.InitializeComponent();
		}

		private void EventWindowLoaded(object sender, RoutedEventArgs e)
		{
			try
			{
				this.SetFindFocus();
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
		}


		private void EventTextBoxKeyUp(object sender, KeyEventArgs e)
		{
			// Handled is set for every key, not only Return.
			e.Handled = true;

			try
			{
				if (e.Key == Key.Return)
				{
				    // Return acts like pressing the Find button, so both paths share
				    // EventButtonClickFind.
				    XEUtils.ButtonClick(this.ButtonFind);
				}
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
		}

		private void EventButtonClickClose(object sender, RoutedEventArgs e)
		{
			this.Close();
		}


		private void EventButtonClickFind(object sender, RoutedEventArgs e)
		{
			try
			{
				// The cast throws if the owner is not an XEWindowMain; the catch below reports it.
				XEWindowMain wm = (XEWindowMain)this.Owner;

				if (wm.TabControlLeft.SelectedItem != null)
				{
					XETabItem ti = (XETabItem)wm.TabControlLeft.SelectedItem;

					XEFinder finder = new XEFinder();

					finder.Search                 = TextBoxFind.Text;
					// GetValueOrDefault turns an unchecked or indeterminate box into false.
					finder.IsElementNameSearch    = CheckBoxElementName.IsChecked.GetValueOrDefault(false);
					finder.IsAttributeNameSearch  = CheckBoxAttributeName.IsChecked.GetValueOrDefault(false);
					finder.IsAttributeValueSearch = CheckBoxAttributeValue.IsChecked.GetValueOrDefault(false);
                    finder.IsAttributeNameValueSearch = CheckBoxAttributeNameAndValue.IsChecked.GetValueOrDefault(false);

					finder.IsMatchCase            = CheckBoxMatchCase.IsChecked.GetValueOrDefault(false);
					finder.IsMatchWholeWord       = CheckBoxMatchWholeWord.IsChecked.GetValueOrDefault(false);

					// Init is called only after all options are set, before the finder is used.
					finder.Init();

					XETreeViewItem item = ti.Find(finder);
					
					if (item == null)
					{
						MessageBox.Show("Can't find the text:\n" + finder.Search, "Find");
					}
					else
					{
						// The path from the root is expanded first, so the selected item is in
						// view in the tree.
						ti.Handler.ExpandRoot2Item(item);
                        item.IsSelected = true;
						ti.Handler.ExpandItem(item, true);
					}
					
					this.Activate();
					this.SetFindFocus();
				}
			}
			catch (System.Exception ex)
			{
				VALSAFENUtils.ShowException(ex);
			}
		}



		/// <summary>
		/// Selecting the whole text lets the next typed search replace the old one.
		/// </summary>
		private void SetFindFocus()
		{
			if (TextBoxFind.Text.Length > 0)
			{
				TextBoxFind.Focus();

				TextBoxFind.Select(0, TextBoxFind.Text.Length);
			}
			else
			{
				TextBoxFind.Focus();
			}
		}
	}
}
