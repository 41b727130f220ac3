/*
 * Drag-and-drop handler for a details ListView whose rows hold XEObject items, each tagged with
 * the XETreeViewItem it represents. It overrides hooks of VALSAFENDragDropHandler. CheckTarget
 * decides, for the hovered row, whether the dragged object may be dropped; it draws a one-unit top
 * border on the row's name cell and records the source as the window's paste object. DragOverAfter
 * writes an insert or refusal message to the status bar based on AllowDrop. Copy refreshes the
 * children view on drop, and MouseMoveAfter removes the highlight. _lastItem carries the
 * highlighted border from one call to the next.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using valsafen.util;
using valsafen.xml.editor.usercontrols;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace valsafen.xml.editor
{
    /// <summary>
    /// XEDragDropHandlerListView
    /// </summary>
    public class XEDragDropHandlerListView : VALSAFENDragDropHandler
    {
        private UCDetails _ucDetails = null;
        /// <summary>
        /// The name-cell border most recently highlighted, kept so the next CheckTarget or
        /// MouseMoveAfter can reset its thickness.
        /// </summary>
        private Border _lastItem = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ucDetails"></param>
        /// <param name="obj"></param>
        public XEDragDropHandlerListView(UCDetails ucDetails, ListView obj)
            : base(obj)
        {
            _ucDetails = ucDetails;
        }

        /// <summary>
        /// DropBefore
        /// </summary>
        /// <param name="sender"></param>
        public override void DropBefore(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Copy
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        public override void Copy(object sourceObject, object targetObject)
        {
            ListViewItem lvi = (ListViewItem)targetObject;
            // The row's content must be an XEObject whose Tag is the tree item; the source object
            // is assumed to be one too.
            if (lvi != null && lvi.Content is XEObject)
            {
                XEObject so = (XEObject)sourceObject;
                XEObject to = (XEObject)lvi.Content;

                XETreeViewItem si = (XETreeViewItem)so.Tag;
                XETreeViewItem ti = (XETreeViewItem)to.Tag;
                // Only targets whose tree item has a tree-item parent trigger the refresh;
                // root-level targets do nothing here.
                if (si != null && ti != null && ti.Parent is XETreeViewItem)
                {
                    _ucDetails.ShowChilds();
                }
            }
        }

        /// <summary>
        /// Finds the named border in the first column's cell template for this row. It returns null
        /// when there is no row presenter, when its first visual child is not a ContentPresenter,
        /// or when the first column has no cell template.
        /// </summary>
        private Border GetBorder(ListViewItem lvi)
        {
            GridViewRowPresenter rowPresenter = null;
            ContentPresenter cp = null;
            DataTemplate dt = null;

            try
            {
                rowPresenter = VALSAFENListViewHelper.GetFrameworkElementByName<GridViewRowPresenter>(lvi);
                if (rowPresenter != null)
                {
                    cp = VisualTreeHelper.GetChild(rowPresenter, 0) as ContentPresenter;
                    if (cp != null)
                    {
                        dt = rowPresenter.Columns[0].CellTemplate;
                        if (dt != null)
                        {
                            // The element named "border_lv_name" in the template instance must be
                            // a Border, or the cast throws.
                            return (Border)dt.FindName("border_lv_name", cp);
                        }
                    }
                }
                return null;
            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Sets only the top edge; left, right and bottom become 0. A value of 1 draws a line above
        /// the row, matching the "insert before" message, and 0 removes it.
        /// </summary>
        private void SetLastItemThichness(double val)
        {
            if (_lastItem != null)
            {
                Thickness t = new Thickness();
                t.Top = val;

                _lastItem.BorderThickness = t;
            }
        }

        /// <summary>
        /// CheckTarget
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        /// <returns></returns>
        public override bool CheckTarget(object sourceObject, object targetObject)
        {
            // Only an XEObject dragged over a ListViewItem is evaluated; any other pair is
            // rejected by the final return false.
            if (sourceObject != null && targetObject != null && sourceObject is XEObject && targetObject is ListViewItem)
            {
                XEObject so = (XEObject)sourceObject;
                XEObject to = (XEObject)((ListViewItem)targetObject).Content;

                XETreeViewItem si = (XETreeViewItem)so.Tag;
                XETreeViewItem ti = (XETreeViewItem)to.Tag;

                // The source is marked as cut on every evaluation, before it is known whether the
                // target is accepted.
                si.IsCut = true;

                Border b = GetBorder((ListViewItem)targetObject);
                // The previous highlight is cleared first, so at most one row shows the top line.
                if (_lastItem != null)
                {
                    SetLastItemThichness(0);
                }
                if (b != null)
                {
                    _lastItem = b;
                    SetLastItemThichness(1);
                }

                // Targets whose tree item sits at the tree root are always rejected.
                if (ti.Parent is XETreeViewItem)
                {
                    // The paste object is set before the block check, so it stays set even when
                    // the target is then rejected.
                    _ucDetails.Handler.TabItem.WindowMain.PasteObj = si;
                    // A drop is accepted only within the same BlockIndex and at the same
                    // ElementChildIndex; for example, source block 2 child 0 over target block 2
                    // child 0 gives true, but over child 1 or over block 3 gives false.
                    if (si.BlockIndex != ti.BlockIndex)
                    {
                        return false;
                    }
                    if (si.ElementChildIndex == ti.ElementChildIndex)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// DragOverAfter
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        public override void DragOverAfter(object sourceObject, object targetObject)
        {
            ListViewItem lvi = (ListViewItem)targetObject;
            if (lvi != null && lvi.Content is XEObject)
            {
                XEObject so = (XEObject)sourceObject;
                XEObject to = (XEObject)lvi.Content;

                string info = "";
                if (so != null && to != null)
                {
                    // AllowDrop, kept by the base class, chooses between the insert message and
                    // the refusal message.
                    if (AllowDrop == true)
                    {
                        info = "insert \"" + so.Name + "\" before \"" + to.Name + "\" ";
                    }
                    else
                    {
                        info = "\"" + so.Name + "\" cannot be moved from this position";
                    }
                }
                // When either object is null, info stays empty and the left status text is set to
                // an empty string.
                _ucDetails.Handler.TabItem.SetStatusBarInfoLeft(info);
            }
        }

        /// <summary>
        /// MouseMoveAfter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseMoveAfter(object sender, MouseEventArgs e)
        {
            // Removes the top line but keeps the _lastItem reference; setting Handled stops the
            // event from routing further.
            SetLastItemThichness(0);

            e.Handled = true;
        }
    }
}
