/*
 * Steps through nested XETreeViewItems in pre-order, the order in which the tree displays them,
 * for previous/next navigation. Moving back goes to the previous sibling's deepest last
 * descendant, or else to the parent. Moving forward goes to the first child, or else the next
 * sibling, or else the next sibling of the nearest ancestor that has one. A top-level item, whose
 * parent is not an XETreeViewItem, is returned unchanged.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace valsafen.xml.editor
{
    public class XETreeViewHandlerHelper
    {
        /// <summary>
        /// Example: parent P with children A (holding A1 and A2) and B. The previous item of B is
        /// A2, and the previous item of A is P. An item missing from its parent's Items (index -1)
        /// gives null.
        /// </summary>
        public static XETreeViewItem FindPreviousItem(XETreeViewItem item)
        {
            XETreeViewItem parent = item.Parent as XETreeViewItem;
            if (parent != null)
            {
                int index = parent.Items.IndexOf(item);
                if (index > 0 && index < parent.Items.Count)
                {
                    return FindLastChildren((XETreeViewItem)parent.Items[index - 1]);
                }
                else if (index == 0)
                {
                    return parent;
                }
            }
            else
            {
                // A top-level item has no previous item in this scheme, so it is returned itself.
                return item;
            }
            return null;
        }

        /// <summary>
        /// Follows the last child down each level until it reaches a leaf; an item without children
        /// is returned as is.
        /// </summary>
        public static XETreeViewItem FindLastChildren(XETreeViewItem parent)
        {
            var items = parent.Items;
            if (items.Count > 0)
            {
                return FindLastChildren((XETreeViewItem)items[items.Count - 1]);
            }
            return parent;
        }

        public static XETreeViewItem FindNextItem(XETreeViewItem item)
        {
            if (item.Items.Count < 1)
            {
                XETreeViewItem parent = item.Parent as XETreeViewItem;
                if (parent != null)
                {
                    int index = parent.Items.IndexOf(item);
                    // Example: siblings A, B and C with no children. The next item of A is B, and
                    // the next item of C is taken from its ancestors.
                    if (index >= 0 && index < parent.Items.Count - 1)
                    {
                        return (XETreeViewItem)parent.Items[index + 1];
                    }
                    else if (index == parent.Items.Count - 1)
                    {
                        return FindFirstNextParent(parent);
                    }
                }
                else
                {
                    return item;
                }
            }
            // An item with children always moves to its first child.
            return (XETreeViewItem)item.Items[0];
        }

        /// <summary>
        /// Climbs until an ancestor has a following sibling. Example: in R &gt; P &gt; C, with C
        /// the last child of P and P the last child of R, the call for P recurses to R. R is
        /// top-level, so R itself is returned.
        /// </summary>
        public static XETreeViewItem FindFirstNextParent(XETreeViewItem parent)
        {
            var p = parent.Parent;
            if (!(p is XETreeViewItem))
            {
                return parent;
            }

            int index = ((XETreeViewItem)p).Items.IndexOf(parent);
            if (index + 1 < ((XETreeViewItem)p).Items.Count)
            {
                return (XETreeViewItem)((XETreeViewItem)p).Items[index + 1];
            }

            // parent.Parent is the same object as p, so the search repeats one level higher.
            return FindFirstNextParent((XETreeViewItem)parent.Parent);
        }

        private void EventButtonPreviousItemClick(object sender, System.Windows.RoutedEventArgs e)
        {

            TreeView tree = new TreeView();
            XETreeViewItem item = new XETreeViewItem();

            if (tree.Items.Count < 1)
            {
                return;
            }
            else if (item == null)
            {
                ((XETreeViewItem)tree.Items[0]).IsSelected = true;
                return;
            }

            TreeViewItem nextItem = FindPreviousItem(item);
            if (nextItem == null)
            {
                ((TreeViewItem)tree.Items[0]).IsSelected = true;
                return;
            }
            nextItem.IsSelected = true;
        }

        private void EventButtonNextItemClick(object sender, System.Windows.RoutedEventArgs e)
        {
            TreeView tree = new TreeView();
            XETreeViewItem item = new XETreeViewItem();

            if (tree.Items.Count < 1)
            {
                return;
            }
            else if (item == null)
            {
                ((TreeViewItem)tree.Items[0]).IsSelected = true;
                return;
            }

            TreeViewItem nextItem = FindNextItem(item);
            if (nextItem == null)
            {
                ((TreeViewItem)tree.Items[0]).IsSelected = true;
                return;
            }
            nextItem.IsSelected = true;
        }
    }
}
