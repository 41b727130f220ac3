/*
 * Makes a TreeView or ListView both the source and the target of move drags, with virtual hooks
 * for subclasses. PreviewMouseDown stores the left-button press point. MouseMove starts
 * DragDrop.DoDragDrop once the pointer has moved past DiffX or DiffY from that point. While that
 * call blocks, DragOver and Drop find the item container under the pointer and ask CheckTarget.
 * Drop records that container in shared state; when DoDragDrop returns Move, MouseMove calls
 * CheckTarget again and then Copy with the stored source and target.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace valsafen.util {
    /// <summary>
    /// Subclasses override CheckTarget to accept or refuse a target and Copy to carry out the move;
    /// the other hooks are empty and run before or after the event handlers' own work.
    /// </summary>
    public class VALSAFENDragDropHandler {
        #region attributes
        /// <summary>
        /// The control passed to the constructor; positions, selection and the TreeView/ListView
        /// type test are all read through it.
        /// </summary>
        private Control _dragDropControlObject;
        /// <summary>
        /// Selected item captured when a drag starts; DragOver and Drop read it during the drag,
        /// and it is cleared only after Copy runs.
        /// </summary>
        private Object _dragDropSourceObject;
        /// <summary>
        /// Item container set by Drop on this control; MouseMove hands it to Copy after DoDragDrop
        /// returns.
        /// </summary>
        private Object _dragDropTargetObject;
        /// <summary>
        /// Left-button press position relative to the control, the origin for the distance checks
        /// in both MouseMove and DragOver.
        /// </summary>
        private Point _lastMouseDown;
        /// <summary>
        /// Reset to false at the start of each MouseMove and DragOver and set true when a target is
        /// accepted or Copy runs; subclasses read it through AllowDrop in their After hooks.
        /// </summary>
        private bool _allowDrop;
        /// <summary>
        /// Thresholds in device-independent units; a value of zero or less turns that axis off in
        /// DoCheck.
        /// </summary>
        private double _diffX = 10;
        private double _diffY = 10;
        #endregion
        #region constructor
        /// <summary>
        /// MouseMove and the mouse press are hooked here, so drags start from this class, measured
        /// from the point where the left button went down.
        /// </summary>
        public VALSAFENDragDropHandler(Control obj) {
            _dragDropControlObject = obj;
            _dragDropControlObject.AllowDrop = true;
            _dragDropControlObject.PreviewMouseDown += new MouseButtonEventHandler(obj_MouseDown);
            _dragDropControlObject.MouseMove += new MouseEventHandler(obj_MouseMove);
            _dragDropControlObject.DragOver += new DragEventHandler(obj_DragOver);
            _dragDropControlObject.Drop += new DragEventHandler(obj_Drop);
         }
        #endregion constructor

        #region virtual methods
        /// <summary>
        /// Called from DragOver with the container under the pointer and again after the drop;
        /// returning false keeps the drop effect at None and skips Copy. The source is the
        /// control's SelectedItem, while the target is a TreeViewItem or ListViewItem container.
        /// </summary>
        public virtual bool CheckTarget(Object sourceObject, Object targetObject) {
            return true;
        }
        /// <summary>
        /// Runs after DoDragDrop has returned Move and CheckTarget has accepted the stored target;
        /// an exception thrown here is shown through VALSAFENUtils.ShowException by the mouse-move
        /// handler.
        /// </summary>
        public virtual void Copy(Object sourceObject, Object targetObject) {
            
        }
        public virtual void DragOverBefore(Object sourceObject) {
            
        }
        public virtual void DragOverAfter(Object sourceObject, Object targetObject) {

        }
        public virtual void MouseMoveBefore(object sender, MouseEventArgs e) {
            
        }
        public virtual void MouseMoveAfter(object sender, MouseEventArgs e) {

        }
        public virtual void DropBefore(object sender, DragEventArgs e) {
            
        }
        public virtual void DropAfter(object sender, DragEventArgs e) {

        }

        #endregion
        #region static methods
        /// <summary>
        /// fetch visual parents
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="child"></param>
        /// <returns></returns>
        public static TObject FindVisualParent<TObject>(UIElement child) where TObject : UIElement {
            // The search starts at the parent, so child itself is never returned even if it is a
            // TObject. It ends with null at the first ancestor that is not a UIElement, because
            // the as cast yields null there.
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
        /// Hooked on the tunnelling PreviewMouseDown, so the press is recorded even when an item
        /// inside the control handles MouseDown; other buttons leave the origin alone.
        /// </summary>
        private void obj_MouseDown(object sender, MouseButtonEventArgs e) {
            // check for left button
            if (e.ChangedButton == MouseButton.Left) {
                // set offset
                _lastMouseDown = e.GetPosition(_dragDropControlObject);
            }
        }
        /// <summary>
        /// check if the given the position has drag&amp;drop difference settings
        /// </summary>
        /// <param name="currentPosition"></param>
        /// <returns></returns>
        private Boolean DoCheck(Point currentPosition) {
            Boolean proof = false;
            Point point = _lastMouseDown;
            // Example with the defaults 10/10 and a press at (100,100): a move to (105,112) passes
            // because 12 > 10 on Y, while a move to (108,109) does not. With DiffX at 0 and DiffY
            // at 10, only the Y branch below decides.
            if (_diffX > 0 && _diffY > 0) {
                if ((Math.Abs(currentPosition.X - _lastMouseDown.X) > _diffX) ||
                    (Math.Abs(currentPosition.Y - _lastMouseDown.Y) > _diffY)) {
                    proof = true;
                }
            } else if (_diffX > 0) {
                if (Math.Abs(currentPosition.X - _lastMouseDown.X) > _diffX) {
                    proof = true;
                }
            } else if (_diffY > 0) {
                if ((Math.Abs(currentPosition.Y - _lastMouseDown.Y) > _diffY)) {
                    proof = true;
                }
            } else {
                // Both checks turned off: any move counts.
                proof = true;
            }
            return proof;
        }

        /// <summary>
        /// handle mouse move events over a control
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void obj_MouseMove(object sender, MouseEventArgs e) {
            // Any exception, including one thrown by a hook or by Copy, ends in the catch below
            // and is shown through VALSAFENUtils.ShowException.
            try {
                _allowDrop = false;
                this.MouseMoveBefore(sender, e);
                // no need to drag operation if scrollbar is used in the case of tree view
                if (IsMouseOverScrollbar(sender, e.GetPosition(sender as IInputElement))) {
                    // Returning here also skips MouseMoveAfter.
                    return;
                }

                // Moves without the left button only run MouseMoveBefore; MouseMoveAfter runs on
                // every move with the button down, whether or not a drag started.
                if (e.LeftButton == MouseButtonState.Pressed) {
                    Point currentPosition = e.GetPosition(_dragDropControlObject);
                    // if difference to old mouse pos is smaller than parameter in given diff x and diffY
                    // do not perform drag and drop mechanism
                    if (DoCheck(currentPosition)) { 
                        // Perform the drag-and-drop operation.
                        Object selectedObject = null;
                        // The source is SelectedItem, while SelectedValue becomes the drag
                        // payload; the handlers here take the dragged item from the field rather
                        // than from the payload.
                        if (_dragDropControlObject is TreeView) {
                            _dragDropSourceObject = ((TreeView)_dragDropControlObject).SelectedItem;
                            selectedObject = ((TreeView)_dragDropControlObject).SelectedValue;
                        } else if (_dragDropControlObject is ListView) {
                            _dragDropSourceObject = ((ListView)_dragDropControlObject).SelectedItem;
                            selectedObject = ((ListView)_dragDropControlObject).SelectedValue;
                        }
                        if (_dragDropSourceObject != null) {
                            // DoDragDrop blocks until the drag ends, so DragOver and Drop on this
                            // control have already run when its result is compared; Move comes
                            // back only when a drop target set that effect.
                            if (DragDrop.DoDragDrop(_dragDropControlObject, selectedObject,
                                DragDropEffects.Move) == DragDropEffects.Move) {
                                // we have a drop
                                if (_dragDropTargetObject != null) {
                                    // The check is repeated against the target that Drop recorded;
                                    // when it fails, source and target stay set.
                                    if (CheckTarget(_dragDropSourceObject, _dragDropTargetObject)) {
                                        _allowDrop = true;
                                        Copy(_dragDropSourceObject, _dragDropTargetObject);
                                        // Clearing both means that a later drag ending outside
                                        // this control finds no target and calls no Copy.
                                        _dragDropSourceObject = null;
                                        _dragDropTargetObject = null;
                                    }
                                }
                            }
                        }
                    }
                    MouseMoveAfter(sender, e);
                }
            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// Only a TreeView gets the scrollbar test; for a ListView, or for a sender that is not a
        /// Visual, a drag may start anywhere.
        /// </summary>
        private bool IsMouseOverScrollbar(object sender, Point mousePosition) {
            if ((_dragDropControlObject is TreeView) && sender is Visual) {
                return IsMouseOverScrollbar((Visual)sender, mousePosition);
            }
            return false;
        }

        private bool IsMouseOverScrollbar(Visual visual, Point point) {
            // Hit-tests at the mouse position relative to sender, then climbs from the hit element
            // toward the root looking for a ScrollBar, so a press on its thumb, track or arrows
            // counts.
            HitTestResult hit = VisualTreeHelper.HitTest(visual, point);
            if (hit == null)
                return false;

            DependencyObject obj = hit.VisualHit;

            while (obj != null) {
                if (obj is ScrollBar) return true;

                // Visual parents are followed for visuals and logical parents otherwise, because
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D; a content element in
                // the hit path would otherwise throw.
                if ((obj is Visual) || (obj is System.Windows.Media.Media3D.Visual3D)) {
                    obj = VisualTreeHelper.GetParent(obj);
                } else {
                    obj = LogicalTreeHelper.GetParent(obj);
                }
            }

            return false;
        }

        /// <summary>
        /// Starts from None on every event, so the move cursor appears only while the pointer is
        /// past the threshold over an accepted item container; Handled keeps the event from
        /// reaching parent elements.
        /// </summary>
        private void obj_DragOver(object sender, DragEventArgs e) {
            try {
                _allowDrop = false;
                Point currentPosition = e.GetPosition(_dragDropControlObject);
                e.Effects = DragDropEffects.None;
                Object targetObject = null;
                DragOverBefore(_dragDropSourceObject);
                // if difference to old mouse pos is smaller than value given by diff x and diff y 
                // do not perform drag and drop mechanism
                if (DoCheck(currentPosition)) { 
                    // OriginalSource is the innermost element under the pointer, such as text
                    // inside an item, and GetNearestContainer climbs from it to the item. Example:
                    // after a press at (100,100), a hover at (104,96) leaves the effect at None
                    // even over a valid item.
                    targetObject = GetNearestContainer(e.OriginalSource as UIElement);
                    if (targetObject != null) {
                        if (this.CheckTarget(this._dragDropSourceObject, targetObject)) {
                            _allowDrop = true;
                            e.Effects = DragDropEffects.Move;
                        }
                    }
                }
                e.Handled = true;
                this.DragOverAfter(_dragDropSourceObject, targetObject);
            } catch (Exception ex) {
                // A failed check refuses the drop; it is not shown, as drag-over repeats with
                // every move.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies nothing itself: it stores the container under the drop point and sets Move, which
        /// DoDragDrop returns to MouseMove, and that method then calls Copy. A drop while no source
        /// is stored leaves the effect at None.
        /// </summary>
        private void obj_Drop(object sender, DragEventArgs e) {
            try {
                // Effect and Handled are set first, so that a throwing DropBefore or container
                // lookup still leaves the drop refused.
                e.Effects = DragDropEffects.None;
                e.Handled = true;

                this.DropBefore(sender, e);

                Object target = GetNearestContainer(e.OriginalSource as UIElement);


                if (target != null && this._dragDropSourceObject != null) {
                    _dragDropTargetObject = target;
                    e.Effects = DragDropEffects.Move;
                }
                this.DropAfter(sender, e);
            } catch (Exception ex) {
                VALSAFENUtils.ShowException(ex);
            }
        }

        /// <summary>
        /// fetch nearest UIELement of thbe specified source object
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private object GetNearestContainer(UIElement element) {
            // Tests the element itself, then each visual parent, and returns null when the walk
            // reaches a non-UIElement or the root without an item, for example over empty space.
            // Any control other than a TreeView or ListView gets null, so it never accepts a drop.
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
        /// The event handlers stay on the control passed to the constructor; assigning a new
        /// control changes only which control positions, selection and type tests are read from.
        /// </summary>
        public Control DragDropControlObject {
            get { return _dragDropControlObject; }
            set { _dragDropControlObject = value; }
        }
        /// <summary>
        /// Setting it moves the origin of the threshold checks until the next left press overwrites
        /// it.
        /// </summary>
        public Point LastMouseDown {
            get { return _lastMouseDown; }
            set { _lastMouseDown = value; }
        }
        public Object DragDropSourceObject {
            get { return _dragDropSourceObject; }
        }
        public Boolean AllowDrop {
            get { return _allowDrop; }
        }
        public double DiffX {
            get { return _diffX; }
            set { _diffX = value;}
        }
        public double DiffY {
            get { return _diffY; }
            set { _diffY = value; }
        }
        #endregion getter / setter
    }
}
