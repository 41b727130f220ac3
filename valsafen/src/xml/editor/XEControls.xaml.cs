using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using valsafen.util;
using valsafen.xml.editor.usercontrols;

namespace valsafen.xml.editor {
	/// <summary>
	/// TextBox that shrinks its font to fit its parent or its Max size, and can mask its value. In
	/// password mode it collapses itself and creates two PasswordBoxes and a button. It does not
	/// add them to any panel.
	/// </summary>
	internal class XETextBlockAutoShrink : TextBox {

		private Typeface _typeface;

		// specific setting to work with passwords
		private bool _isPassword;
		private bool _passwordModeInitialized;
		private bool _autoAdjustWith4PasswordButton;

		private double _defaultMargin = 6; // OnRenderSizeChanged  doesnt work

		public XETextBlockAutoShrink() {
			_typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch, FontFamily);
			DataContextChanged += TextBlockAutoShrink_DataContextChanged;
			TabSize = 4;
			Loaded += XETextBlockAutoShrinkLoaded;
		}

		static XETextBlockAutoShrink() {
			// Override the metadata of the Text property.
			TextBox.TextProperty.OverrideMetadata(
				typeof (XETextBlockAutoShrink),
				new FrameworkPropertyMetadata(TextPropertyChanged)
			);
		}

		/// <summary>
		/// Handles changes to the Text property.
		/// </summary>
		private static void TextPropertyChanged(
			DependencyObject sender,
			DependencyPropertyChangedEventArgs args) {
			// Call FitSize whenever the Text property is updated.
			XETextBlockAutoShrink b = sender as XETextBlockAutoShrink;
			if (b != null)
				b.FitSize();
		}

		#region Private methods

		private void XETextBlockAutoShrinkLoaded(object sender, RoutedEventArgs e) {
			e.Handled = true;
			// additional action, after initialization (delayed)
			PasswordModeOnLoaded();
		}

