/*
 * The main window: a rail (quick notes, search, trash, update, lock, settings and the project
 * groups, which it adds, renames, locks, deletes and reorders), the sidebar, the open room's memo
 * thread, the selected folder's room cards or the trash, the global search panel and the settings
 * page over a MainViewModel. It keeps a tray icon, shows reminder cards, saves and restores its geometry with
 * the session, takes the login window's place when sign-in ends, and comes to the front when a
 * second copy of the app broadcasts App.ShowMeMsg. Its X button sends it to the tray while the
 * close-to-tray setting is on; otherwise closing it ends the app, except on logout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using ElneRo.Helpers;
using ElneRo.Models;
using ElneRo.ViewModels;
using ElneRo.Views;
using WinForms = System.Windows.Forms;

namespace ElneRo;

public partial class MainWindow : Window
{
    private readonly WinForms.NotifyIcon _tray = new() { Text = "ElneRo", Visible = true };
    private bool _closingForLogout;
    private bool _exiting;
    private ProjectGroup? _groupPressed;
    private Point _groupPressAt;
    private bool _groupDragging;

    public MainViewModel Vm { get; }

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        Vm = vm;
        DataContext = vm;
        // WinForms shows a tray icon only once it has one: the current theme's, which SetTheme replaces later.
        if (Application.GetResourceStream(App.ThemeIconUri(App.CurrentTheme))?.Stream is { } ico)
            _tray.Icon = new System.Drawing.Icon(ico);
        _tray.DoubleClick += (_, _) => BringToFront();
        _tray.ContextMenuStrip = new WinForms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add("열기", null, (_, _) => BringToFront());
        _tray.ContextMenuStrip.Items.Add("종료", null, (_, _) => RequestExit());
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control) { ToggleGlobalSearch(); e.Handled = true; }
            else if (GlobalSearchPanel.IsVisible && GlobalSearchPanel.HandleKey(e)) e.Handled = true;
        };
        // A locked group opens for the account password or PIN, checked as the unlock screen checks them.
        vm.RequestUnlock = name =>
        {
            var app = (App)Application.Current;
            var input = PromptDialog.Show("잠긴 그룹", $"'{name}' 그룹을 열려면 비밀번호 또는 PIN을 입력하세요.",
                owner: this, usePassword: true);
            if (string.IsNullOrEmpty(input) || app.Supabase.UserId is not { } userId) return false;
            var derived = Services.CryptoService.DeriveKey(input, userId);
            if (app.KeyStore.VerifyKey(derived, userId)) return true;
            try
            {
                if (app.Supabase.GetPinKey() is { } pinKey
                    && app.KeyStore.VerifyKey(Convert.FromBase64String(Services.CryptoService.Decrypt(derived, pinKey)), userId))
                    return true;
            }
            catch { }
            ConfirmDialog.Alert("잠긴 그룹", "비밀번호 또는 PIN이 올바르지 않습니다.", "확인", "IconLock");
            return false;
        };
        // Dragging a rail group onto another reorders the groups; the upper half puts it before.
        PreviewMouseMove += (_, e) =>
        {
            if (_groupPressed == null || e.LeftButton != MouseButtonState.Pressed) return;
            if (!_groupDragging && (e.GetPosition(this) - _groupPressAt).Length < SystemParameters.MinimumVerticalDragDistance * 2) return;
            _groupDragging = true;
            CrossDrag.Highlight(CrossDrag.ButtonUnderCursor(this, "GroupBtn"));
        };
        PreviewMouseLeftButtonUp += async (_, _) =>
        {
            if (_groupPressed is not { } source) return;
            _groupPressed = null;
            var target = CrossDrag.ButtonUnderCursor(this, "GroupBtn");
            CrossDrag.ClearHighlight();
            if (!_groupDragging || target?.Tag is not ProjectGroup onto || onto.Id == source.Id) return;
            try { await Vm.ReorderProjectGroupAsync(source.Id, onto.Id, CrossDrag.CursorYIn(target) < target.ActualHeight / 2); }
            catch (Exception ex) { ShowProjectGroupError("그룹 순서를 바꾸지 못했습니다.", ex); }
        };
        // A group press whose capture is taken away (another window, Esc) ends without a drop.
        LostMouseCapture += (_, _) =>
        {
            if (_groupPressed == null) return;
            _groupPressed = null;
            CrossDrag.ClearHighlight();
        };
        vm.CloseAllPanelsCallback = () =>
        {
            GlobalSearchPanel.Close();
            SettingsOverlay.Visibility = Visibility.Collapsed;
            vm.IsTrashMode = false;
        };
        SettingsPanel.CloseRequested += (_, _) => SettingsOverlay.Visibility = Visibility.Collapsed;
        SettingsPanel.LockRequested = () =>
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            ((App)Application.Current).LockScreen();
        };
        SettingsPanel.LogoutRequested = async () =>
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            ((App)Application.Current).ApplyAutoLock(false, 0);
            await Vm.LogoutAsync();
            ((App)Application.Current).ShowAuth(replacing: this);
        };
        Closing += (_, e) =>
        {
            if (_exiting || _closingForLogout || !Services.SettingsService.LoadCloseToTray()) return;
            e.Cancel = true;
            Hide();
        };
        Closed += (_, _) =>
        {
            _tray.Dispose();
            Vm.IsShuttingDown = !_closingForLogout;
            if (!_closingForLogout) Application.Current.Shutdown();
        };
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if ((uint)msg == App.ShowMeMsg) { BringToFront(); handled = true; }
        return IntPtr.Zero;
    }

    // While the app is locked the unlock window comes forward instead, and this one stays hidden.
    private void BringToFront()
    {
        Window? w = ((App)Application.Current).IsLocked
            ? Application.Current.Windows.OfType<AuthWindow>().FirstOrDefault(a => a.DataContext is UnlockViewModel)
            : this;
        if (w == null) return;
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => ToggleGlobalSearch();
    private void Lock_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).LockScreen();
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.LoadCurrentSettings();
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    // ── project groups on the rail ──

    private void Archive_Click(object sender, RoutedEventArgs e) => Vm.SelectedProjectGroupId = null;

    private void Group_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _groupPressed = (sender as FrameworkElement)?.Tag as ProjectGroup;
        _groupPressAt = e.GetPosition(this);
        _groupDragging = false;
    }

    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ProjectGroup g } && Vm.EnsureGroupUnlocked(g))
            Vm.SelectedProjectGroupId = g.Id;
    }

    private async void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptDialog.Show("새 그룹", "그룹 이름을 입력하세요 (최대 20자):", maxLength: 20, owner: this);
        if (name == null) return;
        try { await Vm.AddProjectGroupAsync(name); }
        catch (Exception ex) { ShowProjectGroupError("그룹을 만들지 못했습니다.", ex); }
    }

    private async void RenameGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ProjectGroup g }) return;
        var name = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", g.Name, 20, owner: this);
        if (name == null) return;
        try { await Vm.RenameProjectGroupAsync(g, name); }
        catch (Exception ex) { ShowProjectGroupError("그룹 이름을 바꾸지 못했습니다.", ex); }
    }

    private async void LockGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ProjectGroup g }) return;
        try { await Vm.SetGroupLockedAsync(g, !g.IsLocked); }
        catch (Exception ex) { ShowProjectGroupError("그룹 잠금을 바꾸지 못했습니다.", ex); }
    }

    private async void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        // Deleting moves a locked group's projects to 보관함, so it needs the group opened first.
        if (sender is not MenuItem { Tag: ProjectGroup g } || !Vm.EnsureGroupUnlocked(g)) return;
        if (!ConfirmDialog.Show("그룹 삭제", $"'{g.Name}' 그룹을 삭제하시겠습니까?\n그룹의 프로젝트는 보관함으로 옮겨집니다.", "삭제", "IconTrash2", danger: true)) return;
        try { await Vm.DeleteProjectGroupAsync(g); }
        catch (Exception ex) { ShowProjectGroupError("그룹을 삭제하지 못했습니다.", ex); }
    }

    public void ToggleGlobalSearch()
    {
        if (GlobalSearchPanel.IsVisible) GlobalSearchPanel.Close();
        else GlobalSearchPanel.Open();
    }

    public void ShowNotification(string project, string title, string content,
        string? projectIcon = null, string? projectColor = null, DateTime? startAt = null)
    {
        var card = new NotificationPopup(project, title, content, projectIcon, projectColor, startAt)
        {
            OpenRequested = BringToFront,
        };
        // Snooze shows the same card again five minutes later.
        card.SnoozeRequested = () =>
        {
            var later = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            later.Tick += (_, _) => { later.Stop(); ShowNotification(project, title, content, projectIcon, projectColor, startAt); };
            later.Start();
        };
        card.Show();
    }

    public void UpdateTrayIcon(System.Drawing.Icon icon) => _tray.Icon = icon;

    public void RequestExit()
    {
        _exiting = true;
        Close();
    }

    /// <summary>Closes the window for a logout; the login window that replaced it keeps the app running.</summary>
    public void CloseForLogout()
    {
        _closingForLogout = true;
        Close();
    }

    public void ApplyGeometry(SessionState s)
    {
        if (s.Width <= 0 || s.Height <= 0) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = s.Left;
        Top = s.Top;
        Width = s.Width;
        Height = s.Height;
        if (s.IsMaximized) WindowState = WindowState.Maximized;
    }

    public void CaptureGeometry(SessionState s)
    {
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        (s.Left, s.Top, s.Width, s.Height) = (r.Left, r.Top, r.Width, r.Height);
        s.IsMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>Opens where the frozen login window stood and closes it; afterShown runs once this window is up.</summary>
    public void ShowInPlaceOf(Window from, HandOffSnapshot snapshot, Action? afterShown = null)
    {
        if (WindowStartupLocation != WindowStartupLocation.Manual)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = snapshot.Bounds.Left + (snapshot.Bounds.Width - Width) / 2;
            Top = Math.Max(0, snapshot.Bounds.Top + (snapshot.Bounds.Height - Height) / 2);
        }
        Show();
        if (from is AuthWindow auth) auth.HandedOff = true;
        from.Hide();
        from.Close();
        afterShown?.Invoke();
    }

    public void RevealFromLogin()
    {
        Opacity = 1;
        BringToFront();
    }

    public void PlayEntranceAnimation() =>
        RootGrid.BeginAnimation(OpacityProperty, new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(200)));

    public static void ShowProjectGroupError(string message, Exception ex) =>
        ConfirmDialog.Alert("오류", $"{message}\n{ex.Message}", "확인", "IconTriangleAlert");
}
