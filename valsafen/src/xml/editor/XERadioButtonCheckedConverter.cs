/*
 * Lets several radio buttons share one bound value. A button is checked when the value equals its
 * ConverterParameter, and checking a button writes that parameter back to the source.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using valsafen.xml.editor.usercontrols;

#endregion

namespace valsafen.xml.editor
{
    public class XERadioButtonCheckedConverter : IValueConverter
    {
        #region Implemented Interfaces

        #region IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing, so the button that loses its check does not
            // overwrite the value written by the newly checked button.
            return value.Equals(true) ? parameter : Binding.DoNothing;
        }

        #endregion
        #endregion
    }
}
