/*
 * Maps one base font size to a derived size, or to a Thickness for "pinmargin", with the string
 * parameter choosing the formula. Most roles scale the base linearly and then apply a floor, and
 * the two button roles also cap at 14.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElneRo.Converters
{
    /// <summary>
    /// Converts the base font size into a derived size or margin for the preview and its controls.
    ///
    /// Pass a `ConverterParameter` to pick the role:
    /// "min", "max", "code", "codelabel", "btnicon", "bubbleicon", "pinmargin" (a Thickness),
    /// "btnlabel", "timerdisp", "timerwidth", "pvtitle", "pvsub", "pvicon";
    /// any other value gives the default height.
    /// </summary>
    public class FontSizeScaleConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Only a boxed double is accepted; an int, a string or null gives UnsetValue, so the
            // binding uses its fallback or default value.
            if (!(value is double baseSize))
                return DependencyProperty.UnsetValue;
            // A missing or non-string parameter becomes "p", which matches no role and gets the
            // default height.
            var role = (p as string) ?? "p";
            // Example for a base of 14: "min" gives max(30, 28.3) = 30, the default gives max(36,
            // round(35.3)) = 36, and "pinmargin" has a top of round(5.1) = 5.
            return role switch
            {
                "min"        => Math.Max(30,  baseSize * 1.45 + 8),
                "max"        => Math.Max(120, baseSize * 8),
                "code"       => Math.Max(10,  baseSize - 1),
                "codelabel"  => Math.Max(9,   baseSize - 3),
                "btnicon"    => Math.Min(Math.Max(10, baseSize - 2), 14),
                "bubbleicon" => Math.Max(6,  Math.Round(baseSize - 6)),
                "pinmargin"  => new Thickness(0, Math.Round(0.15 * baseSize + 3), 5, 0),
                "btnlabel"   => Math.Min(Math.Max(10, baseSize - 2), 14),
                "timerdisp"  => Math.Max(20,  Math.Round(baseSize * 2.15)),
                "timerwidth" => Math.Max(150, Math.Round(baseSize * 12.9)),
                "pvtitle"    => Math.Max(11, baseSize - 1),
                "pvsub"      => Math.Max(9,  baseSize - 3),
                "pvicon"     => Math.Max(12, baseSize),
                // Default height.
                _            => Math.Max(36, Math.Round(baseSize * 1.45 + 15)),
            };
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            DependencyProperty.UnsetValue;
    }
}
