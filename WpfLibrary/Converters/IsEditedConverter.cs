/*
 * A one-way WPF value converter that shows an edit mark for a true bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WpfLibrary.Converters
{
    /// <summary>
    /// The edit mark: "*" for an edited model, nothing otherwise.
    /// </summary>
    public class IsEditedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or any value that is not a bool shows nothing.
            return (value is bool && (bool)value) ? "*" : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way binding is supported; converting back always throws.
            throw new NotSupportedException();
        }
    }
}
