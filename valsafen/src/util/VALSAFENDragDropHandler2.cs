/*
 * Runs the same move-drag cycle on a TreeView or ListView, with lower-case hook names, no
 * scrollbar test before a drag starts, and fixed 10-unit thresholds on both axes. PreviewMouseDown
 * records the left press point, and MouseMove starts a blocking DoDragDrop once X or Y has moved
 * more than 10 from it. During the drag, DragOver and Drop find the item container under the
 * pointer and ask checkTarget. Drop stores that container; when DoDragDrop returns Move, MouseMove
 * checks again and calls copy with the stored source and target.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace valsafen.util{
    /// <summary>
    /// Turns a TreeView or ListView into a drag source and drop target, with hooks for subclasses.
    /// </summary>
    public class VALSAFENDragDropHandler2 {
        #region attributes
        /// <summary>
        /// Control given to the constructor; all positions, selections and type tests use it.
        /// </summary>
        private Control _dragDropControlObject;
        /// <summary>
        /// SelectedItem captured when a drag starts, read by DragOver and Drop while the drag runs,
        /// and cleared after copy.
        /// </summary>
        private Object _dragDropSourceObject;
        /// <summary>
        /// Container recorded by Drop on this control and passed to copy once DoDragDrop returns.
        /// </summary>
        private Object _dragDropTargetObject;
        /// <summary>
        /// Left-press position relative to the control and the origin of the distance checks.
        /// </summary>
        private Point _lastMouseDown;
        private bool _allowDrop;
        /// <summary>
        /// No property sets these thresholds, so both stay at 10 units.
        /// </summary>
        private double _diffX = 10;
        private double _diffY = 10;
        #endregion
        #region constructor
        /// <summary>
        /// Subscribes to the control's mouse and drag events and sets AllowDrop; the handlers stay
        /// attached for the life of the control.
        /// </summary>
        public VALSAFENDragDropHandler2(Control obj) {
            _dragDropControlObject = obj;
            _dragDropControlObject.AllowDrop = true;
            _dragDropControlObject.PreviewMouseDown += new MouseButtonEventHandler(obj_MouseDown);
            _dragDropControlObject.MouseMove += new MouseEventHandler(obj_MouseMove);
            _dragDropControlObject.DragOver += new DragEventHandler(obj_DragOver);
            _dragDropControlObject.Drop += new DragEventHandler(obj_Drop);
            _dragDropControlObject.DragEnter += new DragEventHandler(dragDropControlObject_DragEnter);
            _dragDropControlObject.DragLeave += new DragEventHandler(dragDropControlObject_DragLeave);


        }
        #endregion constructor

        /// <summary>
        /// Subscribed in the constructor but empty, so entering or leaving the control changes
        /// nothing.
        /// </summary>
        private void dragDropControlObject_DragLeave(object sender, DragEventArgs e) {
        
        }
        private void dragDropControlObject_DragEnter(object sender, DragEventArgs e) {
        
        }

        #region virtual methods
        /// <summary>
        /// Returning false keeps DragOver's effect at None and skips copy; sourceObject is the
        /// control's SelectedItem and targetObject an item container.
        /// </summary>
        public virtual bool checkTarget(Object sourceObject, Object targetObject) {
            return true;
        }
        /// <summary>
        /// Runs after DoDragDrop has returned Move and checkTarget has accepted the stored target;
        /// an exception thrown here is shown through VALSAFENUtils.ShowException in the mouse-move
        /// handler.
        /// </summary>
        public virtual void copy(Object sourceObject, Object targetObject) {
            
        }
        public virtual void dragOverBefore(Object sourceObject) {
            
        }
        public virtual void dragOverAfter(Object sourceObject, Object targetObject) {

        }
        public virtual void mouseMoveBefore(object sender, MouseEventArgs e) {
            
        }
        public virtual void mouseMoveAfter(object sender, MouseEventArgs e) {

        }
        public virtual void dropBefore(object sender, DragEventArgs e) {
            
        }
        public virtual void dropAfter(object sender, DragEventArgs e) {

        }
        #endregion
        #region static methods
        /// <summary>
        /// Starts with the parent, so child itself is never returned; the result is null when an
        /// ancestor is not a UIElement or the root is reached without a match.
        /// </summary>
        public static TObject findVisualParent<TObject>(UIElement child)
            where TObject : UIElement {
            if (child == null) return null;
            UIElement parent = VisualTreeHelper.GetParent(child) as UIElement;
            while (parent != null) {
                TObject found = parent as TObject;
                if (found != null) return found;
                else
                    parent = VisualTreeHelper.GetParent(parent) as UIElement;
                
            }
            return null;
        }
        #endregion static methods
        #region private methods

        /// <summary>
        /// PreviewMouseDown tunnels, so the press is recorded even when an item inside the control
        /// handles MouseDown; other buttons leave the origin alone.
        /// </summary>
        private void obj_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                _lastMouseDown = e.GetPosition(_dragDropControlObject);
            }
        }

        private void obj_MouseMove(object sender, MouseEventArgs e) {
            try {
                _allowDrop = false;
                this.mouseMoveBefore(sender, e);
                // Without the left button only mouseMoveBefore runs; mouseMoveAfter runs on every
                // pressed move, whether or not a drag started.
                if (e.LeftButton == MouseButtonState.Pressed) {
                    Point currentPosition = e.GetPosition(_dragDropControlObject);
                    // Either axis past 10 starts a drag: after a press at (50,50), a move to
                    // (50,61) starts one and a move to (58,58) does not.
                    if ((Math.Abs(currentPosition.X - _lastMouseDown.X) > _diffX) ||
                        (Math.Abs(currentPosition.Y - _lastMouseDown.Y) > _diffY)) {
                        // Perform the drag-and-drop operation.
                        Object selectedObject = null;
                        // SelectedItem becomes the source while SelectedValue is the drag payload;
                        // Drop reads the source from the field, not from the payload.
                        if (_dragDropControlObject is TreeView) {
                            _dragDropSourceObject = ((TreeView)_dragDropControlObject).SelectedItem;
                            selectedObject = ((TreeView)_dragDropControlObject).SelectedValue;
                        } else if (_dragDropControlObject is ListView) {
                            _dragDropSourceObject = ((ListView)_dragDropControlObject).SelectedItem;
                            selectedObject = ((ListView)_dragDropControlObject).SelectedValue;
                        }
                        if (_dragDropSourceObject != null) {
                            // DoDragDrop blocks until the drag ends, so this handler's DragOver
                            // and Drop have already run when the result is compared.
                            if (DragDrop.DoDragDrop(_dragDropControlObject, selectedObject,
                                DragDropEffects.Move) == DragDropEffects.Move) {
                                // we have a drop
                                if (_dragDropTargetObject != null) {
                                    if (checkTarget(_dragDropSourceObject, _dragDropTargetObject)) {
                                        _allowDrop = true;
                                        copy(_dragDropSourceObject, _dragDropTargetObject);
                                        // Clearing both means that a later drag ending outside
                                        // this control finds no target and calls no copy.
                                        _dragDropSourceObject = null;
                                        _dragDropTargetObject = null;
                                    }
                                }
                            }
                        }
                    }
                    this.mouseMoveAfter(sender, e);
                }
            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// Each event starts with None and is marked handled, so the move cursor appears only past
        /// the threshold over an item that checkTarget accepts.
        /// </summary>
        private void obj_DragOver(object sender, DragEventArgs e) {
            try {
                _allowDrop = false;
                Point currentPosition = e.GetPosition(_dragDropControlObject);
                e.Effects = DragDropEffects.None;
                Object targetObject = null;
                dragOverBefore(this._dragDropSourceObject);
                if ((Math.Abs(currentPosition.X - _lastMouseDown.X) > _diffX) ||
                (Math.Abs(currentPosition.Y - _lastMouseDown.Y) > _diffY)) {
                    // OriginalSource is the innermost element under the pointer;
                    // getNearestContainer climbs from it to the item container.
                    targetObject = getNearestContainer(e.OriginalSource as UIElement);
                    if (targetObject != null) {
                        if (this.checkTarget(this._dragDropSourceObject, targetObject)) {
                            _allowDrop = true;
                            e.Effects = DragDropEffects.Move;
                        }
                    }
                }
                e.Handled = true;
                this.dragOverAfter(_dragDropSourceObject, targetObject);
            } catch (Exception ex) {
                // A failed check refuses the drop; it is not shown, as drag-over repeats with
                // every move.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the target and sets Move only when a source is stored and an item container lies
        /// under the pointer; the copy itself happens back in the mouse-move handler.
        /// </summary>
        private void obj_Drop(object sender, DragEventArgs e) {
            try {
                // Set first, so that a throwing dropBefore or lookup still leaves the drop
                // refused.
                e.Effects = DragDropEffects.None;
                e.Handled = true;

                this.dropBefore(sender, e);

                Object target = getNearestContainer(e.OriginalSource as UIElement);


                if (target != null && this._dragDropSourceObject != null) {
                    _dragDropTargetObject = target;
                    e.Effects = DragDropEffects.Move;
                }
                this.dropAfter(sender, e);
            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// fetch nearest UIELement of thbe specified source object
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private object getNearestContainer(UIElement element) {
            // Tests the element itself, then each visual parent; the result is null over empty
            // space and for controls other than TreeView and ListView.
            if (_dragDropControlObject is TreeView) {
                // Walk up the element tree to the nearest tree view item.
                TreeViewItem container = element as TreeViewItem;
                while ((container == null) && (element != null)) {
                    element = VisualTreeHelper.GetParent(element) as UIElement;
                    container = element as TreeViewItem;
                }
                return container;

            } else if (_dragDropControlObject is ListView) {
                // Walk up the element tree to the nearest list view item.
                ListViewItem container = element as ListViewItem;
                while ((container == null) && (element != null)) {
                    element = VisualTreeHelper.GetParent(element) as UIElement;
                    container = element as ListViewItem;
                }
                return container;
            }
            return null;
        }
        #endregion
        #region getter / setter
        /// <summary>
        /// Assigning a new control does not move the event subscriptions made in the constructor.
        /// </summary>
        public Control DragDropControlObject {
            get { return _dragDropControlObject; }
            set { _dragDropControlObject = value; }
        }
        public Object DragDropSourceObject {
            get { return _dragDropSourceObject; }
        }
        public Boolean AllowDrop {
            get { return _allowDrop; }
        }
        #endregion getter / setter
    }
}
