/*
 * Holds the one-way converters the preview bubbles bind to, turning bound data into brushes,
 * Visibility, labels, thumbnails, insets, icons and dash patterns. The block converters pass the
 * raw text to the code, table, to-do and timer parsers and branch on what those report, so the
 * same text decides which of several layouts shows. All timer converters treat a bubble as the
 * live timer only when the bound display TimeSpan equals the duration parsed from its own text.
 * Every ConvertBack throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Views;

namespace ElneRo.Converters
{
    /// <summary>
    /// Converts a hex color string stored on a block (e.g. "#d97706") into a
    /// SolidColorBrush. An optional ConverterParameter sets the brush opacity (e.g. "0.89").
    /// </summary>
    public class HexColorToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Accepts any colour string that WPF's ColorConverter parses, and takes the parameter as
        /// opacity only when it parses as an invariant-culture number, so "0.89" works under any UI
        /// culture.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is string hex && !string.IsNullOrEmpty(hex))
            {
                try
                {
                    var color = (Color)ColorConverter.ConvertFromString(hex);
                    var brush = new SolidColorBrush(color);
                    if (p is string alpha && double.TryParse(alpha, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var opacity))
                    {
                        brush.Opacity = opacity;
                    }
                    return brush;
                }
                catch { }
            }
            // Null, empty or unparseable strings (the catch swallows the conversion failure) fall
            // back to the TextMutedBrush resource, or to null when that resource is not found.
            return Application.Current.TryFindResource("TextMutedBrush");
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class IconColorToBrushConverter : IValueConverter
    {
        private static readonly HexColorToBrushConverter Raw = new();

        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // IconColors is tried first; only when it returns null is the string read as a raw hex
            // colour, with the same opacity parameter and muted fallback.
            return IconColors.Brush(value as string) ?? Raw.Convert(value, t, p, c);
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Multi-converter: shows a text line only when its exact text is not a recognized
    /// syntax-highlighted code block. Inputs: [0] = ContentText.
    /// "inverse" → show when NOT code (paragraph context, where badge replaces code).
    /// </summary>
    public class CodeBlockVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var text = values.Length > 0 ? values[0] as string : null;
            var result = CodeBlockParser.TryParse(text);
            // "inverse" is matched case-insensitively; any other parameter selects the normal
            // mode.
            var inverse = p is string s && string.Equals(s, "inverse", StringComparison.OrdinalIgnoreCase);
            var isTable = TableBlockParser.TryParse(text).IsTable;
            var isTodo = TodoBlockParser.TryParse(text).IsTodo;
            var isTimer = TimerBlockParser.TryParse(text).IsTimer;
            // Normal mode shows code that is not also a timer, and inverse mode shows text that
            // none of the four parsers claim; text that parses as both code and timer is collapsed
            // in both modes.
            var show = inverse ? (!result.IsCode && !isTable && !isTodo && !isTimer) : (result.IsCode && !isTimer);
            return show ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Shows a text line only when its exact text is a table block.
    /// Inputs: [0] = ContentText.
    /// </summary>
    public class TableBlockVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // A missing or non-string first value reaches the parser as null.
            var text = values.Length > 0 ? values[0] as string : null;
            var result = TableBlockParser.TryParse(text);
            return result.IsTable ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Shows a text line only when its exact text is a todo block.
    /// Inputs: [0] = ContentText.
    /// </summary>
    public class TodoBlockVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Only the first value is read; any further bound values do not change the result.
            var text = values.Length > 0 ? values[0] as string : null;
            var result = TodoBlockParser.TryParse(text);
            return result.IsTodo ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Converts a 0-based item index into a 1-based number with a trailing dot ("1." ...).
    /// </summary>
    public class IndexToNumberConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // 0 becomes "1." and 9 becomes "10."; a non-int value, including null, gives an empty
            // string.
            return value is int i ? $"{i + 1}." : "";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Converts a preview ContentText into the short badge-label shown above a code block.
    /// Empty string for non-code lines.
    /// </summary>
    public class CodeBlockLanguageLabelConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var result = CodeBlockParser.TryParse(value as string);
            // Non-code text yields an empty label; for code, CodeBlockParser.DisplayLabel formats
            // the parsed language.
            if (!result.IsCode) return "";
            return CodeBlockParser.DisplayLabel(result.Language);
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Converts a local image file path into a decoded 80px-wide BitmapImage.
    /// Returns DependencyProperty.UnsetValue when the path is empty, the file is missing
    /// or decoding fails.
    /// </summary>
    public class LocalFileToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // The path is checked first, so a missing file returns UnsetValue before any bitmap is
            // built.
            if (value is not string path || string.IsNullOrEmpty(path) || !File.Exists(path))
                return DependencyProperty.UnsetValue;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // UriKind.Absolute makes a relative path throw, and the catch turns that into
                // UnsetValue.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // Only the width is set, so the height scales to keep the aspect ratio and the
                // image is decoded at thumbnail size instead of full size.
                bmp.DecodePixelWidth = 80;
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards and decode errors are raised inside this try.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Returns a Thickness with a top inset for the first content item and a bottom
    /// inset for the last item of the list. Inputs: [0] = item, [1] = owner list,
    /// [3] and [4] = optional toggles; when either is true the leading date divider
    /// counts as hidden.
    /// </summary>
    public class LastItemBottomInsetConverter : IMultiValueConverter
    {
        private const double BottomInset = 12;
        private const int FirstOtherTopInset = 14;

        /// <summary>
        /// Returns 14 only for the first non-divider item, compared by reference; a visible leading
        /// DateDividerItem takes the top itself. Example: in [divider, A, B], A gets 0 with the
        /// divider visible and 14 with it hidden; in [A, B], A gets 14. The list must be non-empty.
        /// </summary>
        internal static int FirstItemTop(IList list, object item, bool dividerVisible)
        {
            int idx = 0;
            if (list[0] is DateDividerItem)
            {
                if (dividerVisible) return 0;
                idx = 1; // divider hidden → first top inset goes to the next item
            }
            // A list holding only a hidden divider has no next item, so idx reaches Count and the
            // result is 0.
            if (idx >= list.Count || !ReferenceEquals(list[idx], item)) return 0;
            return FirstOtherTopInset;
        }

        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // A null, non-list or empty owner list gives a zero Thickness, which also keeps the
            // list[0] read in FirstItemTop in range.
            if (values[1] is not IList list || list.Count == 0)
                return new Thickness(0);
            // When the toggles are not bound, the divider counts as visible.
            bool dividerVisible = values.Length <= 4 || !(values[3] is true || values[4] is true);
            int top = FirstItemTop(list, values[0], dividerVisible);
            // This check also uses reference identity, so an equal but distinct object in last
            // place gets no bottom inset; a one-item list without a divider gets both insets.
            int bottom = ReferenceEquals(list[list.Count - 1], values[0])
                ? (int)BottomInset : 0;
            return new Thickness(0, top, 0, bottom);
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Multi-converter: hides the delete button when the count is 1 and the text is empty.
    /// Inputs: [0] = ContentText, [1] = count (defaults to 1).
    /// </summary>
    public class TodoDeleteBtnVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var text = values[0] as string ?? "";
            // The second value is the bound count; when it is missing or not an int it defaults to
            // 1.
            var index = values[1] is int i ? i : 1;
            // Hidden rather than Collapsed keeps the button's layout space. Example: count 1 with
            // text "" hides it, while count 1 with "a" or count 2 with "" shows it.
            return index == 1 && text.Length == 0 ? Visibility.Hidden : Visibility.Visible;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TimerBlockVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            TimerBlockParser.TryParse(value as string).IsTimer ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TimerBubbleTextMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Non-timer text gives an empty string, so only timer bubbles show countdown text.
            var parse = TimerBlockParser.TryParse(values[0] as string);
            if (!parse.IsTimer) return "";

            var remainingText = values[1] as string ?? "";
            var display = values[2] is TimeSpan d ? d : TimeSpan.Zero;
            // A zero display never counts as active, and a bubble whose parsed duration differs
            // from the display value stays idle.
            var active = display > TimeSpan.Zero && display == parse.Duration;
            
            if (active && remainingText.Length > 0)
            {
                return remainingText;
            }
            // When idle, or when active with no remaining text yet, the bubble shows its full
            // duration as formatted by TimerBlockParser.DisplayText.
            return TimerBlockParser.DisplayText(parse.Duration);
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TimerBubbleRatioMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var parse = TimerBlockParser.TryParse(values[0] as string);
            if (!parse.IsTimer) return 0.0;

            double ratio = values[1] is double d ? d : 0.0;
            var display = values[2] is TimeSpan a ? a : TimeSpan.Zero;
            var active = display > TimeSpan.Zero && display == parse.Duration;
            // Idle and non-timer bubbles report 0.0, and a missing or non-double ratio also
            // becomes 0.0; only the matching active bubble passes the ratio through.
            return active ? ratio : 0.0;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TimerBubbleActiveVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Unlike the code-block converter, "inverse" must match exactly, case included.
            var inverse = p is string s && s == "inverse";
            var parse = TimerBlockParser.TryParse(values[0] as string);
            // For non-timer text the inverse side shows and the normal side collapses, as for a
            // timer that is not active.
            if (!parse.IsTimer) return inverse ? Visibility.Visible : Visibility.Collapsed;

            var display = values[1] is TimeSpan a ? a : TimeSpan.Zero;
            var running = values[2] is bool b && b;
            // This test needs the running flag and a matching duration but not a positive display;
            // a false running flag always makes the bubble inactive here.
            var activeForRun = running && display == parse.Duration;
            bool show = inverse ? !activeForRun : activeForRun;
            return show ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TimerBubbleStartTextMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var parse = TimerBlockParser.TryParse(values[0] as string);
            if (!parse.IsTimer) return "시작";

            var display = values[1] is TimeSpan a ? a : TimeSpan.Zero;
            var running = values[2] is bool b && b;
            var active = display > TimeSpan.Zero && display == parse.Duration;
            // The second label is returned only when the timer is not running and the display
            // matches this bubble's positive duration; otherwise the first label is returned.
            return running || !active ? "시작" : "재시작";
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class PausedToTextConverter : IValueConverter
    {
        /// <summary>
        /// True gives the first label, while false, null or any non-bool value gives the second.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is bool b && b ? "재개" : "일시정지";
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class PausedToIconConverter : IValueConverter
    {
        /// <summary>
        /// Both geometries are parsed once and shared by every instance and binding.
        /// </summary>
        private static readonly Geometry _pause = Geometry.Parse("M6 4 H9 V20 H6 Z M15 4 H18 V20 H15 Z");
        private static readonly Geometry _play  = Geometry.Parse("M7 4 L7 20 L19 12 Z");

        /// <summary>
        /// True selects _play, while false, null or any non-bool value selects _pause.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is bool b && b ? _play : _pause;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class FractionToDashConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Dash and gap lengths count in multiples of the stroke thickness; the 1000 gap
            // follows one dash whose length is set by the fraction.
            var dc = new DoubleCollection();
            double frac = value is double d ? d : 0;
            // The parameter must be a numeric string in invariant format. Example: value 0.25 with
            // parameter "100" gives a dash of 25 and then the 1000 gap, and a non-double value
            // gives a dash of 0.
            dc.Add(frac * double.Parse((string)p, CultureInfo.InvariantCulture));
            dc.Add(1000);
            return dc;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>Replaces ASCII => arrow with Unicode ⇒ for display only.</summary>
    public class ArrowTextConverter : IValueConverter
    {
        /// <summary>
        /// Every "=&gt;" occurrence is replaced; a non-string value, including null, is returned
        /// unchanged.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is string s ? s.Replace("=>", "\u21D2") : value;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }
}
