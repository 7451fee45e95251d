/*
 * Modal dialog that lets the user choose an icon geometry and an optional curated color, and
 * returns both only when confirmed. The constructor stores the starting selection, and on Loaded
 * the two UniformGrids are filled with bordered tiles built in code. Clicking a tile updates the
 * matching selection field and rebuilds that grid, which moves the highlight. Enter or the OK
 * button copies the selection into the Result properties and closes with DialogResult true. Show
 * turns that result into a nullable tuple.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElneRo.Views;

/// <summary>
/// Modal icon + color picker. Icons are XAML geometry resources; colors are the curated hex
/// strings that IconColors maps to theme-aware brushes.
/// </summary>
public partial class IconPickerDialog : Window
{
    // Tooltip label → XAML geometry resource key.
    private static readonly (string Label, string Key)[] _icons =
    [
        ("프로젝트", "IconBox"),
        ("폴더", "IconFolder"),
        ("도구함", "IconBoxOpen"),
        ("문서", "IconFileText"),
        ("할일", "IconListTodo"),
        ("별", "IconStar"),
        ("하트", "IconHeart"),
        ("불꽃", "IconFlame"),
        ("번개", "IconZap"),
        ("사이렌", "IconSiren"),
        ("SQL", "IconDatabase"),
        ("지구본", "IconGlobe"),
        ("AI", "IconSparkle"),
        ("보안", "IconLock"),
        ("열쇠", "IconKey"),
        ("사용자", "IconUserRound"),
        ("시계", "IconClock"),
        ("전구", "IconLightbulb"),
        ("이미지", "IconImage"),
        ("달러", "IconDollarSign"),
        ("위치", "IconMapPin"),
        ("자동차", "IconCar"),
        ("비행기", "IconPlane"),
        ("텐트", "IconTent"),
        ("수영", "IconSwim"),
    ];

    // Key=null means "no custom color".
    // 9 colors plus the default. Gray uses zinc-500 (#71717a).
    private static readonly (string Label, string? Key)[] _colorItems =
    [
        ("빨강", "#ef4444"),
        ("주황", "#f97316"),
        ("노랑", "#eab308"),
        ("초록", "#22c55e"),
        ("파랑", "#3b82f6"),
        ("남색", "#6366f1"),
        ("보라", "#a855f7"),
        ("검정", "#334155"),
        ("회색", "#71717a"),
        ("기본", null),
    ];

    // All valid custom hex strings — one per IconColors ramp (19 entries).
    public static readonly HashSet<string> ValidHexColors = new(StringComparer.OrdinalIgnoreCase)
    {
        "#ef4444", "#f97316", "#eab308", "#22c55e", "#3b82f6", "#6366f1", "#a855f7",
        "#f43f5e", "#f59e0b", "#84cc16", "#10b981", "#0d9488", "#06b6d4", "#0ea5e9",
        "#8b5cf6", "#d946ef", "#ec4899",
        "#334155", "#71717a",
    };

    /// <summary>
    /// Only meaningful after Commit; Show reads these only when ShowDialog returned true.
    /// </summary>
    public string? ResultIcon { get; private set; }
    public string? ResultColor { get; private set; }

    /// <summary>
    /// Working selection, changed by tile clicks and copied to the Result properties only by
    /// Commit; null color means the default "기본" entry.
    /// </summary>
    private string? _selectedIcon;
    private string? _selectedColor;

    private IconPickerDialog(string? currentIcon, string? currentColor, string subtitle)
    {
        InitializeComponent();
        _selectedIcon = currentIcon;
        _selectedColor = currentColor;
        KeyDown += OnKeyDown;
        // The grids are built in Loaded rather than the constructor so that theme resources
        // resolve through the window's tree and ActualWidth is available for sizing.
        Loaded += (_, _) =>
        {
            SubtitleText.Text = subtitle;
            BuildIconGrid();
            BuildColorGrid();
            // The synchronous call in BuildIconGrid can run before layout has given IconGrid a
            // width, so this second pass is queued at Loaded priority to run after layout.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, SyncIconTileHeights);
            // Grid cells are squares — re-fit when the grid's width changes
            IconGrid.SizeChanged += (_, _) => SyncIconTileHeights();
        };
    }

    /// <summary>
    /// The outer null means cancelled or closed; a confirmed result can still carry a null Color,
    /// which means no custom color.
    /// </summary>
    public static (string? Icon, string? Color)? Show(string? currentIcon, string? currentColor, string subtitle)
    {
        var dlg = new IconPickerDialog(currentIcon, currentColor, subtitle);
        var main = Application.Current.MainWindow;
        // Owner is set only when the main window is already loaded and is not this dialog, so the
        // dialog can still open when no usable main window exists.
        if (main is { IsLoaded: true } && main != dlg) dlg.Owner = main;
        // ShowDialog returns true only after Commit, because every other exit sets DialogResult to
        // false.
        if (dlg.ShowDialog() != true) return null;
        return (dlg.ResultIcon, dlg.ResultColor);
    }

    // ── Grid building ─────────────────────────────────────────────────

    private void BuildIconGrid()
    {
        IconGrid.Children.Clear();
        foreach (var (label, key) in _icons)
            IconGrid.Children.Add(MakeIconTile(label, key));
        SyncIconTileHeights();
    }

    /// <summary>
    /// Sizes every icon tile to a square matching the actual cell width of the grid.
    /// </summary>
    private void SyncIconTileHeights()
    {
        if (IconGrid.Columns <= 0 || IconGrid.ActualWidth <= 0) return;
        // With ActualWidth 350 and 5 columns, each cell is floor(70) - 4 = 66, leaving room for
        // the tile's 2-pixel margin on each side.
        var cell = Math.Floor(IconGrid.ActualWidth / IconGrid.Columns) - 4; // minus tile margin
        if (cell <= 0) return;
        foreach (FrameworkElement child in IconGrid.Children)
        {
            // Tiles already within half a pixel of the target are skipped, so a SizeChanged pass
            // that finds nothing to change leaves the children as they are.
            if (Math.Abs(child.Width - cell) < 0.5) continue; // no-op — avoids re-layout feedback
            child.Width = cell;
            child.Height = cell;
            child.HorizontalAlignment = HorizontalAlignment.Center;
        }
    }

    private void BuildColorGrid()
    {
        ColorGrid.Children.Clear();
        foreach (var (label, hex) in _colorItems)
            ColorGrid.Children.Add(MakeColorDot(label, hex));
    }

    /// <summary>
    /// Builds one icon tile: renders a Path using the Geometry from XAML resources,
    /// centered in the tile and scaled uniformly.
    /// </summary>
    private Border MakeIconTile(string label, string key)
    {
        // Brushes are looked up once per build and assigned as instances, so tile colors reflect
        // the resources in effect when the grid was last rebuilt.
        bool selected = key == _selectedIcon;

        var primaryBrush = R("PrimaryBrush");
        var primarySoftBrush = R("PrimarySoftBrush");
        var lineBrush = R("LineBrush");
        var textBrush = R("TextBrush");
        R("TextMutedBrush");
        var panelBrush = R("PanelBrush");
        var panelSoft = R("PanelSoftBrush");

        var outer = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            Margin = new Thickness(2),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1.5),
            Background = selected ? primarySoftBrush : panelBrush,
            BorderBrush = selected ? primaryBrush : lineBrush,
        };

        // Content: path centered in a StackPanel
        var iconPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // A key with no Geometry resource still produces a clickable tile, only without a drawn
        // icon.
        if (TryFindResource(key ?? "IconFolder") is Geometry geo)
        {
            iconPanel.Children.Add(new System.Windows.Shapes.Path
            {
                Data = geo,
                Width = key == "IconSparkle" ? 18 : 22,
                Height = key == "IconSparkle" ? 18 : 22,
                Stroke = selected ? primaryBrush : textBrush,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        outer.ToolTip = label;
        outer.Child = iconPanel;

        string capturedKey = key;
        // Rebuilding the whole grid recreates every tile with fresh selected flags, which is how
        // the highlight moves to the clicked tile.
        outer.MouseLeftButtonDown += (_, _) => { _selectedIcon = capturedKey; BuildIconGrid(); };
        // The hover tint applies only to tiles that are not selected, so the selected tile keeps
        // its PrimarySoftBrush background.
        outer.MouseEnter += (_, _) => { if (capturedKey != _selectedIcon) outer.Background = panelSoft; };
        outer.MouseLeave += (_, _) => { if (capturedKey != _selectedIcon) outer.Background = panelBrush; };

        return outer;
    }

    private Border MakeColorDot(string label, string? hex)
    {
        bool selected = hex == _selectedColor;

        var primaryBrush = R("PrimaryBrush");
        var lineBrush = R("LineBrush");
        var panelBrush = R("PanelBrush");
        var panelSoft = R("PanelSoftBrush");

        var swatch = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Background = IconColors.Brush(hex) ?? R("TextMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var outer = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(2),
            Cursor = Cursors.Hand,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(1.5),
            BorderBrush = selected ? primaryBrush : lineBrush,
            Background = selected ? R("PrimarySoftBrush") : panelBrush,
            ToolTip = label,
            Child = swatch,
        };

        string? capturedHex = hex;
        // Like icon tiles, a click stores the hex, or null for the default entry, and rebuilds the
        // color grid to move the highlight.
        outer.MouseLeftButtonDown += (_, _) => { _selectedColor = capturedHex; BuildColorGrid(); };
        outer.MouseEnter += (_, _) => { if (capturedHex != _selectedColor) outer.Background = panelSoft; };
        outer.MouseLeave += (_, _) => { if (capturedHex != _selectedColor) outer.Background = panelBrush; };

        return outer;
    }

    /// <summary>
    /// FindResource throws when the key is missing, so Gray is used only when the resource exists
    /// but is not a Brush.
    /// </summary>
    private Brush R(string key) => FindResource(key) as Brush ?? Brushes.Gray;

    private void Commit()
    {
        ResultIcon = _selectedIcon;
        ResultColor = _selectedColor;
        // Setting DialogResult on a window opened with ShowDialog also closes it.
        DialogResult = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // The OK button is declared with IsDefault False, so Enter is handled here and commits the
        // current selection.
        if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }

    /// <summary>
    /// The window has WindowStyle None and so no system title bar; mouse-down on the header is
    /// handed to WindowDrag.StartFromHeader.
    /// </summary>
    private void Header_DragMove(object sender, MouseButtonEventArgs e) => WindowDrag.StartFromHeader((FrameworkElement)sender, e);

    private void OkBtn_Click(object sender, RoutedEventArgs e) => Commit();
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// The close button and Cancel both end the dialog with false, so Show returns null for either.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
