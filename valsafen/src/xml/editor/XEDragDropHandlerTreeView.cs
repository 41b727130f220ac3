/*
 * Drag-and-drop handler for the XML element TreeView, in which dropping an item means inserting it
 * before the target item. CheckTarget resets the handler's AllowPaste and rejects XInclude items
 * without a node, and positions where the move would change nothing. It then marks the source as
 * cut, sets it as the window's paste object and lets HandleAllowedOperation, run on the target
 * parent's context menu, decide AllowPaste; an accepted target receives a drag-drop style.
 * _lastTargetItem remembers the styled item between calls so it can be restored. DragOverAfter
 * shows the planned insertion in the status bar, and Copy performs it through DoPaste.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using valsafen.util;

namespace valsafen.xml.editor
{
    /// <summary>
    /// XEDragDropHandlerTreeView
    /// </summary>
    public class XEDragDropHandlerTreeView : VALSAFENDragDropHandler
    {
        private XETreeViewHandler _handler = null;
        /// <summary>
        /// The tree item currently shown with the drag-drop style, or null; each style change and
        /// each MouseMoveAfter restores it through UnsetDragDropStyle.
        /// </summary>
        private XETreeViewItem _lastTargetItem = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="obj"></param>
        public XEDragDropHandlerTreeView(XETreeViewHandler handler, TreeView obj)
            : base(obj)
        {
            _handler = handler;
            DiffX = 0;
            DiffY = 20;
        }

        /// <summary>
        /// Copy
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        public override void Copy(object sourceObject, object targetObject)
        {

            XETreeViewItem si = (XETreeViewItem)sourceObject;
            XETreeViewItem ti = (XETreeViewItem)targetObject;

            // A null source or target ends the drop without a paste.
            if (si == null || ti == null)
            {
                return;
            }
            // Targets directly under the TreeView (root level) are never pasted to.
            if (ti.Parent is XETreeViewItem)
            {
                _handler.DoPaste(si, ti, false);
            }
        }

        private void SetDragDropCutStyle(XETreeViewItem item)
        {
        }

        private void SetDragDropStyle(XETreeViewItem item)
        {
            // The highlight style comes from the main window's resources under the key
            // "valsafenTreeViewItemDragDrop".
            item.Style = (Style)_handler.TabItem.WindowMain.Resources["valsafenTreeViewItemDragDrop"];
        }

        private void UnsetDragDropStyle(XETreeViewItem item)
        {
            // Restoring goes through the tree handler, so styled items return to the same default
            // style the handler uses elsewhere.
            _handler.SetDefaultTreeViewItemStyle(item);
        }

        /// <summary>
        /// CheckTarget
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        /// <returns></returns>
        public override bool CheckTarget(object sourceObject, object targetObject)
        {
            // Reset first, so every early return below reports false unless HandleAllowedOperation
            // later sets it.
            _handler.AllowPaste = false;

            if (sourceObject != null && targetObject != null && sourceObject is XETreeViewItem && targetObject is XETreeViewItem)
            {
                XETreeViewItem si = (XETreeViewItem)sourceObject;
                XETreeViewItem ti = (XETreeViewItem)targetObject;

                // When the pointer has moved to a different target, the old one is unstyled before
                // the new one is checked.
                if (_lastTargetItem != null && _lastTargetItem.Equals(ti) == false)
                {
                    UnsetDragDropStyle(_lastTargetItem);
                    _lastTargetItem = null;
                }
                // An XInclude item without an XIncludeNode cannot be dragged.
                if (si.IsXInclude == true && si.XIncludeNode == null)
                {
                    return _handler.AllowPaste;
                }
                if (CheckTargetItem(si, ti) == false)
                {
                    return _handler.AllowPaste;
                }
                si.IsCut = true;
                // Only targets with a tree-item parent are evaluated further; root-level targets
                // fall through to return false.
                if (ti.Parent is XETreeViewItem)
                {
                    _handler.TabItem.WindowMain.PasteObj = si;
                    // AllowPaste is read right after this call and decides the result, with the
                    // paste object set just above as the item being tested.
                    _handler.HandleAllowedOperation(((XETreeViewItem)ti.Parent).ContextMenu, true);
                    if (_handler.AllowPaste == true)
                    {
                        // select
                        if (_lastTargetItem == null || (_lastTargetItem.Equals(ti) == false && si.Equals(ti) == false))
                        {
                            if (_lastTargetItem != null)
                            {
                                UnsetDragDropStyle(_lastTargetItem);
                            }
                            SetDragDropStyle(ti);
                            _lastTargetItem = ti;
                        }
                        SetDragDropCutStyle(si);
                    }
                    else
                    {
                        // On rejection, the paste object set above is cleared again.
                        _handler.TabItem.WindowMain.PasteObj = null;
                    }
                    return _handler.AllowPaste;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false where dropping the source before the target is not allowed or would not
        /// change the order.
        /// </summary>
        private bool CheckTargetItem(XETreeViewItem si, XETreeViewItem ti)
        {
            if (si.Equals(ti) == true)
            {
                return false;
            }

            DependencyObject tiParent = ti.Parent;
            DependencyObject siParent = si.Parent;
            // Same-parent case: the two positions are compared within the parent's Items.
            if (siParent != null && tiParent != null && tiParent is XETreeViewItem && siParent.Equals(tiParent) == true)
            {
                ItemCollection c = ((XETreeViewItem)siParent).Items;
                int i_si = c.IndexOf(si);
                int i_ti = c.IndexOf(ti);
                int total = c.Count;
                // Only targets below the source are examined further; any target above it is
                // accepted by the final return true.
                if (i_ti > i_si)
                {
                    if (ti.IsXInclude == true)
                    {
                        return false;
                    }
                    int diff = i_ti - i_si;
                    // With items [A, B, C, D] and A dragged: over B the diff is 1 and the drop is
                    // refused, because inserting A before B leaves the order unchanged; over C
                    // (diff 2) or over the last item D (diff 3) it is accepted.
                    if (i_ti == total - 1 && diff > 1)
                    {
                        return true;
                    }
                    else if (diff == 1)
                    {
                        return false;
                    }
                }
            }
            else if (ti.IsXInclude == true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// DragOverBefore
        /// </summary>
        /// <param name="sourceObject"></param>
        public override void DragOverBefore(object sourceObject)
        {
        }

        /// <summary>
        /// DragOverAfter
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="targetObject"></param>
        public override void DragOverAfter(object sourceObject, object targetObject)
        {
            // Without permission, the status bar is left unchanged.
            if (AllowDrop == false)
            {
                return;
            }

            XETreeViewItem si = (XETreeViewItem)sourceObject;
            XETreeViewItem ti = (XETreeViewItem)targetObject;

            string parentName = "";
            string info = "";
            if (si != null && ti != null)
            {
                // Nested targets get their parent's element name appended; root-level targets get
                // no suffix.
                if (ti.Parent is XETreeViewItem)
                {
                    parentName = " (Parent '" + ((XETreeViewItem)ti.Parent).ElementName + "')";
                }
                else if(ti.Parent is TreeView)
                {
                    parentName = "";
                }
                if (AllowDrop == true)
                {
                    // For example, source "item" with Addition "x", target "entry" and parent
                    // "list" give "insert 'item x' before 'entry'  (Parent 'list')".
                    info = "insert '" + GetName(si) + "' before '" + GetName(ti) + "' " + parentName;
                }
                else
                {
                    info = "'" + si.ElementName + "' cannot be moved from this position";
                }
           }
            _handler.TabItem.SetStatusBarInfoLeft(info);
        }

        /// <summary>
        /// Display name: the element name, followed by a space and Addition when Addition is not
        /// empty.
        /// </summary>
        private string GetName(XETreeViewItem tvi)
        {
            string ret = tvi.ElementName;

            if (String.IsNullOrEmpty(tvi.Addition) == false)
            {
                ret += " " + tvi.Addition;
            }
            return ret;
        }
        /// <summary>
        /// MouseMoveAfter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void MouseMoveAfter(object sender, MouseEventArgs e)
        {
            // Removes the drag-drop style and forgets the item, so the next CheckTarget starts
            // with nothing highlighted; Handled stops the event from routing further.
            if (_lastTargetItem != null)
            {
                UnsetDragDropStyle(_lastTargetItem);
                _lastTargetItem = null;
            }
            e.Handled = true;
        }
    }
}