		private void TextBlockAutoShrink_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			FitSize();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
			FitSize();
			base.OnRenderSizeChanged(sizeInfo);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e) {
			// Tab inserts TabSize spaces instead of moving focus. Example: caret 3, TabSize 4 puts
			// the caret at 7. If anything throws, the key stays unhandled and gets default Tab
			// handling.
			if (e.Key == Key.Tab) {
				try {
					string spaces = new string(' ', TabSize);
					int caretIndex = CaretIndex;
					Text = Text.Insert(caretIndex, spaces);
					CaretIndex = caretIndex + TabSize;
					e.Handled = true;
				}
				catch (Exception) {
				}
			}
		}

		/// <summary>
		/// The font only ever shrinks, because both candidates start at FontSize and are only
		/// reduced. Nothing happens without a FrameworkElement parent or in password mode.
		/// </summary>
		private void FitSize() {
			// Do not fit size on password mode
			if (_isPassword)
				return;

			// We implementing auto size depending on parent size .
			// Parent is assumed to be a "fixed size".
			var parent = Parent as FrameworkElement;
			if (parent != null) {
				// Auto-size the text and test whether it has overflowed.
				double maxWidthFontSize = FontSize;
				double maxHeightFontSize = FontSize;
				// MaxWidth or MaxHeight could be equal to Infinity
				double maxWidth = Double.IsInfinity(MaxWidth) ? parent.ActualWidth : MaxWidth;
				double maxHeight = Double.IsInfinity(MaxHeight) ? parent.ActualHeight : MaxHeight;

				if (ActualWidth > maxWidth) {
					// The 6-pixel margin leaves a little slack. Example: FontSize 12, maxWidth
					// 200, ActualWidth 294 gives 12 * 200 / 300 = 8.
					maxWidthFontSize = FontSize * (maxWidth / (ActualWidth + _defaultMargin));
				}

				if (ActualHeight > maxHeight) {
					// Calcul initial
					double fontSizeReducePercent = maxHeight / ActualHeight;
					// To soften exponential dimension drop
					fontSizeReducePercent = 1 - fontSizeReducePercent > 0.04 ? Math.Sqrt(fontSizeReducePercent) : fontSizeReducePercent;
					maxHeightFontSize = FontSize * fontSizeReducePercent;
				}

				// The stronger of the two reductions wins.
				FontSize = Math.Min(maxWidthFontSize, maxHeightFontSize);
			}
		}

		/// <summary>
		/// Only true has an effect; false leaves the current mode as it is.
		/// </summary>
		private void PasswordModeOnInit(bool isPassword) {
			if (isPassword) {
				_isPassword = true;
				// hide current textblock
				Visibility = Visibility.Collapsed; ;
				PasswordBox = CreatePasswordBox();
				PasswordBox.Visibility = Visibility.Collapsed;
				PasswordBoxFake = CreatePasswordBox();
				PasswordButton = CreatePasswordButton();
				PasswordButton.Click += PasswordButtonClick;
				PasswordButton.Loaded += PasswordButtonLoaded;
			}
		}

		/// <summary>
		/// The first Load copies sizes, hooks events and shows the mask. Later Loads only switch
		/// back to the masked view.
		/// </summary>
		private void PasswordModeOnLoaded() {
			// set password box properties - needs to wait control is fully loaded (appears without text)
			// BONUS: code only executed one
			if (IsPassword) {
				if (PasswordBox != null) {
					if (!_passwordModeInitialized) {
						// Set the properties of the PasswordBoxes to be the same as the TextBox
						SetPasswordBoxProperties(PasswordBox);
						PasswordBox.PasswordChanged += PasswordChanged;
						SetPasswordBoxProperties(PasswordBoxFake);

						// set the dosplay value
						SetPasswordDispayValue();
						PasswordBoxFake.GotFocus += PasswordBoxFakeGotFocus;
						_passwordModeInitialized = true;
					}
					else {
						SetPasswordVisible();

					}
				}
			}
		}

		/// <summary>
		/// The fake box always shows a fixed 8 asterisks, so the real length never shows. With
		/// SetDefaultPasswordOnEmpty, an empty value shows them too.
		/// </summary>
		private void SetPasswordDispayValue() {
			if (Text.Length > 0) {
				// Setup PasswordBoxFake to display "********" in its box when there is real text in MyTextBox.Text
				PasswordBoxFake.Password = "********";
			}
			else {
				if (this.SetDefaultPasswordOnEmpty) {
					PasswordBoxFake.Password = "********";
				}
				else {
					PasswordBoxFake.Password = "";
				}
				// Setup PasswordBoxFake to display nothing when Text.Length == 0
			}

		}

		private void PasswordChanged(object sender, RoutedEventArgs e) {
			e.Handled = true;
			try {
				Text = PasswordBox.Password;
			}
			catch (Exception ex) {
				VALSAFENUtils.ShowException(ex);
			}
		}

		private void PasswordBoxFakeGotFocus(object sender, RoutedEventArgs e) {
			e.Handled = true;
			try {
				// Hide the fake PasswordBox and show the real PasswordBox
				// Copy fake password information to the real PasswordBox

				// So when the PasswordBoxFake gets focus, PasswordChanged from the real PasswordBox cannot fire
				PasswordBoxFake.Visibility = Visibility.Collapsed;
				PasswordBox.PasswordChanged -= PasswordChanged;
				// Check PasswordChanged where to listen again
				PasswordBox.Password = Text; // Copying the fake password information to the real PasswordBox
				PasswordBox.PasswordChanged += PasswordChanged;
				PasswordBox.Visibility = Visibility.Visible;
			} catch (Exception ex) {
				VALSAFENUtils.ShowException(ex);
			}
		}

		private void PasswordButtonClick(object sender, RoutedEventArgs e) {
			e.Handled = true;
			try {
				if (PasswordBox != null) {
					// This TextBox being collapsed means one of the password boxes is showing, so
					// switch to plain text.
					if (Visibility.Equals(Visibility.Collapsed)) {
						SetTextVisible();
					}
					else {
						// current display is text mode - set to password mode
						SetPasswordVisible();
					}
				}
			} catch (Exception ex) {
				VALSAFENUtils.ShowException(ex);
			}
		}

		private void PasswordButtonLoaded(object sender, RoutedEventArgs e) {
			e.Handled = true;
			if (_autoAdjustWith4PasswordButton) {
				// Width is NaN when auto-sized, and NaN minus anything stays NaN. The adjustment
				// only changes explicit widths. Unhooking makes it run once.
				Width -= PasswordButton.ActualWidth;
				if (PasswordBox != null)
					PasswordBox.Width -= PasswordButton.ActualWidth;
				if (PasswordBoxFake != null)
					PasswordBoxFake.Width -= PasswordButton.ActualWidth;
				PasswordButton.Loaded -= PasswordButtonLoaded;
			}
		}

		private void SetTextVisible() {
			PasswordBox.Visibility = Visibility.Collapsed;
			PasswordBoxFake.Visibility = Visibility.Collapsed;
			Visibility = Visibility.Visible;
			// The caret moves to the end only when focus is newly taken, so an existing caret
			// position is kept.
			if (!IsFocused) {
				this.Focus();
				CaretIndex = Text.Length;
			}
		}

		/// <summary>
		/// The handler is unhooked while Password is set, so the copy does not write back into
		/// Text. The fake box is shown and the real box waits until the fake one gets focus.
		/// </summary>
		private void SetPasswordVisible() {
			Visibility = Visibility.Collapsed;
			PasswordBox.PasswordChanged -= PasswordChanged;
			PasswordBox.Password = Text;
			PasswordBox.PasswordChanged += PasswordChanged;
			PasswordBox.Visibility = Visibility.Collapsed;
			SetPasswordDispayValue();
			PasswordBoxFake.Visibility = Visibility.Visible;
		}

		private PasswordBox CreatePasswordBox() {
			PasswordBox pb = new PasswordBox();
			pb.PasswordChar = '*';
			pb.VerticalContentAlignment = VerticalAlignment.Bottom;
			return pb;
		}

		private Button CreatePasswordButton() {
			var pb = new Button();
			pb.Content = "***";
			pb.ToolTip = "Show/hide using 8 asterisks";
			return pb;
		}

		private void SetPasswordBoxProperties(PasswordBox pb) {
			pb.MinWidth = MinWidth;
			pb.Width = Width;
			pb.MaxWidth = MaxWidth;
			pb.MinHeight = MinHeight;
			pb.Height = Height;
			pb.MaxHeight = MaxHeight;
			pb.FontSize = FontSize;
		}

		#endregion Private methods

		#region Public accessors
		public int TabSize
		{
			get; set;
		}
		public bool SetDefaultPasswordOnEmpty
		{
			get; set;
		}
		public PasswordBox PasswordBox {
			get;
			private set;
		}
		public PasswordBox PasswordBoxFake {
			get;
			private set;
		}
		public Button PasswordButton {
			get;
			private set;
		}
		/// <summary>
		/// Retrieve or set current password mode initialization.
		/// </summary>
		public bool IsPassword
		{
			get { return _isPassword; }
			set {
					PasswordModeOnInit(value);
			}
		}
		/// <summary>
		/// Activate the automatic adjustment of width, on loading, using the width of the "show4Asterisk" button.
		/// </summary>
		public bool AutoAdjustWith4PasswordButton {
			get { return _autoAdjustWith4PasswordButton; }
			set { _autoAdjustWith4PasswordButton = value; }
		}

		#endregion Public accessors
	}

	public class XEToolTip : ToolTip {

		/// <summary>
		/// The popup only exists while the tooltip is open. It is opened hidden, its popup is set
		/// to opaque, and it is closed again, so nothing flashes.
		/// </summary>
		protected override void OnTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate) {
			if (newTemplate == null) return;  // Verhindern NullReferenceException bei Fehlermeldung "Could not convert color 'CornflowerBlue'" aus XL-Generator.
			Visibility = Visibility.Hidden;
			IsOpen = true;  // Damit die Suche nach parent.Popup gelingt
			Popup popup = GetPopupFromVisualChild((Visual)this);
			if (popup != null) {
				popup.AllowsTransparency = false;
			}
			IsOpen = false;
			Visibility = Visibility.Visible;
		}

		public XEToolTip() {
		}

		/// <summary>
		/// Walks up to the visual root. While the tooltip is open, that root's logical Parent is
		/// the Popup. Returns null otherwise.
		/// </summary>
		private static Popup GetPopupFromVisualChild(Visual child) {
			Visual parent = child;
			FrameworkElement frameworkelement = null;
			while (parent != null) {
				frameworkelement = parent as FrameworkElement;
				parent = VisualTreeHelper.GetParent(parent) as Visual;
			}

			Popup popup = null;
			if (frameworkelement != null) {
				popup = frameworkelement.Parent as Popup;
			}
			return popup;
		}
	}

	/// <summary>
	/// Keeps one usages tab per editor tab in the given TabControl. IsVisible mirrors the last
	/// SetVisible call.
	/// </summary>
	public class XEUsages {
		private TabControl tabControl;

		public XEUsages(TabControl tb) {
			IsVisible = false;
			tabControl = tb;
			tabControl.SelectionChanged += tabControl_SelectionChanged;
		}

		private void tabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			try {
				if (tabControl.SelectedItem != null && tabControl.SelectedItem is XEUsagesTabItem) {
					var current = (XEUsagesTabItem)tabControl.SelectedItem;
				}
			} catch (Exception ex) {
				VALSAFENUtils.ShowException(ex);
			}
		}

		public void UpdateParentTab(XETabItem tabItem) {
			// While the panel is hidden, headers are not refreshed.
			if (!IsVisible) return;

			// Every item must be an XEUsagesTabItem, or the cast throws.
			foreach (XEUsagesTabItem tab in tabControl.Items) {
				if (tab.ParentTab.Equals(tabItem)) {
					tab.SetHeader();
					break;
				}
			}
		}

        public void SetVisible(XETabItem parentTabItem, bool visible ) {
			if (visible) {
				if (parentTabItem.WindowMain.GridUsages.Visibility.Equals(Visibility.Collapsed)) {
					parentTabItem.WindowMain.GridSplitterUsages.Visibility = Visibility.Visible;
					parentTabItem.WindowMain.GridUsages.Visibility = Visibility.Visible;
				}
			} else {
				if (parentTabItem.WindowMain.GridUsages.Visibility.Equals(Visibility.Visible)) {
					parentTabItem.WindowMain.GridUsages.Visibility = Visibility.Collapsed;
					// dont hide the splitter because after the user could not extend again
				}
			}
			IsVisible = visible;
		}

		public void Find(UCDetails ucDetails, ArrayList list) {
			SetVisible(ucDetails.Handler.TabItem, true);
  
			// An existing tab for the same editor tab is reused, so each editor tab has at most
			// one usages tab.
			XEUsagesTabItem tab = tabControl.Items.Cast<XEUsagesTabItem>().FirstOrDefault(tab2 => tab2.ParentTab.Equals(ucDetails.Handler.TabItem));

			if (tab == null) {
				tab = new XEUsagesTabItem(ucDetails, this);
				tabControl.Items.Add(tab);
			}

			tabControl.SelectedItem = tab;
			tab.Find(list);
		}

		public void CloseTab(XEUsagesTabItem tab) {
			tabControl.Items.Remove(tab);
			// Closing the last tab hides the panel but keeps the splitter.
			if (tabControl.Items.Count == 0) {
				SetVisible(tab.ParentTab, false);
			}
		}

		/// <summary>
		/// With closeSelf false, every tab except the given one is closed. With true, all of them
		/// are closed.
		/// </summary>
		public void CloseTabs(XEUsagesTabItem tab, bool closeSelf) {
			try {
				ArrayList arr = new ArrayList();
				if (tabControl.Items.Count > 0) {
					for (int i = tabControl.Items.Count - 1; i >= 0; i--) {
						XEUsagesTabItem current = (XEUsagesTabItem)tabControl.Items[i];
						if (!current.Equals(tab) || closeSelf) {
							arr.Add(current);
						}
					}

					// Items are collected first and removed afterwards, so no removal happens
					// while the collection is being indexed.
					for (int i = 0; i < arr.Count; i++) {
						tabControl.Items.Remove(arr[i]);
					}
				}

				if (tabControl.Items.Count == 0) {
					// The given tab's ParentTab is used even after that tab has been removed.
					SetVisible(tab.ParentTab, false);
				}
			} catch (Exception ex) {
				throw new Exception(ex.Message, ex);
			}
		}

		public bool IsVisible {
			get;
			set;
		}
	}

	public class XEUsagesTreeViewItem : XETreeViewItem {

		public string HeaderPart1 {
			get;
			set;
		}

		public string HeaderPart2 {
			get;
			set;
		}

		public string HeaderPart3 {
			get;
			set;
		}

		public XEUsagesTreeViewItem() {
		}
	}
}
