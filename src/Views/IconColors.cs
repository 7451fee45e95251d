/*
 * Maps each of the 19 curated custom hex colors to one shared SolidColorBrush whose Color is
 * repainted in place, so every shape holding that brush follows theme changes without being
 * reassigned. The static constructor parses Ramps into _ramps, finding the curated hex in each
 * ramp through IconPickerDialog.ValidHexColors, and seeds each brush with that shade. Brush and
 * ApplyStroke hand out those same instances. ApplyTheme later moves each ramp's shade away from
 * the curated one until its contrast against the theme surfaces is high enough, computed through
 * Contrast, Luminance and Linear.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElneRo.Views;

/// <summary>
/// Theme-aware custom icon colors. Each curated hex ships 6 shades ordered lightest -> darkest.
/// When the theme changes, the shared brush for each hex is repainted with a shade that is
/// readable on the new surfaces, so every icon using that brush follows along. The picker grid
/// and the controls use the same brush instance.
/// </summary>
public static class IconColors
{
    /// <summary>
    /// Ratios run from 1 for equal luminance up to 21 for black against white, so 3 sits near the
    /// low end of that scale.
    /// </summary>
    private const double MinContrast = 3; // WCAG 2.x non-text / large-text ratio — icon glyphs are graphics

    /// <summary>Near-black tone; replaced by the text color in dark mode.</summary>
    private const string Black = "#334155";

    /// <summary>6 shades per curated hex, lightest → darkest; exactly one of them is the curated hex.</summary>
    private static readonly string[] Ramps =
    [
        "#fca5a5 #f87171 #ef4444 #dc2626 #b91c1c #991b1b", // 빨강  Red
        "#fda4af #fb7185 #f43f5e #e11d48 #be123c #9f1239", // 장미  Rose
        "#fdba74 #fb923c #f97316 #ea580c #c2410c #9a3412", // 주황  Orange
        "#fcd34d #fbbf24 #f59e0b #d97706 #b45309 #92400e", // 호박  Amber
        "#fde047 #facc15 #eab308 #ca8a04 #a16207 #854d0e", // 노랑  Yellow
        "#bef264 #a3e635 #84cc16 #65a30d #4d7c0f #3f6212", // 라임  Lime
        "#86efac #4ade80 #22c55e #16a34a #15803d #166534", // 초록  Green
        "#6ee7b7 #34d399 #10b981 #059669 #047857 #065f46", // 에메랄드 Emerald
        "#5eead4 #2dd4bf #14b8a6 #0d9488 #0f766e #115e59", // 틸  Teal
        "#67e8f9 #22d3ee #06b6d4 #0891b2 #0e7490 #155e75", // 시안  Cyan
        "#7dd3fc #38bdf8 #0ea5e9 #0284c7 #0369a1 #075985", // 하늘  Sky
        "#93c5fd #60a5fa #3b82f6 #2563eb #1d4ed8 #1e40af", // 파랑  Blue
        "#a5b4fc #818cf8 #6366f1 #4f46e5 #4338ca #3730a3", // 남색  Indigo
        "#c4b5fd #a78bfa #8b5cf6 #7c3aed #6d28d9 #5b21b6", // 보라  Violet
        "#d8b4fe #c084fc #a855f7 #9333ea #7e22ce #6b21a8", // 자주  Purple
        "#f0abfc #e879f9 #d946ef #c026d3 #a21caf #86198f", // 푸크시아 Fuchsia
        "#f9a8d4 #f472b6 #ec4899 #db2777 #be185d #9d174d", // 핑크  Pink
        "#cbd5e1 #94a3b8 #64748b #475569 #334155 #1e293b", // 검정  Black (slate)
        "#d4d4d8 #a1a1aa #71717a #52525b #3f3f46 #27272a", // 회색  Gray (zinc)
    ];

    /// <summary>
    /// Keyed by curated hex; Base is the index of that hex within Tones, for example 2 for
    /// "#ef4444" in the red ramp.
    /// </summary>
    private static readonly Dictionary<string, (Color[] Tones, int Base)> _ramps =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One brush per curated hex, created once and only ever recolored, never replaced, so shapes
    /// already holding it keep following the theme.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> _brushes =
        new(StringComparer.OrdinalIgnoreCase);

    static IconColors()
    {
        foreach (var ramp in Ramps)
        {
            var parts = ramp.Split(' ');
            // Single throws when a ramp contains zero or two or more valid hexes, which surfaces
            // as a type-initialization failure on the first use of IconColors.
            var hex = parts.Single(IconPickerDialog.ValidHexColors.Contains); // exactly one per ramp — fail here, not at first use
            var tones = parts.Select(h => (Color)ColorConverter.ConvertFromString(h)).ToArray();
            var baseIndex = Array.IndexOf(parts, hex);
            _ramps[hex] = (tones, baseIndex);
            _brushes[hex] = new SolidColorBrush(tones[baseIndex]);
        }
    }

    /// <summary>The stable theme-aware brush for a stored custom hex, or null if `hex` isn't one of the
    /// curated 19. Same instance every call so assigned icons share the repaint.</summary>
    public static SolidColorBrush? Brush(string? hex) =>
        hex != null && _brushes.TryGetValue(hex, out var brush) ? brush : null;

    /// <summary>Assign the icon's stroke to its stored custom hex — theme-aware brush when the hex is
    /// curated, else a resource reference to <paramref name="fallbackKey"/>.</summary>
    public static void ApplyStroke(Shape icon, string? hex, string fallbackKey = "TextMutedBrush")
    {
        var brush = Brush(hex);
        if (brush != null) icon.Stroke = brush;
        else icon.SetResourceReference(Shape.StrokeProperty, fallbackKey);
    }

    /// <summary>
    /// Re-pick each ramp's shade for the current theme: starting at the curated hex, step toward
    /// darker shades (light theme) or lighter shades (dark theme) until the shade reaches
    /// MinContrast against every given surface, or the ramp runs out. In dark mode the Black hex
    /// takes the text color instead.
    /// </summary>
    public static void ApplyTheme(bool isDark, Color text, params Color[] surfaces)
    {
        // Light themes step toward higher indexes (darker shades) and dark themes toward lower
        // indexes (lighter shades).
        var dir = isDark ? -1 : 1;
        foreach (var (hex, (tones, baseIndex)) in _ramps)
        {
            var i = baseIndex;
            // The bounds check stops at either end of the ramp, so the last shade is kept even
            // when it still falls short of MinContrast.
            while (WorstContrast(tones[i], surfaces) < MinContrast && i + dir >= 0 && i + dir < tones.Length)
                i += dir;
            // Assigning Color mutates the shared brush, so every icon and picker swatch using this
            // hex repaints at once.
            _brushes[hex].Color = isDark && hex == Black ? text : tones[i];
        }
    }

    /// <summary>
    /// Taking the minimum makes a shade pass only if it clears every surface; with no surfaces Min
    /// throws InvalidOperationException.
    /// </summary>
    private static double WorstContrast(Color c, Color[] surfaces) =>
        surfaces.Min(s => Contrast(c, s));

    private static double Contrast(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The 0.05 offset keeps the ratio finite for pure black: white against black gives (1 +
        // 0.05) / (0 + 0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    // WCAG 2.1 relative luminance.
    private static double Luminance(Color c) =>
        0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    private static double Linear(byte v)
    {
        var x = v / 255.0;
        // Undoes the sRGB gamma: 0 maps to 0, 255 maps to 1, and small values below the 0.04045
        // knee use the linear segment.
        return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
    }
}
