/*
 * Shows a modal prompt for one line of text or a password and returns the value through the static
 * Show method. Show picks an owner, runs ShowDialog and returns the trimmed value only when
 * DialogResult is true. OK and Enter both go through TryAccept, which may refuse empty input.
 * Cancel, the header ✕ and Escape set DialogResult to false, so Show returns null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElneRo.Views;

/// 단일 텍스트 입력용 커스텀 다이얼로그.
public partial class PromptDialog : Window
{
    private readonly bool _requireInput;
    private readonly bool _usePassword;

    /// <summary>
    /// Password mode swaps the visible frame and ignores defaultValue and maxLength. Text mode
    /// preloads and selects the default so typing replaces it, and a maxLength of 0 or less keeps
    /// the box's own limit.
    /// </summary>
    private PromptDialog(string title, string message, string defaultValue, int maxLength, bool requireInput, bool usePassword, string suffix)
    {
        InitializeComponent();
        _usePassword = usePassword;
        _requireInput = requireInput;
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        if (!string.IsNullOrEmpty(suffix))
        {
            InputSuffix.Text = suffix;
            InputSuffix.Visibility = Visibility.Visible;
        }

        if (usePassword)
        {
            InputFrame.Visibility = Visibility.Collapsed;
            PasswordFrame.Visibility = Visibility.Visible;
            Loaded += (_, _) => PasswordBox.Focus();
        }
        else
        {
            InputBox.Text = defaultValue;
            if (maxLength > 0) InputBox.MaxLength = maxLength;
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }
    }

    /// <returns>입력값 (취소 시 null)</returns>
    public static string? Show(string title, string message, string defaultValue = "",
        int maxLength = 0, bool requireInput = false, Window? owner = null, bool usePassword = false, string suffix = "")
    {
        var dlg = new PromptDialog(title, message, defaultValue, maxLength, requireInput, usePassword, suffix);
        // Without an explicit owner, the main window is used only once it has loaded; the
        // reference check stops the dialog from owning itself.
        var target = owner ?? (Application.Current.MainWindow is { IsLoaded: true } main ? main : null);
        if (target != null && !ReferenceEquals(target, dlg))
            dlg.Owner = target;
        if (dlg.ShowDialog() != true) return null;
        return usePassword ? dlg.PasswordBox.Password.Trim() : dlg.InputBox.Text.Trim();
    }

    // ── 입력 처리 ─────────────────────────────────────

    private void TryAccept()
    {
        var v = _usePassword ? PasswordBox.Password : InputBox.Text;
        // Checks the untrimmed value, so whitespace-only input is refused when input is required.
        // The dialog then stays open and focus returns to the active box.
        if (_requireInput && string.IsNullOrWhiteSpace(v))
        {
            ConfirmDialog.Alert("알림", _usePassword ? "비밀번호를 입력하세요." : "제목을 입력하세요.", "확인", "IconMessageSquare");
            (_usePassword ? (Control)PasswordBox : InputBox).Focus();
            return;
        }
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { TryAccept(); e.Handled = true; }
        else if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { TryAccept(); e.Handled = true; }
        else if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }

    // ── 포커스 ────────────────────────────────────────

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Highlights the frame with the primary brush; if a brush key does not resolve, the border
        // keeps its current brush.
        if (TryFindResource("PrimaryBrush") is Brush primary)
            InputFrame.BorderBrush = primary;
    }

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("LineBrush") is Brush line)
            InputFrame.BorderBrush = line;
    }

    private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("PrimaryBrush") is Brush primary)
            PasswordFrame.BorderBrush = primary;
    }

    private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("LineBrush") is Brush line)
            PasswordFrame.BorderBrush = line;
    }

    // ── 창 제어 ───────────────────────────────────────

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts the window drag, because the window has no system title
        // bar.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e) => TryAccept();
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
