/*
 * A ComboBox that holds XEObject items and keeps a reference to its details control, an initial
 * value set by the caller, and the last item chosen. Its own SelectionChanged handler records each
 * non-null selection, so LastSelectedItem still holds the previous item after the selection is
 * cleared.
 */
#region

using System.Windows.Controls;
using valsafen.xml.editor.usercontrols;

#endregion

namespace valsafen.xml.editor
{
    internal class XEComboBox : ComboBox
    {
        #region Private Fields

        private XEObject _lastSelectedItem;
        private UCDetails _ucDetails;
        private string _initialValue;

        #endregion

        #region Constructors

        public XEComboBox(UCDetails ucDetails)
        {
            _ucDetails = ucDetails;
            SelectionChanged += XEComboBox_SelectionChanged;
        }

        #endregion

        #region Properties

        public UCDetails UcDetails
        {
            get { return _ucDetails; }
        }

        public XEObject LastSelectedItem
        {
            get { return _lastSelectedItem; }
            set { _lastSelectedItem = value; }
        }

        public string InitialValue
        {
            get { return _initialValue; }
            set { _initialValue = value; }
        }

        #endregion

        #region Event-handling Methods

        private void XEComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((XEComboBox)sender).SelectedItem != null)
            {
                // The items must be XEObject instances, because this cast throws on any other item
                // type.
                _lastSelectedItem = (XEObject)((ComboBox)sender).SelectedItem;
            }
        }

        #endregion
    }
}
