/*
 * A binding converter that ignores the bound value. It looks up the static
 * System.Drawing.SystemIcons property named by the converter parameter, such as "Warning", and
 * returns that icon as a WPF BitmapSource. Converting back is not supported.
 */
using System;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Globalization;

namespace valsafen.xml.editor

{
    [ValueConversion(typeof(string), typeof(BitmapSource))]
    public class XESystemIconConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            // A parameter that names no public static property makes GetProperty return null, so
            // the conversion throws.
            return Imaging.CreateBitmapSourceFromHIcon(((System.Drawing.Icon)typeof(System.Drawing.SystemIcons).GetProperty(
             parameter.ToString(), BindingFlags.Static | BindingFlags.Public).GetValue(null, null)).Handle,
             Int32Rect.Empty,
             BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
