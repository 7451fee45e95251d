/*
 * Drives a modal search overlay. Open records the focused element, clears the query, starts a
 * view-model session, sizes the card and animates it in; Close reverses these steps and can hand
 * focus back. Typed text reaches the view model through a 180 ms debounce timer, and FlushSearch
 * cuts that wait short before navigation keys so they act on the current text. HandleKey takes key
 * events from outside the control and returns false when the TextBox should handle the key itself.
 * View-model property changes trigger layout, hint and scroll updates here. The file also holds a
 * template selector for header rows, an attached highlighter for query matches, and an ancestor
 * lookup over the element trees.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ElneRo.Models;
using ElneRo.ViewModels;

namespace ElneRo.Views;

public partial class GlobalSearchView : UserControl
{
    /// <summary>
    /// Casts DataContext directly, so members using Vm throw if the DataContext is another type;
    /// Fit and the hint updaters pattern-match and return quietly instead.
    /// </summary>
    private GlobalSearchViewModel Vm => (GlobalSearchViewModel)DataContext;
    /// <summary>
    /// Created lazily on the first non-empty edit and reused afterwards; it is null until then,
    /// hence the null-conditional Stop calls.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _searchDebounce;
    /// <summary>
    /// Raised only while SetSearchText writes SearchBox.Text, so the TextChanged handler neither
    /// leaves preview mode nor restarts the debounce for that write.
    /// </summary>
    private bool _suppressTextChanged;
    /// <summary>
    /// Element focused when Open ran; Close returns focus to it only when asked and only if it is
    /// still visible, then clears it.
    /// </summary>
    private IInputElement _restoreFocus;

    // ---------- lifecycle ----------
    public GlobalSearchView()
    {
        InitializeComponent();
        // Recomputes the card layout on resize, but only while the overlay is shown.
        SizeChanged += (_, _) => { if (IsVisible) Fit(); };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not GlobalSearchViewModel vm) return;
            vm.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(GlobalSearchViewModel.ActiveFilter):
                        UpdatePrefixHints();
                        break;
                    case nameof(GlobalSearchViewModel.IsPreviewVisible):
                        Fit();
                        UpdatePreviewHint();
                        break;
                    case nameof(GlobalSearchViewModel.SelectedIndex):
                        ScrollToSelected();
                        break;
                    case nameof(GlobalSearchViewModel.PreviewSelectedIndex):
                        // Preview items are brought into view only during preview selection;
                        // ContainerFromIndex yields null for an unrealized item, and the pattern
                        // match then skips the scroll.
                        if (vm.IsPreviewSelecting &&
                            PreviewList.ItemContainerGenerator.ContainerFromIndex(vm.PreviewSelectedIndex) is FrameworkElement ce)
                            ce.BringIntoView();
                        break;
                }
            };
            // positioning needs the item's actual position, so it runs after layout
            vm.PreviewScrollRequested += idx =>
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => ScrollPreviewTo(idx)));
        };
    }

    public void Open()
    {
        // Read before the search box takes focus, so it still names the element to return to.
        _restoreFocus = Keyboard.FocusedElement;
        SetSearchText("");
        Visibility = Visibility.Visible;

        Vm.BeginSession();
        Fit();
        UpdatePrefixHints();
        UpdatePreviewHint();
        PlayOpenAnimation();
        // Focus is queued at Input priority so it runs after the visibility change has been
        // processed; a collapsed TextBox cannot take keyboard focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            (Func<IInputElement>)(() => Keyboard.Focus(SearchBox)));
    }

    public void Close() => Close(restoreFocus: true);

    private void Close(bool restoreFocus)
    {
        // A second Close returns here, so EndSession runs once per Open.
        if (Visibility != Visibility.Visible) return;
        // Stops a pending tick so typed text is not pushed into the view model after the session
        // has ended.
        _searchDebounce?.Stop();
        Visibility = Visibility.Collapsed;
        Vm.EndSession();
        SetSearchText("");
        // ExecuteAndClose and the preview Enter path pass false, so focus is handed back only for
        // Escape, the Esc button and backdrop clicks.
        if (restoreFocus && _restoreFocus is UIElement u && u.IsVisible) Keyboard.Focus(u);
        _restoreFocus = null;
    }

    // ---------- key routing ----------
    public bool HandleKey(KeyEventArgs e)
    {
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // In preview-selection mode the listed keys act on preview items; Right is swallowed, and
        // other keys such as Tab or Escape fall through to the general switch below.
        if (Vm.IsPreviewSelecting)
        {
            switch (e.Key)
            {
                case Key.Down: Vm.MovePreviewBy(1); return true;
                case Key.Up: Vm.MovePreviewBy(-1); return true;
                case Key.PageDown: Vm.MovePreviewBy(5); return true;
                case Key.PageUp: Vm.MovePreviewBy(-5); return true;
                case Key.Left: Vm.LeavePreview(); return true;
                case Key.Right: return true; // consume
                case Key.Enter:
                    if (Vm.ExecutePreviewSelected()) Close(restoreFocus: false);
                    return true;
            }
        }

        switch (e.Key)
        {
            case Key.Right:
                // Right enters the preview only with the caret at the end and no selection;
                // otherwise it breaks out, returns false and the TextBox moves the caret as usual.
                if (SearchBox.CaretIndex == SearchBox.Text.Length && SearchBox.SelectionLength == 0)
                {
                    FlushSearch();
                    return Vm.EnterPreview();
                }
                break;
            // Each move first flushes the pending search so the index applies to results for the
            // text actually typed.
            case Key.Down: FlushSearch(); Vm.MoveBy(1); return true;
            case Key.Up: FlushSearch(); Vm.MoveBy(-1); return true;
            case Key.PageDown: FlushSearch(); Vm.MoveBy(5); return true;
            case Key.PageUp: FlushSearch(); Vm.MoveBy(-5); return true;
            // Shift+Enter passes alt as true; a plain Enter passes false.
            case Key.Enter: FlushSearch(); ExecuteAndClose(alt: shift); return true;
            // Only flips the flag; the resulting IsPreviewVisible change runs Fit and
            // UpdatePreviewHint through the PropertyChanged handler.
            case Key.Tab: Vm.IsPreviewVisible = !Vm.IsPreviewVisible; return true;
            case Key.Escape: Close(); return true;
        }
        return false; // default TextBox input
    }

    /// <summary>Execute selection → close (unless failed; then refocus SearchBox).</summary>
    public void ExecuteAndClose(bool alt = false)
    {
        // On failure the overlay stays open and focus goes back to the search box so the user can
        // keep typing.
        if (Vm.ExecuteSelected(alt)) Close(restoreFocus: false);
        else Keyboard.Focus(SearchBox); // keep results open on failure
    }

    // ---------- scrolling ----------
    private void ScrollToSelected()
    {
        int i = Vm.SelectedIndex;
        if (i is < 0 || i >= ResultList.Items.Count) return;
        // When the selected item sits right under a section header, the header is scrolled in
        // first so it stays visible: with Results [Header, A, B], selecting index 1 shows index 0,
        // then A.
        if (i > 0 && Vm.Results[i - 1].Kind == SearchResultKind.SectionHeader)
            ResultList.ScrollIntoView(ResultList.Items[i - 1]);
        ResultList.ScrollIntoView(ResultList.Items[i]);
    }

    private void ScrollPreviewTo(int idx)
    {
        if (idx < 0 || idx >= PreviewList.Items.Count) return;
        // The first and last items snap to the ends; other items go about a third down the
        // viewport: an item at Y=600 with a 300-high viewport gives offset 600-100=500.
        if (idx == PreviewList.Items.Count - 1) { PreviewScroll.ScrollToBottom(); return; }
        if (idx == 0) { PreviewScroll.ScrollToTop(); return; }
        // Needs a realized container and the item's laid-out position, which is why the caller
        // queues this at Loaded priority.
        if (PreviewList.ItemContainerGenerator.ContainerFromIndex(idx) is not FrameworkElement fe) return;
        var pt = fe.TransformToAncestor(PreviewList).Transform(new Point(0, 0));
        PreviewScroll.ScrollToVerticalOffset(Math.Max(0, pt.Y - PreviewScroll.ViewportHeight / 3));
    }

    // ---------- layout (elastic + two-state) ----------
    private void Fit()
    {
        // ActualWidth and ActualHeight are 0 before the first layout pass, so nothing is sized
        // until then.
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0 || DataContext is not GlobalSearchViewModel vm) return;

        bool preview = vm.IsPreviewVisible;
        // Card width is w-32, capped at 1000 with preview or 600 without, and never below 320:
        // w=800 with preview gives 768; w=300 gives 268, raised to 320.
        double cardW = Math.Max(320, Math.Min(preview ? 1000 : 600, w - 32));
        CardHost.Width = cardW;
        // Body height is 58% of the control height clamped to 200..500: h=1000 gives 580, cut to
        // 500.
        BodyArea.Height = Math.Clamp(h * 0.58, 200, 500);

        if (preview)
        {
            // Results column is 56% of the card, floored and capped at 540, and the preview takes
            // the rest: 768 gives floor(430.08)=430; 1000 gives 560, cut to 540.
            ResultsCol.Width = new GridLength(Math.Min(540, Math.Floor(cardW * 0.56)));
            PreviewCol.Width = new GridLength(1, GridUnitType.Star);
            PreviewPane.Visibility = Visibility.Visible;
        }
        else
        {
            ResultsCol.Width = new GridLength(1, GridUnitType.Star);
            PreviewCol.Width = new GridLength(0);
            PreviewPane.Visibility = Visibility.Collapsed;
        }
    }

    // ---------- open animation ----------
    private void PlayOpenAnimation()
    {
        var d = new Duration(TimeSpan.FromMilliseconds(180));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The backdrop fades in linearly, while the card fades and grows from 96% to full size
        // with ease-out curves; all run for 180 ms.
        Overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, d));
        CardHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, d) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, d) { EasingFunction = ease });
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, d) { EasingFunction = ease });
    }

    // ---------- prefix hints ----------
    private void UpdatePrefixHints()
    {
        if (DataContext is not GlobalSearchViewModel vm) return;
        // Tag holds "active" only on the button whose filter is current and null on the other, so
        // at most one carries the marker.
        TagHintBtn.Tag = vm.ActiveFilter == SearchFilter.Tag ? "active" : null;
        MemoHintBtn.Tag = vm.ActiveFilter == SearchFilter.Chat ? "active" : null;
    }

    private void UpdatePreviewHint()
    {
        if (DataContext is not GlobalSearchViewModel vm) return;
        // The button label switches between two fixed strings by whether the preview is visible.
        PreviewHintText.Text = vm.IsPreviewVisible ? "미리보기 숨기기" : "미리보기 보기";
    }

    // ---------- search input / debounce ----------
    private void SetSearchText(string text)
    {
        // Stops a pending tick so older typed text cannot overwrite the value set here.
        _searchDebounce?.Stop();
        _suppressTextChanged = true;
        SearchBox.Text = text;
        SearchBox.CaretIndex = text.Length;
        _suppressTextChanged = false;
        Vm.SearchText = text; // session reset path — immediate search
    }

    private void FlushSearch()
    {
        // Acts only while a debounce is pending; an idle timer means the view model already holds
        // the box text.
        if (_searchDebounce is { IsEnabled: true })
        {
            _searchDebounce.Stop();
            Vm.SearchText = SearchBox.Text;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged) return;
        // Any user edit leaves preview selection, so arrow keys go back to the results list.
        Vm.LeavePreview();
        // Clearing the box bypasses the debounce and resets results at once.
        if (string.IsNullOrEmpty(SearchBox.Text))
        {
            _searchDebounce?.Stop();
            Vm.SearchText = ""; // immediate reset
            return;
        }
        // Stop then Start restarts the 180 ms wait, so typing "abc" quickly triggers one search
        // for "abc", 180 ms after the last key.
        _searchDebounce ??= CreateSearchDebounce(); // Wpf timer (Forms WPF ambiguity)
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateSearchDebounce()
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // The tick stops its timer so it fires once per burst, and reads the box text at that
        // moment rather than at the last keystroke.
        t.Tick += (_, _) => { t.Stop(); Vm.SearchText = SearchBox.Text; };
        return t;
    }

    private void ApplyPrefix(char prefix)
    {
        // The view model builds the new query from the current text and the prefix; SetSearchText
        // applies it at once, skipping the debounce.
        SetSearchText(Vm.ApplyPrefix(SearchBox.Text, prefix));
        Keyboard.Focus(SearchBox);
    }

    private void TagHint_Click(object sender, RoutedEventArgs e) => ApplyPrefix('#');
    private void MemoHint_Click(object sender, RoutedEventArgs e) => ApplyPrefix('/');
    private void CloseHint_Click(object sender, RoutedEventArgs e) => Close();

    private void PreviewHint_Click(object sender, RoutedEventArgs e)
    {
        Vm.IsPreviewVisible = !Vm.IsPreviewVisible;
        Keyboard.Focus(SearchBox);
    }

    // ---------- mouse ----------
    private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the Overlay itself only when the backdrop is hit; clicks inside the
        // card have a descendant as source and leave the overlay open.
        if (ReferenceEquals(e.OriginalSource, Overlay)) Close(); // card click is handled separately (bubble + refocus)
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is queued so it returns to the search box after the clicked element has finished
        // handling the mouse-down.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            (Func<IInputElement>)(() => Keyboard.Focus(SearchBox)));
    }

    // resolve the item from the event's source element instead of relying on hover/selection state
    private static SearchResultItem ItemAt(MouseButtonEventArgs e)
    {
        // Climbs from the hit element to its ListBoxItem and reads the result from its
        // DataContext; header rows and clicks outside items give null, and the handlers then
        // return without marking the event handled.
        DependencyObject o = e.OriginalSource as DependencyObject;
        return (o?.FindAncestorOrSelf<ListBoxItem>() is FrameworkElement
            {
                DataContext: SearchResultItem item
            } && item.Kind != SearchResultKind.SectionHeader)
            ? item
            : null;
    }

    /// <summary>Directly assign the selection index in the view model.</summary>
    private void Select(SearchResultItem item) => Vm.SelectedIndex = Vm.Results.IndexOf(item);

    private void ResultList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ItemAt(e) is not { } item) return;
        e.Handled = true; // keep ListBox's own capture/selection from breaking the mouse-up
        Select(item);
    }

    private void ResultList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ItemAt(e) is not { } item) return;
        e.Handled = true;
        Select(item);
        // Selection is set again on release, so the item under the pointer at mouse-up is the one
        // executed.
        ExecuteAndClose(alt: (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    private void ResultList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ItemAt(e) is not { } item) return;
        // Right-click only moves the selection; nothing is executed.
        e.Handled = true;
        Select(item);
    }
}

// ---------------------------------------------------------------------------
public class SearchItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate ItemTemplate { get; set; }
    public DataTemplate HeaderTemplate { get; set; }

    /// <summary>
    /// Header rows get HeaderTemplate; everything else, including objects that are not
    /// SearchResultItem, gets ItemTemplate.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container) =>
        item is SearchResultItem { Kind: SearchResultKind.SectionHeader } ? HeaderTemplate : ItemTemplate;
}

/// <summary>Tokenizes the full text by query and gives matching parts bold + Primary color.</summary>
public static class TextHighlight
{
    /// <summary>
    /// Both attached properties call Rebuild on change, so the TextBlock is rebuilt whenever either
    /// the text or the query changes.
    /// </summary>
    public static readonly DependencyProperty FullTextProperty =
        DependencyProperty.RegisterAttached("FullText", typeof(string), typeof(TextHighlight),
            new PropertyMetadata(null, Rebuild));

    public static readonly DependencyProperty QueryProperty =
        DependencyProperty.RegisterAttached("Query", typeof(string), typeof(TextHighlight),
            new PropertyMetadata(null, Rebuild));

    public static string GetFullText(DependencyObject d) => (string)d.GetValue(FullTextProperty);
    public static void SetFullText(DependencyObject d, string v) => d.SetValue(FullTextProperty, v);
    public static string GetQuery(DependencyObject d) => (string)d.GetValue(QueryProperty);
    public static void SetQuery(DependencyObject d, string v) => d.SetValue(QueryProperty, v);

    private static void Rebuild(DependencyObject d, DependencyPropertyChangedEventArgs a)
    {
        if (d is not TextBlock tb) return;
        // Line breaks become spaces so the text renders on one line; null text is treated as
        // empty.
        string text = (GetFullText(tb) ?? "").Replace('\r', ' ').Replace('\n', ' ');
        string query = GetQuery(tb);
        tb.Inlines.Clear();

        if (string.IsNullOrEmpty(query))
        {
            tb.Inlines.Add(new Run(text));
            return;
        }

        // The fixed brush is used only when no PrimaryBrush resource is found from this TextBlock.
        var brush = (tb.TryFindResource("PrimaryBrush") as Brush) ??
                    new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
        int i = 0;
        // Non-overlapping, case-insensitive scan: text "abcab" with query "ab" yields bold "ab"
        // (i=2), then plain "c" and bold "ab" (i=5), and the loop ends.
        while (i < text.Length)
        {
            int hit = text.IndexOf(query, i, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
            {
                // No further match: the rest of the text is added plain and the scan stops.
                tb.Inlines.Add(new Run(text[i..]));
                break;
            }
            if (hit > i) tb.Inlines.Add(new Run(text[i..hit]));
            tb.Inlines.Add(new Run(text.Substring(hit, query.Length))
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = brush
            });
            i = hit + query.Length;
        }
    }
}

internal static class DependencyObjectExtensions
{
    /// <summary>
    /// Uses the visual parent for Visual and Visual3D and the logical parent otherwise, falling
    /// back to FrameworkContentElement.Parent, so it can climb from a Run inside a TextBlock;
    /// returns the object itself if it is already T, and null at the root.
    /// </summary>
    public static T FindAncestorOrSelf<T>(this DependencyObject obj) where T : DependencyObject
    {
        while (obj != null)
        {
            if (obj is T t) return t;
            obj = (obj is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
                ? VisualTreeHelper.GetParent(obj)
                : LogicalTreeHelper.GetParent(obj) ?? (obj as FrameworkContentElement)?.Parent;
        }
        return null;
    }
}
