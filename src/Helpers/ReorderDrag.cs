/*
 * Drag to reorder rows of a list in place. The dragged row follows the pointer, the rows it passes
 * slide by its height to open its new slot, and on a committed finish persistAsync receives the
 * item with its new and old index among the entries. While suspended (the pointer is over another
 * drop target) the other rows close up again and the drop saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElneRo.Helpers;

public sealed class ReorderDrag<T> where T : class
{
    private readonly FrameworkElement _container;
    private readonly List<(T Item, FrameworkElement El, double Top, double Height)> _rows;
    private readonly FrameworkElement _sourcePanel;
    private readonly Func<T, int, int, Task> _persistAsync;
    private readonly bool _clampVertical;
    private readonly int _oldIndex;
    private readonly double _startY;
    private int _newIndex;
    private bool _suspended;

    public T Source { get; }

    private ReorderDrag(FrameworkElement container, List<(T, FrameworkElement, double, double)> rows, T source,
        FrameworkElement sourcePanel, Func<T, int, int, Task> persistAsync, bool clampVertical, int oldIndex, double startY)
    {
        _container = container;
        _rows = rows;
        Source = source;
        _sourcePanel = sourcePanel;
        _persistAsync = persistAsync;
        _clampVertical = clampVertical;
        _oldIndex = _newIndex = oldIndex;
        _startY = startY;
    }

    /// <summary>
    /// Null when the source is not among the realised entries or the list is not on screen.
    /// featherVertical keeps the dragged row inside the list's height; child panels are never
    /// measured on their own, since each entry's element stands for the whole row.
    /// </summary>
    public static ReorderDrag<T>? TryStart(FrameworkElement container, IEnumerable<(T, FrameworkElement)> entries,
        T source, FrameworkElement sourcePanel, Func<T, int, int, Task> persistAsync,
        bool featherVertical = false, bool ignoreChildPanels = false)
    {
        if (PresentationSource.FromVisual(container) == null) return null;
        var rows = new List<(T, FrameworkElement, double, double)>();
        foreach (var (item, el) in entries)
        {
            if (PresentationSource.FromVisual(el) == null) continue;
            var panel = ReferenceEquals(item, source) ? sourcePanel : el;
            var top = panel.TransformToAncestor(container).Transform(new Point(0, 0)).Y;
            rows.Add((item, panel, top, panel.ActualHeight));
        }
        var oldIndex = rows.FindIndex(r => ReferenceEquals(r.Item1, source));
        if (oldIndex < 0) return null;
        Panel.SetZIndex(sourcePanel, 1);
        return new ReorderDrag<T>(container, rows, source, sourcePanel, persistAsync, featherVertical,
            oldIndex, Mouse.GetPosition(container).Y);
    }

    public void Update(MouseEventArgs e)
    {
        var src = _rows[_oldIndex];
        var dy = e.GetPosition(_container).Y - _startY;
        if (_clampVertical)
            dy = Math.Clamp(dy, -src.Top, Math.Max(0, _container.ActualHeight - src.Top - src.Height));
        CrossDrag.ShiftY(_sourcePanel, dy);
        if (_suspended) return;
        var center = src.Top + dy + src.Height / 2;
        // The new slot is the number of other rows whose middle lies above the dragged row's middle.
        var others = _rows.Where((_, i) => i != _oldIndex).ToList();
        _newIndex = others.Count(r => r.Top + r.Height / 2 < center);
        ShiftOthers();
    }

    private void ShiftOthers()
    {
        var pitch = _rows[_oldIndex].Height;
        for (int i = 0; i < _rows.Count; i++)
        {
            if (i == _oldIndex) continue;
            double shift = _suspended ? 0
                : i > _oldIndex && i <= _newIndex ? -pitch
                : i < _oldIndex && i >= _newIndex ? pitch : 0;
            CrossDrag.ShiftY(_rows[i].El, shift);
        }
    }

    public void SetSuspended(bool suspended)
    {
        if (_suspended == suspended) return;
        _suspended = suspended;
        if (suspended) _newIndex = _oldIndex;
        ShiftOthers();
    }

    public async Task FinishAsync(bool commit)
    {
        foreach (var r in _rows) CrossDrag.ResetShiftY(r.El);
        Panel.SetZIndex(_sourcePanel, 0);
        if (commit && !_suspended && _newIndex != _oldIndex)
            await _persistAsync(Source, _newIndex, _oldIndex);
    }
}
