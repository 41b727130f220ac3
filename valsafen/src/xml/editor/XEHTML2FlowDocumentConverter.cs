/*
 * A one-way WPF binding converter that turns an HTML string into a XAML object, using
 * HtmlToXamlConverter and then XamlReader. When the result is a FlowDocument, it walks the
 * document's logical tree and hooks every Hyperlink. A click then passes the link's address to
 * Process.Start instead of navigating inside the control. ConvertBack throws, so any binding that
 * uses this converter must be one-way.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Navigation;
using HTMLConverter;
using valsafen.util;

#endregion

namespace valsafen.xml.editor
{
    internal class XEHTML2FlowDocumentConverter : IValueConverter
    {
        #region Implemented Interfaces

        #region IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a string, because of the cast; the parsed object is returned
            // even when it is not a FlowDocument.
            var flowDocument =
                XamlReader.Parse(HtmlToXamlConverter.ConvertHtmlToXaml((string)value, true));
            if (flowDocument is FlowDocument)
            {
                // create link event
                SubscribeToAllHyperlinks((FlowDocument)flowDocument);
            }

            return flowDocument;
        }

        private void SetParagraph(FlowDocument flowDocument)
        {
            foreach (var run in GetVisuals(flowDocument).OfType<Paragraph>())
            {
                run.Margin = new Thickness(0);
            }
        }

        private void SubscribeToAllHyperlinks(FlowDocument flowDocument)
        {
            foreach (var hyperlink in GetVisuals(flowDocument).OfType<Hyperlink>())
            {
                // handle browser navigation for web sites
                hyperlink.RequestNavigate += LinkRequestNavigate;
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first, yielding each parent before its children. Text
        /// strings in the logical tree are not DependencyObjects, so OfType drops them and the walk
        /// does not descend into them.
        /// </summary>
        private static IEnumerable<DependencyObject> GetVisuals(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;
                foreach (var descendants in GetVisuals(child))
                {
                    yield return descendants;
                }
            }
        }

        private void LinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops any further navigation handling once the address has
            // been handed to the system.
            e.Handled = true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

        #endregion
    }
}
