/*
 * Rebuilds this TextBlock's inlines as a breadcrumb whenever Parts or RoomTitle changes. Each part
 * becomes an icon container followed by a name run, a chevron goes between items, and a non-empty
 * title comes last. Styles, icon data and brushes are set as resource references, so they follow
 * later resource changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ElneRo.ViewModels;

namespace ElneRo.Views;

/// <summary>
/// Inline breadcrumb of a room's header path: icon + name segments
/// separated by the chevron-right icon, followed by the current title.
/// </summary>
public sealed class RoomPathText : TextBlock
{
    /// <summary>
    /// Both properties share OnPathChanged, so setting either one rebuilds the whole breadcrumb
    /// from the current values of both.
    /// </summary>
    public static readonly DependencyProperty PartsProperty =
        DependencyProperty.Register(nameof(Parts), typeof(IEnumerable<MainViewModel.HeaderPart>),
            typeof(RoomPathText), new PropertyMetadata(null, OnPathChanged));

    public static readonly DependencyProperty RoomTitleProperty =
        DependencyProperty.Register(nameof(RoomTitle), typeof(string),
            typeof(RoomPathText), new PropertyMetadata(null, OnPathChanged));

    public IEnumerable<MainViewModel.HeaderPart> Parts
    {
        get => (IEnumerable<MainViewModel.HeaderPart>)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    public string? RoomTitle
    {
        get => (string?)GetValue(RoomTitleProperty);
        set => SetValue(RoomTitleProperty, value);
    }

    /// <summary>
    /// A new Path is built for each call because a UI element can have only one parent, so every
    /// chevron needs its own instance.
    /// </summary>
    private static InlineUIContainer CreateSeparator()
    {
        var path = new Path
        {
            Width = 6,
            Height = 10,
            Opacity = 0.6,
            Margin = new Thickness(11, 0, 11, 0)
        };
        path.SetResourceReference(StyleProperty, "LucideIcon");
        path.SetResourceReference(Path.DataProperty, "IconChevronRight");
        path.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
        return new InlineUIContainer(path) { BaselineAlignment = BaselineAlignment.Center };
    }

    private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var block = (RoomPathText)d;
        var inlines = block.Inlines;
        // Clearing first makes each rebuild replace the old content instead of appending to it.
        inlines.Clear();

        foreach (var part in block.Parts ?? [])
        {
            // A separator goes in only once something is already present. For example, two parts
            // and a title give: icon, name, chevron, icon, name, chevron, title.
            if (inlines.Count > 0) inlines.Add(CreateSeparator());
            var icon = new Path
            {
                Data = SidebarView.SidebarIcon(
                    string.IsNullOrEmpty(part.Icon) ? part.DefaultIcon : part.Icon, part.DefaultIcon),
                Width = 13,
                Height = 13,
                Margin = new Thickness(0, 0, 5, 0)
            };
            icon.SetResourceReference(StyleProperty, "LucideIcon");
            IconColors.ApplyStroke(icon, SidebarView.SanitizeColor(part.Color), "TextMutedBrush");
            inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            inlines.Add(new Run(part.Name));
        }

        var title = block.RoomTitle;
        if (!string.IsNullOrEmpty(title))
        {
            // Without parts, the title shows with no leading chevron. An empty title adds nothing,
            // so the breadcrumb never ends in a chevron.
            if (inlines.Count > 0) inlines.Add(CreateSeparator());
            var run = new Run(title);
            // Only the title gets TextBrush; part names keep the block's own foreground.
            run.SetResourceReference(ForegroundProperty, "TextBrush");
            inlines.Add(run);
        }
    }
}
