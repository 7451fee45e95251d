/*
 * Supplies the thread view's timer display properties, its file-extension filter, its
 * slash-command and hashtag token patterns, the brushes and font used for colour and code markup,
 * and a scroll-to-newest helper. Two nested helpers complete it. The first is an adorner that
 * draws a blinking caret of its own while Korean IME input is being composed. The second is a
 * trace listener that passes only binding messages mentioning UserControl or Path=View. to DelDbg.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfLabel = System.Windows.Controls.Label;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ElneRo.Models;
using ElneRo.ViewModels;
using ElneRo.Behaviors;
using Path = System.IO.Path;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace ElneRo.Views;

public partial class MemoThreadView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Five dependency properties carry the active timer's text, total, ratio, running and paused
    /// state; their defaults are empty text, zero time, 0, false and false.
    /// </summary>
    public static readonly DependencyProperty ActiveTimerTextProperty =
        DependencyProperty.Register(nameof(ActiveTimerText), typeof(string), typeof(MemoThreadView), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ActiveTimerTotalProperty =
        DependencyProperty.Register(nameof(ActiveTimerTotal), typeof(TimeSpan), typeof(MemoThreadView), new PropertyMetadata(TimeSpan.Zero));
    public static readonly DependencyProperty ActiveTimerRatioProperty =
        DependencyProperty.Register(nameof(ActiveTimerRatio), typeof(double), typeof(MemoThreadView), new PropertyMetadata(0d));
    public static readonly DependencyProperty ActiveTimerIsActiveProperty =
        DependencyProperty.Register(nameof(ActiveTimerIsActive), typeof(bool), typeof(MemoThreadView), new PropertyMetadata(false));
    public static readonly DependencyProperty ActiveTimerIsPausedProperty =
        DependencyProperty.Register(nameof(ActiveTimerIsPaused), typeof(bool), typeof(MemoThreadView), new PropertyMetadata(false));

    /// <summary>
    /// Matching ignores case, so ".PNG" and ".png" both count as openable.
    /// </summary>
    private static readonly HashSet<string> OpenableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp",
        ".pdf", ".txt", ".csv", ".json", ".xml", ".md", ".log",
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".hwp", ".hwpx", ".zip",
        ".mp4", ".mp3", ".wav", ".m4a",
    };

    /// <summary>스크롤을 채팅창 최하단으로 — ScrollViewer가 있으면 직접,
    /// 없으면 마지막 항목으로.</summary>
    private void ScrollMemoToBottom()
    {
        // An empty list with no ScrollViewer falls through both branches and nothing scrolls.
        if (_memoScroll != null)
            _memoScroll.ScrollToVerticalOffset(_memoScroll.ScrollableHeight);
        else if (MemoList?.Items.Count > 0)
            MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
        // The pending flag is cleared on every path, including the one where nothing moved.
        _scrollBottomPending = false;
    }

    /// <summary>입력 요소를 "타입명:이름" 형태로 표시</summary>
    internal static string DescribeElement(IInputElement element)
        => string.Concat(element?.GetType().Name, ":", (element as FrameworkElement)?.Name);

    /// <summary>입력창에 / 명령어 트리거 중일 때 표시할 슬래시 항목 후보</summary>
    private static readonly string[] SlashItemNames = { "code", "sql", "json", "xml", "sheet", "todo", "timer" };
    /// <summary>
    /// Holds the same seven strings, in the same order, as SlashItemNames.
    /// </summary>
    private static readonly string[] SlashItemLangs = { "code", "sql", "json", "xml", "sheet", "todo", "timer" };
    private static readonly string[] SheetAliases = { "표", "v", "vy" };

    /// <summary>현재 입력 토큰에서 "/" + 일부 문자열(아직 완성 안 된 별칭)을 추출</summary>
    private static readonly Regex _suggestTokenRegex =
        new(@"(?:^|\s)/([^\s<]*)$", RegexOptions.Compiled);

    /// <summary>
    /// The backreference makes the closing tag match the opening name, and the lazy body means
    /// "&lt;r&gt;a&lt;/r&gt;&lt;g&gt;b&lt;/g&gt;" yields two matches rather than one. Singleline
    /// lets a tagged span cross line breaks.
    /// </summary>
    private static readonly Regex _markupTagRegex =
        new(@"<(bold|r|g|b|y|code|sql)>(.*?)<\/\1>", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matches a hashtag still being typed at the end of the text, after a line start or
    /// whitespace; the query may be empty, so "note #" is a match with query "".
    /// </summary>
    private static readonly Regex _hashTagInlineRegex = new(@"(?:^|\s)#([^\s<]*)$", RegexOptions.Compiled);
    /// <summary>
    /// Requires at least one tag character followed by a trailing whitespace, so "hi #work "
    /// captures "work" while "hi # " does not match.
    /// </summary>
    private static readonly Regex _hashTagCommitRegex = new(@"(?:^|\s)#([^\s<]+)\s$", RegexOptions.Compiled);

    internal readonly record struct HashTagTriggerState(
        bool IsActive,
        string Query,
        int TokenLength,
        bool CommitOnSpace);

    private static readonly FontFamily _fontConsolas = new("Consolas");
    /// <summary>
    /// Static fields, so every view instance shares one brush object per colour.
    /// </summary>
    private static readonly SolidColorBrush _brushRed = Frozen(Color.FromRgb(0xE5, 0x35, 0x35));
    private static readonly SolidColorBrush _brushGreen = Frozen(Color.FromRgb(0x22, 0xC5, 0x5E));
    private static readonly SolidColorBrush _brushBlue = Frozen(Color.FromRgb(0x33, 0x99, 0xFF));
    private static readonly SolidColorBrush _brushYellow = Frozen(Color.FromRgb(0xEA, 0xB3, 0x08));
    private static readonly SolidColorBrush _brushCode = Frozen(Color.FromRgb(0xA7, 0x8B, 0xFA));
    private static readonly SolidColorBrush _brushSql = Frozen(Color.FromRgb(0x2D, 0xD4, 0xBF));

    /// <summary>한국어 IME 조합 중에 표시하는 전용 캐럿</summary>
    private sealed class ImeCaretAdorner : Adorner
    {
        /// <summary>
        /// Each 530 ms tick flips _on and forces a redraw, giving the blink.
        /// </summary>
        private readonly DispatcherTimer _blink;
        private readonly Brush _brush;
        private Rect _rect = Rect.Empty;
        private bool _on = true;

        public ImeCaretAdorner(RichTextBox adorned) : base(adorned)
        {
            // With hit testing off, clicks pass through the caret to the RichTextBox beneath.
            IsHitTestVisible = false;
            // Falls back from the caret brush to the foreground brush, then to gray.
            _brush = adorned.CaretBrush ?? adorned.Foreground ?? Brushes.Gray;
            _blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
            _blink.Tick += (_, _) => { _on = !_on; InvalidateVisual(); };
            _blink.Start();
        }
        /// <summary>
        /// Forces the caret visible and restarts the interval, so the caret stays solid for a full
        /// period after each move instead of vanishing mid-blink.
        /// </summary>
        public void Update(Rect rect) { _rect = rect; _on = true; _blink.Stop(); _blink.Start(); InvalidateVisual(); }
        /// <summary>
        /// Only halts blinking; whatever was last drawn remains until the next render.
        /// </summary>
        public void Stop() => _blink.Stop();
        protected override void OnRender(DrawingContext dc)
        {
            // Draws nothing in the off phase, before any Update, or for a zero-height rectangle.
            if (!_on || _rect.IsEmpty || _rect.Height <= 0) return;
            // The width follows the system caret width but never drops below 1.
            dc.DrawRectangle(_brush, null,
                new Rect(_rect.X, _rect.Y, Math.Max(1, SystemParameters.CaretWidth), _rect.Height));
        }
    }

    // 바인딩 트레이스 중 UserControl·Path=View. 관련 줄만 기록
    private sealed class DelBindTrace : TraceListener
    {
        /// <summary>
        /// Partial writes are dropped; only whole lines through WriteLine are filtered and logged.
        /// </summary>
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
            if (message != null && (message.Contains("UserControl") || message.Contains("Path=View.")))
                DelDbg($"BIND {message}");
        }
    }
}
