/*
 * A window that browses the child elements of one item in an XSD-derived configuration document.
 * The constructor wraps the item, and its parent and root when they are distinct, in XEXSDElement
 * objects. On load these fill a combo box for choosing which level to show. The chosen element's
 * children are built into the left tree view. Double-clicking a node writes that node's subtree as
 * indented text into the right rich text box. Return or the Find button highlights regex matches
 * in that text, and Ctrl+F focuses the search box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

using valsafen.util;

namespace valsafen.xml.editor
{
    public partial class WindowXSDElement : Window
    {
        /// <summary>
        /// Stays null when the item is the root itself; the combo box then lists only the item.
        /// </summary>
        private XEXSDElement _rootXe;
        /// <summary>
        /// Stays null when the parent is not an XETreeViewItem or is the root, so no middle level
        /// is offered.
        /// </summary>
        private XEXSDElement _parentXe;
        private XEXSDElement _xe;
        /// <summary>
        /// The last rendered subtree text, kept so each search can first restore the text without
        /// highlighting.
        /// </summary>
        private String _currText;

        public WindowXSDElement(XmlDocument xmlDocument, XETreeViewItem rootItem, DependencyObject parentItem, XETreeViewItem item)
        {
            InitializeComponent();            

            if (!rootItem.Equals(item))
            {
                _rootXe = new XEXSDElement(xmlDocument, rootItem);
            }
            // A parent that is not an XETreeViewItem, or that is the root, gets no entry of its
            // own.
            if (parentItem != null && parentItem is XETreeViewItem && !((XETreeViewItem)parentItem).Equals(rootItem))
            {
                _parentXe = new XEXSDElement(xmlDocument, (XETreeViewItem)parentItem);
            }

            _xe = new XEXSDElement(xmlDocument, item);

            this.Loaded += new RoutedEventHandler(EventWindowXSDElementLoaded);

            // events
            this.PreviewKeyDown += new KeyEventHandler(EventWindowXSDElementPreviewKeyDown);
            TvLeft.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(EventTvLeftSelectedItemChanged);
            TvLeft.PreviewMouseDoubleClick += new MouseButtonEventHandler(EventTvLeftPreviewMouseDoubleClick);
        }

        /// <summary>
        /// Handled is set only when the double-click hit an item, so clicks on empty space keep
        /// their default handling.
        /// </summary>
        private void EventTvLeftPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem clickedItem = TryGetClickedItem(TvLeft, e);
            if (clickedItem == null)
            {
                return;
            }

            e.Handled = true;

            SetCurrentText(clickedItem);
        }

        /// <summary>
        /// Walks up the visual tree from the element under the mouse, such as the header TextBlock,
        /// to the enclosing TreeViewItem; returns null when the click was outside every item.
        /// </summary>
        private TreeViewItem TryGetClickedItem(TreeView treeView, MouseButtonEventArgs e)
        {
            DependencyObject obj = e.OriginalSource as DependencyObject;
            while (obj != null && !(obj is TreeViewItem))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            return obj as TreeViewItem;
        }

        /// <summary>
        /// Handled at window level in the preview phase, so Return starts a search from any
        /// control, including TbFind, and is kept from the focused control.
        /// </summary>
        private void EventWindowXSDElementPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Return))
            {
                e.Handled = true;
                try
                {
                    Search();
                }
                catch (Exception ex)
                {
                    VALSAFENUtils.ShowException(ex);
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                e.Handled = true;
                TbFind.Focus();
            }
        }

        /// <summary>
        /// The Tag holds the XEXSDElement set by CreateComboBoxItem; null when nothing is selected.
        /// </summary>
        private XEXSDElement GetCurrentElement()
        {
            ComboBoxItem selElement = (ComboBoxItem)CbElement.SelectedItem;
            if (selElement != null)
            {
                return (XEXSDElement)selElement.Tag;
            }
            return null;
        }

        private void EventTvLeftSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            e.Handled = true;

            try
            {
                TreeViewItem tvi = (TreeViewItem)TvLeft.SelectedItem;
                if (tvi == null)
                {
                    return;
                }

                // The tooltip holds the element name, which GetChildElementsAsTreeViewItem extends
                // with any minOccurs/maxOccurs, so the status line shows the occurrence limits.
                TbStatus.Text = tvi.ToolTip.ToString();
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void SetCurrentText(TreeViewItem tvi)
        {
            // The header is the TextBlock from GetTreeViewItemHeader, and the Tag is the schema
            // XmlNode, as set when the tree was built.
            TextBlock tb = (TextBlock)tvi.Header;
            XEXSDElement xe = GetCurrentElement();
            // The match count is cleared because freshly rendered text carries no highlights.
            LabelFind.Content = "";
            _currText = xe.GetChildsAsString((XmlNode)tvi.Tag, tb.Text).Trim();
            SetCurrentText();
        }

        /// <summary>
        /// Replaces the whole document with one plain paragraph; TextBoxFind also calls this to
        /// wipe earlier highlighting before searching again.
        /// </summary>
        private void SetCurrentText()
        {
            // blocks must be cleared first!
            TbRight.Document.Blocks.Clear();
            TbRight.Document.Blocks.Add(
                new Paragraph(
                    new Run(_currText)
                )
            );
        }

        private void EventWindowXSDElementLoaded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try
            {
                if (_rootXe == null)
                {
                    CbElement.Items.Add(CreateComboBoxItem(_xe));
                    CbElement.SelectedIndex = 0;
                }
                else
                {
                    CbElement.Items.Add(CreateComboBoxItem(_rootXe));

                    if (_parentXe != null)
                    {
                        CbElement.Items.Add(CreateComboBoxItem(_parentXe, "    ... "));
                        CbElement.Items.Add(CreateComboBoxItem(_xe, "           "));
                        CbElement.SelectedIndex = 2;
                    }
                    else
                    {
                        CbElement.Items.Add(CreateComboBoxItem(_xe, "    "));
                        CbElement.SelectedIndex = 1;
                    }
                }

                // Attached only after SelectedIndex is set, so the initial selection does not
                // trigger ShowChildren; the item's children are shown explicitly next.
                CbElement.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(EventComboBoxElementSelectionChanged);

                ShowChildren(_xe);

                Activate();
                this.Focus();


                TbFind.Focus();

                // GetChildsAsTreeViewItem marks its top node as selected, so when the tree reports
                // that selection the right pane starts with the item's own subtree.
                if (TvLeft.SelectedItem != null)
                {
                    SetCurrentText((TreeViewItem)TvLeft.SelectedItem);
                }
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// The tree is cleared and always gets exactly one top node, the element itself, with its
        /// descendants under it.
        /// </summary>
        private void ShowChildren(XEXSDElement el)
        {
            Title = "XSD Element: " + el.Item.ElementName;

            TvLeft.Items.Clear();
            TvLeft.Items.Add(el.GetChildsAsTreeViewItem());
        }

        private ComboBoxItem CreateComboBoxItem(XEXSDElement el, String prefix = null)
        {
            String text = el.Item.ElementName;
            if (prefix != null)
            {
                text = prefix + text;
            }

            return new ComboBoxItem
            {
                Content = text,
                Tag = el
            };
        }

        /// <summary>
        /// Rebuilds the tree for the newly chosen level; the right pane keeps its old text until a
        /// node is double-clicked.
        /// </summary>
        private void EventComboBoxElementSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            try
            {
                ShowChildren(GetCurrentElement());
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// Expands the selected node and all of its descendants; nothing happens when no node is
        /// selected.
        /// </summary>
        private void EventButtonToolBarExpandClick(object sender, RoutedEventArgs e)
        {
            try
            {
                ExpandItem(TvLeft.SelectedItem, true);
            }
            catch (System.Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
            finally
            {
                e.Handled = true;
            }
        }

        private void EventButtonToolBarCollapseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                ExpandItem(TvLeft.SelectedItem, false);
            }
            catch (System.Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
            finally
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Recursive over the whole subtree; the items are cast to TreeViewItem, since the tree is
        /// built from TreeViewItem objects.
        /// </summary>
        private void ExpandItem(Object item, bool expand)
        {
            if (item == null)
            {
                return;
            }
            TreeViewItem tvi = (TreeViewItem)item;
            tvi.IsExpanded = expand;
            foreach (Object i in tvi.Items)
            {
                ExpandItem(i, expand);
            }
        }

        private void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            try
            {
                Search();
            }
            catch (Exception ex)
            {
                VALSAFENUtils.ShowException(ex);
            }
        }

        private void Search()
        {
            TextBoxFind(TbFind.Text.Trim());
        }

        /// <summary>
        /// The keyword is used as a case-insensitive regular expression. An invalid pattern throws
        /// from the Regex constructor, and the callers catch and display that error.
        /// </summary>
        private void TextBoxFind(String keyword)
        {
            LabelFind.Content = "";

            // The text is reset before the empty check, so an empty search simply removes the old
            // highlighting.
            SetCurrentText();

            if (String.IsNullOrEmpty(keyword))
            {
                return;
            }

            System.Text.RegularExpressions.Regex regExp =
               new System.Text.RegularExpressions.Regex(keyword,
                  System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                  System.Text.RegularExpressions.RegexOptions.Compiled);

            TextPointer navigator = TbRight.Document.ContentStart;
            List<TextRange> ranges = new List<TextRange>();

            // Walks every context position in the document and collects the matches found in each
            // text run as TextRanges.
            while (navigator != null)
            {
                if (navigator.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward) ==
                    TextPointerContext.Text)
                {
                    string textRun = navigator.GetTextInRun(LogicalDirection.Forward);

                    //Regex matching:
                    System.Text.RegularExpressions.MatchCollection matches = regExp.Matches(textRun);

                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        int startIndex = match.Index;
                        int length = match.Length;

                        //TextPointer’s include all inline markup, and exclude any static markup, like the
                        //space between paragraphs, so an offset into the text of a run is not the proper
                        //distance to use when calculating a TextPointer. We have to find the appropriate
                        //TextPointer positions by applying our offset to the current navigator:
                        TextPointer start = navigator.GetPositionAtOffset(startIndex);
                        TextPointer end = start.GetPositionAtOffset(length);

                        //Creating a TextRange lets us manage an area of text between two TextPointers and
                        //apply formatting uniformly over that area with a simple Add() method:
                        TextRange textrange = new TextRange(start, end);
                        ranges.Add(textrange);
                    }
                }
                navigator = navigator.GetNextContextPosition(LogicalDirection.Forward);
            }

            // Formatting is applied only after the walk, since styling a range splits runs and
            // would change the positions being walked.
            foreach (TextRange range in ranges)
            {
                range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Colors.Red));
                range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
            }

            // Counts matches across all runs, for example "3 matches"; zero matches gives "0
            // matches".
            LabelFind.Content = ranges.Count + " matches";
        }

        /// <summary>
        /// Marking the request handled stops the tree view from scrolling automatically when an
        /// item asks to be brought into view.
        /// </summary>
        private void EventTreeViewItemRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }
    }
}
