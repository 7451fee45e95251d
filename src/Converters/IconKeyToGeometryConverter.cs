/*
 * Looks up a Geometry among the application resources by key, using the bound string when it is
 * non-empty and the converter parameter otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElneRo.Converters
{
    /// <summary>
    /// Resolves an icon key to a Geometry resource of the application.
    /// An empty key falls back to the ConverterParameter; with neither, null is returned.
    /// </summary>
    public class IconKeyToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = (value as string) is { Length: > 0 } v ? v : parameter as string;
            if (key is null) return null;
            // A resource that is missing or is not a Geometry yields null, as does an empty value
            // with a non-string parameter.
            return Application.Current.TryFindResource(key) as Geometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
