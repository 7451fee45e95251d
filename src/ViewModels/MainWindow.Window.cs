/*
 * The main window: a rail (quick notes, search, trash, update, lock, settings), the sidebar, the
 * open room's memo thread, the selected folder's room cards or the trash, the global search panel and the settings page over a
 * MainViewModel. It keeps a tray icon, shows reminder cards, saves and restores its geometry with
 * the session, takes the login window's place when sign-in ends, and comes to the front when a
 * second copy of the app broadcasts App.ShowMeMsg. Its X button sends it to the tray while the
 * close-to-tray setting is on; otherwise closing it ends the app, except on logout.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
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

    private void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => ToggleGlobalSearch();
    private void Lock_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).LockScreen();
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.LoadCurrentSettings();
        SettingsOverlay.Visibility = Visibility.Visible;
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
