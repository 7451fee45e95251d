/*
 * Shared pieces of the drags that cross lists and windows: where the cursor is (read from the
 * system, so it is right even over another window or while the mouse is captured), which named
 * Button or Border lies under it, one drop-target highlight at a time, and the vertical shifts and
 * height animation that open a gap in a list.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElneRo.Helpers;

public static class CrossDrag
{
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);

    private static FrameworkElement? _highlighted;

    /// <summary>The cursor in screen pixels, or null when the system cannot tell.</summary>
    public static Point? ScreenCursor() => GetCursorPos(out var p) ? new Point(p.X, p.Y) : null;

    /// <summary>The cursor in the element's coordinates, or null when it has no place on screen.</summary>
    public static Point? CursorPointIn(FrameworkElement el)
    {
        var s = ScreenCursor();
        if (s == null || PresentationSource.FromVisual(el) == null) return null;
        try { return el.PointFromScreen(s.Value); } catch { return null; }
    }

    /// <summary>The cursor's height in the element, NaN when unknown.</summary>
    public static double CursorYIn(FrameworkElement el) => CursorPointIn(el)?.Y ?? double.NaN;

    public static bool CursorOver(FrameworkElement el) =>
        CursorPointIn(el) is { } p && p.X >= 0 && p.Y >= 0 && p.X < el.ActualWidth && p.Y < el.ActualHeight;

    private static T? ElementUnderCursor<T>(Window? window, string[] names) where T : FrameworkElement
    {
        if (window == null || CursorPointIn(window) is not { } p) return null;
        T? found = null;
        VisualTreeHelper.HitTest(window, null, r =>
        {
            for (var d = r.VisualHit; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is T t && names.Contains(t.Name)) { found = t; return HitTestResultBehavior.Stop; }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(p));
        return found;
    }

    public static Button? ButtonUnderCursor(Window window, params string[] names) => ElementUnderCursor<Button>(window, names);

    public static Border? BorderUnderCursor(Window? window, string[] names) => ElementUnderCursor<Border>(window, names);

    /// <summary>Rings the element with SelectionRingBrush, clearing the previous highlight.</summary>
    public static void Highlight(FrameworkElement? el)
    {
        if (ReferenceEquals(el, _highlighted)) return;
        ClearHighlight();
        if (el == null) return;
        _highlighted = el;
        switch (el)
        {
            case Border b: b.SetResourceReference(Border.BorderBrushProperty, "SelectionRingBrush"); break;
            case Control c: c.SetResourceReference(Control.BorderBrushProperty, "SelectionRingBrush"); break;
        }
    }

    public static void ClearHighlight()
    {
        switch (_highlighted)
        {
            case Border b: b.ClearValue(Border.BorderBrushProperty); break;
            case Control c: c.ClearValue(Control.BorderBrushProperty); break;
        }
        _highlighted = null;
    }

    private static TranslateTransform Translate(UIElement el)
    {
        if (el.RenderTransform is TranslateTransform t && !t.IsFrozen) return t;
        var n = new TranslateTransform();
        el.RenderTransform = n;
        return n;
    }

    public static void ShiftY(UIElement el, double y)
    {
        var t = Translate(el);
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase() });
    }

    public static void ResetShiftY(UIElement el)
    {
        if (el.RenderTransform is not TranslateTransform t) return;
        t.BeginAnimation(TranslateTransform.YProperty, null);
        t.Y = 0;
    }

    public static void AnimateMinHeight(FrameworkElement el, double from, double to) =>
        el.BeginAnimation(FrameworkElement.MinHeightProperty,
            new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase() });
}
