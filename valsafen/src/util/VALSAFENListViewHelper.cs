using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace valsafen.util {
    /// <summary>
    /// Reads named elements from GridView cell templates in a ListView.
    /// </summary>
    public static class VALSAFENListViewHelper {
        /// <summary>
        /// fetch framework element in cell template of the list view at given position/ row/ column by name
        /// </summary>
        /// <param name="listView"></param>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static FrameworkElement GetElementFromCellTemplate(ListView listView, int column, int row, string name) {
            // Row and column out of range throw, but a view that is not a GridView or a row whose
            // container is not generated, as with virtualized or off-screen rows, returns null.
            if (row >= listView.Items.Count || row < 0) {
                throw new ArgumentOutOfRangeException("row");
            }
            GridView gridView = listView.View as GridView;
            if (gridView == null) {
                return null;
            }
            if (column >= gridView.Columns.Count || column < 0) {
                throw new ArgumentOutOfRangeException("column");
            }

            // ContainerFromIndex returns null until the row has been generated, so this can be null
            // for valid rows.
            ListViewItem item = listView.ItemContainerGenerator.ContainerFromIndex(row) as ListViewItem;
            if (item != null) {
                GridViewRowPresenter griviewRowPresenter = GetFrameworkElementByName<GridViewRowPresenter>(item);
                if (griviewRowPresenter != null) {
                    // Takes the cell by child index, assuming the row presenter holds one
                    // ContentPresenter per column in column order.
                    ContentPresenter contentPresenter  = VisualTreeHelper.GetChild(griviewRowPresenter, column) as ContentPresenter;
                    DataTemplate cellTemplate = gridView.Columns[column].CellTemplate;
                    if (cellTemplate != null && contentPresenter !=null) {
                        // FindName must be given the templated presenter, because names inside a
                        // DataTemplate are scoped to each instance.
                        return cellTemplate.FindName(name, contentPresenter) as FrameworkElement;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// find level of given view element based on its elements children
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="referenceElement"></param>
        /// <returns></returns>
        public static T GetFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement {
            FrameworkElement child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++) {
                child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
                if (child != null && child.GetType() == typeof(T)) {
                    break;
                } else if (child != null) {
                    child = GetFrameworkElementByName<T>(child);
                    if (child != null && child.GetType() == typeof(T)) {
                        break;
                    }
                }
            }
            // If the last child checked was not a T, the "as" cast turns it into null.
            return child as T;
        }
    }
}
