/*
 * Runs the desktop app's startup, sign-in hand-offs, theming, screen locking, restart and shutdown
 * from the WPF Application object. OnStartup wraps OnStartupCore, which moves data left under the
 * former folder and registry names, claims a named mutex so only one copy runs, and installs crash
 * logging and text-box input hooks. It then applies the saved theme and font scale, reads
 * appsettings.json and creates the backend and key-store services. From there it either signs in
 * automatically through TryAutoLoginAsync or opens a login or unlock window, and every successful
 * route ends in StartMainAsync, which builds the main view model and window, restores the saved
 * session and arms auto-lock. SetTheme and SetFontScale rewrite application-wide resources that
 * views look up by key, while LockScreen and RestartApplication act on the running windows later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElneRo.ViewModels;
using ElneRo.Services;
using ElneRo.Views;

namespace ElneRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Backend client created in OnStartupCore and passed to every view model built here; the
        /// null! initialiser means nothing may use it before startup reaches that point.
        /// </summary>
        private SupabaseService _supabase = null!;
        /// <summary>
        /// Holds the derived data key; StoreKey and LoadKeyFromDisk fill it here, and ClearKey
        /// empties it on lock, on logout and on the PIN-on-login path.
        /// </summary>
        private KeyStoreService _keyStore = null!;
        /// <summary>
        /// Local search snapshot; it stays null when opening the cache file or wiring it to the
        /// backend fails, and every use below checks for null so the app runs without it.
        /// </summary>
        private LocalSearchCache? _searchCache;
        /// <summary>
        /// Refreshes the search cache after sign-in; it is null whenever _searchCache is null.
        /// </summary>
        private SearchCacheSyncService? _searchCacheSync;
        /// <summary>
        /// Set by StartMainAsync and null until then, so OnExit's flush call is skipped when the
        /// main window never opened.
        /// </summary>
        private MainViewModel? _mainVm;
        /// <summary>
        /// Kept for the whole process lifetime so the named mutex stays owned while this copy runs;
        /// OnExit releases and disposes it.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so a copy started
        /// in another session on the same machine also sees it.
        /// </summary>
        private const string SingleInstanceMutexName = @"Global\ElneRo.SingleInstance";
        /// <summary>
        /// Null when auto-lock is off; ApplyAutoLock replaces it, LockScreen stops it and the
        /// unlock handler starts it again.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoLockTimer;
        /// <summary>
        /// Keeps LockScreen from stacking a second lock window while one is shown; only the unlock
        /// handler clears it.
        /// </summary>
        private bool _isLocked;
        /// <summary>True while the unlock window stands in for the hidden windows.</summary>
        internal bool IsLocked => _isLocked;
        /// <summary>
        /// Text of the last error shown in a dialog; an identical message is still logged but not
        /// shown again.
        /// </summary>
        private string? _lastDispatcherError;
        /// <summary>
        /// True while the error dialog is open; MessageBox runs a nested message loop, so further
        /// dispatcher exceptions can arrive during it and must not open a second dialog.
        /// </summary>
        private bool _isShowingErrorDialog;
        /// <summary>
        /// Main data loading in the background while the PIN unlock screen is shown; StartMainAsync
        /// takes the result and sets this back to null so it is used once.
        /// </summary>
        private Task<MainViewModel>? _preloadTask;
        /// <summary>
        /// Set from the --update-failed argument; StartMainAsync clears it when it queues the
        /// notice, so the dialog appears once per run.
        /// </summary>
        private bool _updateFailedNotice;
        /// <summary>
        /// Text box whose caret is hidden during an IME composition; static because the class
        /// handlers that use it are static lambdas shared by every TextBox and RichTextBox.
        /// </summary>
        private static System.Windows.Controls.Primitives.TextBoxBase? _imeTarget;
        /// <summary>
        /// Caret brush the composing box had before it was hidden; restored when the composition
        /// ends, with black used when it was null.
        /// </summary>
        private static Brush? _savedCaretBrush;

        /// <summary>
        /// Outcome of TryAutoLoginAsync. OnStartupCore returns on Success, opens the login window
        /// in offline mode on Offline, and falls through to the ordinary login window on
        /// NeedManualLogin; the retry handler in ShowAuth maps the same values onto the login view
        /// model's offline flag.
        /// </summary>
        private enum AutoLoginResult
        {
            Success,
            Offline,
            NeedManualLogin
        }

        public KeyStoreService KeyStore => _keyStore;
        public SupabaseService Supabase => _supabase;
        public MainViewModel? MainVm => _mainVm;

        /// <summary>
        /// Forwards only when MainWindow is the app's main window type; while a login or unlock
        /// window from ShowAuth or ShowUnlock is MainWindow the call does nothing.
        /// </summary>
        public void ShowNotification(string project, string title, string content, string? projectIcon = null, string? projectColor = null, DateTime? startAt = null)
        {
            (MainWindow as MainWindow)?.ShowNotification(project, title, content, projectIcon, projectColor, startAt);
        }

        /// <summary>
        /// Theme name written by every SetTheme call and read first by LoadSavedTheme.
        /// </summary>
        internal static readonly string ThemeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "theme_lite.txt");
        /// <summary>
        /// Older theme file, read only when ThemeFile does not exist; nothing in this class writes
        /// it.
        /// </summary>
        private static readonly string MainThemeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "theme.txt");

        /// <summary>
        /// Starts as minimal and changes only at the end of SetTheme, after all resources are
        /// replaced; StartMainAsync passes it to ApplyServerSettings as the local theme.
        /// </summary>
        public static string CurrentTheme { get; private set; } = "minimal";

        /// <summary>
        /// Base font sizes that SetFontScale publishes as resources named Fs plus the number, Fs8
        /// through Fs36; a size added here becomes a new resource key.
        /// </summary>
        internal static readonly int[] FontSizeBases = { 8, 10, 11, 12, 13, 14, 15, 16, 17, 18, 20, 26, 36 };

        /// <summary>
        /// Runs once before the App instance is used, so the window message id exists and the
        /// Medium default weight is in place before any text element is created.
        /// RegisterWindowMessage returns the same id in every process that passes the same string,
        /// which is how a second copy and the running one agree on ShowMeMsg.
        /// </summary>
        static App()
        {
            ShowMeMsg = RegisterWindowMessage("ElneRo_ShowMe_v1");
            // Changes the default FontWeight of these five element types from Normal to Medium; a
            // FontWeight set explicitly in XAML or a style still takes precedence over this
            // default.
            TextElement.FontWeightProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(FontWeights.Medium));
            TextBlock.FontWeightProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(FontWeights.Medium));
            FlowDocument.FontWeightProperty.OverrideMetadata(typeof(FlowDocument), new FrameworkPropertyMetadata(FontWeights.Medium));
            TextBox.FontWeightProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(FontWeights.Medium));
            PasswordBox.FontWeightProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(FontWeights.Medium));
        }
        /// <summary>
        /// 업데이트 없이 탐색기의 Tellator.exe를 직접 실행한 경우. appsettings를 읽기 전에 부름.
        /// </summary>
        private static void MigrateFromTalkRemind()
        {
            // Each of the three steps has its own try, so a failure in the folder, registry or
            // shortcut step does not stop the others, and all errors are swallowed so startup goes
            // on. Folder step: when only the old app-data folder exists it is moved whole; when
            // both exist, files (subfolders included) missing from the new folder are copied without
            // overwriting, then the old folder is deleted recursively.
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var oldDir = Path.Combine(appData, "TalkRemind");
                var newDir = Path.Combine(appData, "Tellator");
                if (Directory.Exists(oldDir))
                {
                    if (!Directory.Exists(newDir))
                    {
                        // Directory.Move renames in place and keeps subfolders; it needs both
                        // paths on the same volume, and here both sit in the same ApplicationData
                        // folder.
                        Directory.Move(oldDir, newDir);
                    }
                    else
                    {
                        foreach (var f in Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories))
                        {
                            var dest = Path.Combine(newDir, Path.GetRelativePath(oldDir, f));
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            // Files already in the new folder win, so anything written under the
                            // new name is never replaced by an older copy.
                            if (!File.Exists(dest)) File.Copy(f, dest);
                        }
                        Directory.Delete(oldDir, true);
                    }
                }
            }
            catch { }
            // Copies each value of the old per-user registry key into the new key with its
            // original value kind, but only where the new key has no value of that name yet, then
            // deletes the old key tree. CreateSubKey opens the new key when it already exists.
            try
            {
                using var oldKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TalkRemind");
                if (oldKey != null)
                {
                    using var newKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Tellator");
                    foreach (var name in oldKey.GetValueNames())
                    {
                        if (newKey.GetValue(name) == null) newKey.SetValue(name, oldKey.GetValue(name)!, oldKey.GetValueKind(name));
                    }
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TalkRemind");
                }
            }
            catch { }
            try
            {
                // Searches the per-user and all-users desktop and Start-menu program folders,
                // including their subfolders, for the old-name shortcut.
                var locations = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                };
                var changed = false;
                foreach (var loc in locations)
                {
                    if (!Directory.Exists(loc)) continue;
                    foreach (var oldLnk in Directory.GetFiles(loc, "TalkRemind.lnk", SearchOption.AllDirectories))
                    {
                        var newLnk = Path.Combine(Path.GetDirectoryName(oldLnk)!, "Tellator.lnk");
                        // When a new-name shortcut already sits beside the old one, the old one is
                        // deleted; otherwise it is renamed in the same folder.
                        if (File.Exists(newLnk)) File.Delete(oldLnk); else File.Move(oldLnk, newLnk);
                        changed = true;
                    }
                }
                // The shell is notified only when at least one shortcut was moved or deleted.
                if (changed) SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        /// <summary>
        /// OnStartup is async void, so an exception from OnStartupCore would otherwise escape to
        /// the dispatcher; here it is logged to crash.log, shown in a message box, and the app
        /// exits with code 1. The dialog has its own try so a failure to show it still reaches
        /// Shutdown.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                await OnStartupCore(e);
            }
            catch (Exception ex)
            {
                LogException("OnStartup", ex);
                try
                {
                    MessageBox.Show($"앱 시작 중 오류가 발생했습니다 (로그: %APPDATA%\\Tellator\\crash.log):\n\n{ex.Message}",
                        "시작 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                Shutdown(1);
            }
        }

        /// <summary>
        /// Order matters: the old-name migration runs before any settings, theme or config file is
        /// read, the mutex check runs before any window or service is created, and the exception
        /// handlers are hooked before the first await so failures during sign-in are logged. The
        /// method finishes once a login, unlock or main window is showing; later steps run in event
        /// handlers.
        /// </summary>
        private async Task OnStartupCore(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 환경변수로 터미널 3바이트 색을 받도록 설정
            Environment.SetEnvironmentVariable("FORCE_COLOR", "3");
            Environment.SetEnvironmentVariable("COLORTERM", "truecolor");

            // Makes relative paths resolve against the exe folder even when a shortcut starts the
            // app with another working directory; on failure the current directory is left as it
            // was.
            try { Environment.CurrentDirectory = AppContext.BaseDirectory; } catch { }

            // Runs before LoadSavedTheme, SettingsService and LoadConfig so they find files
            // already moved into the new folder.
            MigrateFromTalkRemind();

            // WPF 렌더링을 소프트웨어 모드로 고정
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // 단일 인스턴스: 두 번째 실행 차단
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isFirstInstance);
            // isFirstInstance is false when another process already owns the named mutex; this
            // copy then broadcasts the show-me message for the running copy and exits without
            // creating any window or service.
            if (!isFirstInstance)
            {
                ActivateExistingInstance();
                Shutdown();
                return;
            }

            // Keys, clicks and the wheel in any of the app's windows push back the idle lock.
            foreach (var input in new RoutedEvent[] { UIElement.PreviewKeyDownEvent, UIElement.PreviewMouseDownEvent, UIElement.PreviewMouseWheelEvent })
                EventManager.RegisterClassHandler(typeof(Window), input, new RoutedEventHandler((_, _) => ResetAutoLockTimer()), true);

            // Marks every dispatcher exception handled so the app keeps running, and logs it
            // before anything else. Render-thread failures matched by IsTransientRenderFailure are
            // logged only. Otherwise one dialog is shown at a time, and a message identical to the
            // last one shown is skipped, so a fault repeating on every frame yields a single
            // dialog.
            DispatcherUnhandledException += (_, ex) =>
            {
                ex.Handled = true;
                LogException("DispatcherUnhandledException", ex.Exception);
                if (IsTransientRenderFailure(ex.Exception)) return;
                var msg = ex.Exception.Message;
                if (_isShowingErrorDialog || msg == _lastDispatcherError) return;
                _lastDispatcherError = msg;
                _isShowingErrorDialog = true;
                MessageBox.Show($"오류 발생 (로그: %APPDATA%\\Tellator\\crash.log):\n\n{msg}",
                    "예외", MessageBoxButton.OK, MessageBoxImage.Error);
                _isShowingErrorDialog = false;
            };
            // These two handlers only log: the AppDomain handler cannot stop the process from
            // ending, and SetObserved marks the faulted task's exception as observed.
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
                LogException("AppDomain.UnhandledException", ex.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
            {
                LogException("UnobservedTaskException", ex.Exception);
                ex.SetObserved();
            };

            // Class handlers apply to every TextBox in the app, including ones created later.
            // Swallowing the Insert key keeps text boxes from toggling into overwrite mode.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler((_, ke) =>
                {
                    if (ke.Key == System.Windows.Input.Key.Insert) ke.Handled = true;
                }));

            // On focus, the non-public _overstrike field is set to false through reflection so the
            // box is in insert mode; when the field is not found, the null-conditional call does
            // nothing.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent,
                new RoutedEventHandler(static (s, _) =>
                {
                    typeof(TextBox).GetField("_overstrike",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(s, false);
                }));

            // While an IME composition runs, the composing box's caret is made transparent, and it
            // is restored on the next TextInput event from the same box. Only one target is
            // tracked at a time, and an input event from any other box leaves the stored target
            // alone.
            var imeStart = new System.Windows.Input.TextCompositionEventHandler(static (s, _) =>
            {
                if (s is System.Windows.Controls.Primitives.TextBoxBase tb)
                {
                    _imeTarget = tb;
                    _savedCaretBrush = tb.CaretBrush;
                    tb.CaretBrush = Brushes.Transparent;
                }
            });
            var imeEnd = new System.Windows.Input.TextCompositionEventHandler(static (s, _) =>
            {
                if (_imeTarget != null && s == _imeTarget)
                {
                    _imeTarget.CaretBrush = _savedCaretBrush ?? Brushes.Black;
                    _imeTarget = null;
                    _savedCaretBrush = null;
                }
            });
            // The same two handlers go on TextBox and RichTextBox; both derive from TextBoxBase,
            // which is the type the handlers test for.
            EventManager.RegisterClassHandler(typeof(TextBox), System.Windows.Input.TextCompositionManager.TextInputStartEvent, imeStart);
            EventManager.RegisterClassHandler(typeof(TextBox), System.Windows.Input.TextCompositionManager.TextInputEvent, imeEnd);
            EventManager.RegisterClassHandler(typeof(RichTextBox), System.Windows.Input.TextCompositionManager.TextInputStartEvent, imeStart);
            EventManager.RegisterClassHandler(typeof(RichTextBox), System.Windows.Input.TextCompositionManager.TextInputEvent, imeEnd);

            // Theme and font scale are applied before any window exists so the first window
            // already uses the stored look; the server copy of these settings is merged later in
            // StartMainAsync.
            var savedTheme = LoadSavedTheme();
            SetTheme(savedTheme);
            SetFontScale(SettingsService.LoadFontScale());

            // Throws when appsettings.json or its required Supabase entries are missing, which
            // ends startup through the catch in OnStartup.
            var (supabaseUrl, anonKey, uploadProxyUrl) = LoadConfig();

            _keyStore = new KeyStoreService();
            _supabase = new SupabaseService();
            await _supabase.InitializeAsync(supabaseUrl, anonKey);

            // The upload service receives a delegate rather than a token, so each upload reads
            // whatever access token the backend holds at that moment.
            R2UploadService.Configure(uploadProxyUrl, () => _supabase.AccessToken);

            // 검색 캐시(ADR-005) — 로컬 오프라인 스냅샷. 손상·IO 오류여도 SQL 검색으로
            // 정상 동작(그냥 캐시 없이).
            try
            {
                // The cache lives under LocalApplicationData, unlike the other files here, and any
                // failure while opening it or wiring it up leaves both cache fields null.
                var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Tellator", "search-cache.db");
                _searchCache = new LocalSearchCache(cachePath);
                _supabase.AttachSearchCache(_searchCache);
                _searchCacheSync = new SearchCacheSyncService(_supabase, _searchCache);
            }
            catch { _searchCache = null; _searchCacheSync = null; }

            // Auto-login runs only when the setting is on. Both --updated and --update-failed mark
            // a restart after an update, which skips the PIN prompt and turns a missing key into a
            // manual login; only --update-failed also schedules the update notice.
            var autoLoginEnabled = SettingsService.LoadAutoLogin();
            var isUpdateRestart = e.Args.Contains("--updated") || e.Args.Contains("--update-failed");
            _updateFailedNotice = e.Args.Contains("--update-failed");
            if (autoLoginEnabled)
            {
                var autoResult = await TryAutoLoginAsync(isUpdateRestart);
                switch (autoResult)
                {
                    case AutoLoginResult.Success:
                        return;
                    case AutoLoginResult.Offline:
                        ShowAuth(offline: true);
                        return;
                    case AutoLoginResult.NeedManualLogin:
                        break;
                }
            }

            // Reached when auto-login is off, or when it is on but returned NeedManualLogin. A
            // session the backend already holds is discarded only when auto-login is off:
            // sign-out, key and saved credentials are all cleared before the login window opens.
            // With auto-login on, the session is kept.
            if (_supabase.IsLoggedIn && !autoLoginEnabled)
            {
                await _supabase.LogoutAsync();
                _keyStore.ClearKey();
                SettingsService.ClearAutoLoginCredentials();
            }
            ShowAuth();
        }

        /// <summary>
        /// Two routes. With a session already present, the key is read from disk and the profile
        /// refreshed. With none, the saved credential pair signs in and the key is derived from the
        /// second credential and the user id, checked with VerifyKey and stored. A network error
        /// during sign-in or profile refresh yields Offline; other profile errors are ignored.
        /// Success means a window is up, either unlock or main through StartMainAsync.
        /// </summary>
        private async Task<AutoLoginResult> TryAutoLoginAsync(bool isUpdateRestart, AuthWindow? handOffFrom = null)
        {
            if (_supabase.IsLoggedIn)
            {
                bool hasKey = _keyStore.LoadKeyFromDisk();
                try { await _supabase.LoadProfileAsync(throwOnError: true); }
                catch (Exception netEx) when (IsNetworkError(netEx)) { return AutoLoginResult.Offline; }
                catch { }

                // Without a key on disk: after an update restart the user is sent to manual login,
                // otherwise the unlock screen opens; Success here means the unlock window is
                // showing, not the main window.
                if (!hasKey)
                {
                    if (isUpdateRestart) return AutoLoginResult.NeedManualLogin;
                    ShowUnlock();
                    return AutoLoginResult.Success;
                }
                // PIN on login: the key just loaded is cleared so the PIN unlock must restore it,
                // and main data starts loading in the background while the unlock screen is shown.
                // An update restart skips this and goes straight to the main window.
                if (_supabase.HasPin() && !isUpdateRestart && SettingsService.LoadPinOnLogin())
                {
                    _keyStore.ClearKey();
                    _preloadTask = PreloadMainDataAsync();
                    ShowUnlock();
                    return AutoLoginResult.Success;
                }
                await StartMainAsync(handOffFrom);
                return AutoLoginResult.Success;
            }

            // No session and no saved credentials leaves nothing to try.
            var creds = SettingsService.LoadAutoLoginCredentials();
            if (creds == null) return AutoLoginResult.NeedManualLogin;

            global::Supabase.Gotrue.Session? session;
            // IsNetworkError splits failures: an unreachable backend gives Offline so the login
            // window opens in offline mode, and any other exception gives NeedManualLogin.
            try { session = await _supabase.LoginAsync(creds.Value.Item1, creds.Value.Item2); }
            catch (Exception ex) when (IsNetworkError(ex)) { return AutoLoginResult.Offline; }
            catch { return AutoLoginResult.NeedManualLogin; }
            if (session?.User == null) return AutoLoginResult.NeedManualLogin;
            // When VerifyKey returns false the derived key is not stored and the user is sent to
            // manual login.
            var key = CryptoService.DeriveKey(creds.Value.Item2, session.User.Id!);
            if (!_keyStore.VerifyKey(key, session.User.Id!))
                return AutoLoginResult.NeedManualLogin;
            _keyStore.StoreKey(key, session.User.Id!);

            // From here the steps match the session route: profile refresh, the PIN check, then
            // the main window.
            try { await _supabase.LoadProfileAsync(throwOnError: true); }
            catch (Exception netEx) when (IsNetworkError(netEx)) { return AutoLoginResult.Offline; }
            catch { }

            if (_supabase.HasPin() && !isUpdateRestart && SettingsService.LoadPinOnLogin())
            {
                _keyStore.ClearKey();
                _preloadTask = PreloadMainDataAsync();
                ShowUnlock();
                return AutoLoginResult.Success;
            }
            await StartMainAsync(handOffFrom);
            return AutoLoginResult.Success;
        }

        private static bool IsNetworkError(Exception ex) => ConnectivityService.IsNetworkError(ex);

        /// <summary>
        /// Opens a login window bound to a new AuthViewModel and makes it MainWindow. When
        /// replacing is given, the login window takes that main window's place and its
        /// CloseForLogout is passed as the callback; otherwise the window just shows. offline only
        /// sets the view model's flag, after both handlers are attached.
        /// </summary>
        public void ShowAuth(bool offline = false, MainWindow? replacing = null)
        {
            var authVm = new AuthViewModel(_supabase, _keyStore);
            var win = new AuthWindow(authVm);
            if (replacing is not null)
                win.ShowInPlaceOf(replacing, replacing.CloseForLogout);
            else
                win.Show();
            MainWindow = win;

            // After a successful login the main window is built with this login window as hand-off
            // source; if that throws, the login window is unfrozen so the user can try again, and
            // the exception is rethrown.
            authVm.AuthSuccess += async (userId, key) =>
            {
                try { await StartMainAsync(win); }
                catch { win.Unfreeze(); throw; }
            };

            // A retry is ignored while one is already running, and the flag is reset on both
            // success and failure. Success normally hands the window off inside StartMainAsync;
            // Offline and NeedManualLogin only update the offline flag that the login window
            // shows.
            authVm.RetryAutoLoginRequested += async () =>
            {
                if (authVm.IsAutoLoginRetrying) return;
                authVm.IsAutoLoginRetrying = true;
                AutoLoginResult result;
                try { result = await TryAutoLoginAsync(isUpdateRestart: false, handOffFrom: win); }
                catch { win.Unfreeze(); authVm.IsAutoLoginRetrying = false; throw; }
                authVm.IsAutoLoginRetrying = false;
                switch (result)
                {
                    case AutoLoginResult.Success:
                        // StartMainAsync가 내부에서 hand-off를 못 타고 fallback(창 단독 생성) 경로로 빠지면
                        // win.HandedOff가 false인 채 Success가 되므로 여기서도 정리한다.
                        if (!win.HandedOff) { win.Hide(); win.Close(); }
                        break;
                    case AutoLoginResult.Offline:
                        authVm.IsOffline = true;
                        break;
                    case AutoLoginResult.NeedManualLogin:
                        authVm.IsOffline = false;
                        break;
                }
            };

            // Applies the offline state passed in, which OnStartupCore sets for its Offline case.
            authVm.IsOffline = offline;
        }

        /// <summary>
        /// Opens an unlock window on its own, without replacing another window, and makes it
        /// MainWindow; on success StartMainAsync uses it as the hand-off source, and on failure it
        /// is unfrozen and the error rethrown.
        /// </summary>
        private void ShowUnlock()
        {
            var unlockVm = new UnlockViewModel(_supabase, _keyStore);
            var win = new AuthWindow(unlockVm);
            win.Show();
            MainWindow = win;

            unlockVm.UnlockSuccess += async key =>
            {
                try { await StartMainAsync(win); }
                catch { win.Unfreeze(); throw; }
            };
        }

        /// <summary>
        /// Builds and fully loads a main view model without any window, so StartMainAsync can show
        /// it without a loading screen; user settings load before the data.
        /// </summary>
        private async Task<MainViewModel> PreloadMainDataAsync()
        {
            var vm = new MainViewModel(_supabase, _keyStore);
            vm.LoadUserSettings();
            await vm.LoadAllDataAsync();
            return vm;
        }

        /// <summary>
        /// Builds the main window and switches to it. A login window given as handOffFrom is frozen
        /// into a snapshot first, and the main window later appears in its place. A preloaded view
        /// model is reused when the preload succeeded; a failed preload is dropped for a fresh view
        /// model that loads normally. The server settings request starts before the window is built
        /// and is awaited only after data loading, so the two overlap.
        /// </summary>
        private async Task StartMainAsync(AuthWindow? handOffFrom = null)
        {
            // hand-off용 로그인 창 스냅샷을 먼저 잡는다.
            var loginSnapshot = handOffFrom?.FreezeForHandOff();
            // Awaited before the window exists and not caught here, so a failure propagates to the
            // caller; the login and unlock handlers unfreeze their window in that case.
            await _supabase.LoadProfileAsync();
            // 서버 설정 요청을 먼저 시작해 창 생성과 네트워크 왕복을 겹친다
            var serverSettingsTask = _supabase.LoadBrainSettingsAsync();

            // True only when the preloaded view model arrived intact; it decides whether the
            // loading screen and the data load run below.
            bool alreadyLoaded = false;
            if (_preloadTask != null)
            {
                try
                {
                    var vm = await _preloadTask;
                    _mainVm = vm;
                    alreadyLoaded = true;
                }
                catch
                {
                    // A failed preload falls back to a fresh, unloaded view model; the finally
                    // clears _preloadTask either way so a later call does not await the same task.
                    _mainVm = new MainViewModel(_supabase, _keyStore);
                }
                finally
                {
                    _preloadTask = null;
                }
            }
            else
            {
                _mainVm = new MainViewModel(_supabase, _keyStore);
            }

            var vmForWin = _mainVm;
            // Attached before the window is built around the view model.
            if (_searchCache != null) vmForWin.AttachSearchCache(_searchCache);
            var win = new MainWindow(vmForWin);
            // Per-user settings switch to the signed-in user's id here, before the server settings
            // are merged further down.
            SettingsService.SwitchUser(_supabase.UserId);

            // The saved session supplies window geometry and rail state before the window is
            // shown, and the open content later through RestoreSessionAsync; with no saved session
            // the window keeps its defaults.
            var session = SessionService.Load();
            if (session != null) win.ApplyGeometry(session);
            if (session != null) vmForWin.IsRailExpanded = session.RailExpanded;

            // 로그인 창을 숨기기 전에 메인 창을 먼저 띄우고 로딩 화면을 보여준다(창 전환 단절감 방지).
            // 사전로드로 이미 준비된 경우는 예외.
            if (!alreadyLoaded) vmForWin.IsLoading = true;

            if (handOffFrom is not null && loginSnapshot is not null)
            {
                win.ShowInPlaceOf(handOffFrom, loginSnapshot);
            }
            else
            {
                // 로그인 창이 없는 경로(사전로드 해제 등)는 기존 방식
                win.Show();
            }
            MainWindow = win;

            // 업데이트 실패 고지는 창이 뜬 뒤 백그라운드 우선순위로 띄운다.
            if (_updateFailedNotice)
            {
                // Cleared before queueing so a later StartMainAsync in the same run does not show
                // the notice again.
                _updateFailedNotice = false;
                Dispatcher.BeginInvoke(ShowUpdateFailedNotice, System.Windows.Threading.DispatcherPriority.Background);
            }

            // The outer finally reveals the main window however loading ends. The inner finally
            // takes the loading screen down at ContextIdle priority, which runs after pending
            // layout and render work, and it runs even when LoadAllDataAsync throws.
            try
            {
                if (!alreadyLoaded)
                {
                    try
                    {
                        vmForWin.LoadUserSettings();
                        await vmForWin.LoadAllDataAsync();
                    }
                    finally
                    {
                        // 로딩이 어떻게 끝나든 로딩 화면은 반드시 내려가도록 ContextIdle 우선순위로 비운다.
                        await Current.Dispatcher.InvokeAsync(() => vmForWin.IsLoading = false, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                }
                // ApplyServerSettings receives the server copy and the current local theme and
                // returns a theme only when one should be applied; the font scale is then reloaded
                // after the merge and the view model refreshes its settings.
                var serverTheme = SettingsService.ApplyServerSettings(await serverSettingsTask, CurrentTheme);
                if (serverTheme != null) SetTheme(serverTheme);
                SetFontScale(SettingsService.LoadFontScale());
                vmForWin.RefreshSettings();

                // Neither call is awaited: pushing local changes to the server and refreshing the
                // search cache run while the session is restored.
                SettingsService.PushServerChangesAsync(_supabase);
                _searchCacheSync?.SyncAsync();
                if (session != null)
                {
                    await vmForWin.RestoreSessionAsync(session);
                }
            }
            finally
            {
                win.RevealFromLogin();
            }
            // Popup windows come back only after the main window is revealed; image prefetch
            // starts without being awaited.
            await vmForWin.RestorePopupWindowsAsync();
            vmForWin.PrefetchQuickNoteImagesAsync();

            // Session state is saved when the view model asks and again when the main window
            // closes; both paths take the view model's session, add the window geometry, then
            // save.
            vmForWin.RequestSessionSave = () =>
            {
                var s = vmForWin.GetSession();
                win.CaptureGeometry(s);
                SessionService.Save(s);
            };
            win.Closing += (_, _) =>
            {
                var s = vmForWin.GetSession();
                win.CaptureGeometry(s);
                SessionService.Save(s);
            };

            win.PlayEntranceAnimation();

            // Auto-lock starts only after the main window is up and only when enabled in settings;
            // the minutes value comes from settings unchanged.
            if (SettingsService.LoadAutoLockEnabled())
            {
                ApplyAutoLock(true, SettingsService.LoadAutoLockMinutes());
            }
        }

        /// <summary>
        /// Queued at Background priority by StartMainAsync so the dialog follows the main window's
        /// first render. Declining ends here; accepting opens the installer download address
        /// through the shell, and a failure to start it is ignored.
        /// </summary>
        private void ShowUpdateFailedNotice()
        {
            // 업데이트 실패 고지 — ConfirmDialog로
            if (!ConfirmDialog.Show("업데이트 다시 설치 필요",
                "최신 버전을 받았지만 보안 프로그램·권한 문제로 자동 적용이 완료되지 못했습니다.\n" +
                "지금 실행 중인 창은 최신 버전이지만, 다시 켜면 이전 버전으로 돌아갑니다.\n\n" +
                "최신 설치 파일을 받아 다시 설치하시겠습니까?",
                "설치 파일 받기", "IconDownload", danger: false))
                return;
            try
            {
                Process.Start(new ProcessStartInfo("https://downloads.example/installer/Setup.msi") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Always discards the old timer first, so a new minutes value restarts the countdown from
        /// zero and enabled false leaves no timer. Each tick calls LockScreen, which stops the
        /// timer, so one idle period produces one lock. Example: 5 minutes gives a lock 5 minutes
        /// after this call or after the last ResetAutoLockTimer.
        /// </summary>
        public void ApplyAutoLock(bool enabled, int minutes)
        {
            _autoLockTimer?.Stop();
            _autoLockTimer = null;

            if (!enabled) return;

            _autoLockTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(minutes)
            };
            _autoLockTimer.Tick += (_, _) => LockScreen();
            _autoLockTimer.Start();
        }

        /// <summary>
        /// Stopping and starting a running DispatcherTimer restarts its interval, which pushes back
        /// the idle lock; a stopped or missing timer is left alone, so activity while locked does
        /// not restart it.
        /// </summary>
        public void ResetAutoLockTimer()
        {
            if (_autoLockTimer == null || !_autoLockTimer.IsEnabled) return;
            _autoLockTimer.Stop();
            _autoLockTimer.Start();
        }

        /// <summary>
        /// Raised at the end of SetFontScale with the scale value, after every size resource has
        /// been replaced.
        /// </summary>
        public static event System.Action<int>? FontScaleChanged;

        /// <summary>
        /// Scale 1 adds 2 to every font size and to the header button size; any other value uses
        /// the base sizes. Rail sizes take the smaller set only for 0, and the day-cell circle gets
        /// the smaller top margin only for 1. Example: scale 1 gives Fs14 16.0 and HdrBtnSize 30.0,
        /// while scale 0 keeps Fs14 at 14.0 and sets RailWidth to 54.0.
        /// </summary>
        public void SetFontScale(int scale)
        {
            var r = Current.Resources;
            var fsOffset = (scale == 1) ? 2 : 0;
            // Stored as double because FontSize, Width and Height are double properties; a
            // resource of another numeric type would not apply to them.
            foreach (var b in FontSizeBases) r[$"Fs{b}"] = (double)(b + fsOffset);
            r["HdrBtnSize"]    = (double)(28 + fsOffset);
            r["RailWidth"]     = scale == 0 ? 54.0 : 56.0;
            r["RailExpandedWidth"] = scale == 0 ? 172.0 : 182.0;
            r["RailBtnSize"]   = scale == 0 ? 36.0 : 38.0;
            r["RailIconSize"]  = scale == 0 ? 16.0 : 18.0;
            r["RailAvatarSize"] = scale == 0 ? 28.0 : 30.0;
            r["DayCellCirclePadding"] = new Thickness(0);
            r["DayCellCircleMargin"]  = scale == 1 ? new Thickness(0, 2, 0, 0) : new Thickness(0, 4, 0, 0);
            r["CardStarMargin"] = scale == 0
                ? new Thickness(-1, -2, 7, 0)
                : new Thickness(-1, -1, 7, 0);
            FontScaleChanged?.Invoke(scale);
        }

        /// <summary>
        /// Raised as the last step of SetTheme, after resources, icons and the theme file are
        /// updated, with the validated theme name.
        /// </summary>
        public static event Action<string>? ThemeChanged;
        /// <summary>
        /// Clears the key and stops auto-lock, then covers every visible non-login window with an
        /// unlock window. If a non-minimised main window is among them, the unlock window takes its
        /// place and the rest hide in its callback; otherwise they hide at once and the unlock
        /// window opens alone. Unlocking restores the same windows, reveals the main window and
        /// restarts the timer.
        /// </summary>
        public void LockScreen()
        {
            if (_isLocked) return;
            _isLocked = true;
            _autoLockTimer?.Stop();
            _keyStore.ClearKey();

            // The list is taken before the unlock window exists, so it never contains the lock
            // window, and it is exactly what the unlock handler shows again.
            var windowsToRestore = Windows.Cast<Window>().Where(w => w is not AuthWindow && w.IsVisible).ToList();
            var main = windowsToRestore.OfType<MainWindow>().FirstOrDefault(w => w.WindowState != WindowState.Minimized);

            var unlockVm = new UnlockViewModel(_supabase, _keyStore);
            var lockWin = new AuthWindow(unlockVm);
            if (main is not null)
                lockWin.ShowInPlaceOf(main, () => { foreach (var w in windowsToRestore) w.Hide(); });
            else
            {
                foreach (var w in windowsToRestore) w.Hide();
                lockWin.Show();
            }

            // The restore is queued on the dispatcher rather than run inside the unlock view
            // model's event. On the hand-off path the timer restarts only in the reveal callback;
            // on the fallback path the lock window hides, the windows reappear, the timer restarts
            // and the lock window closes.
            unlockVm.UnlockSuccess += _ =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _isLocked = false;
                    if (main is not null)
                    {
                        main.ShowInPlaceOf(lockWin, lockWin.FreezeForHandOff(), () =>
                        {
                            main.RevealFromLogin();
                            foreach (var w in windowsToRestore.Where(w => w != main)) w.Show();
                            _autoLockTimer?.Start();
                        });
                    }
                    else
                    {
                        lockWin.Hide();
                        foreach (var w in windowsToRestore.Where(w => w != main)) w.Show();
                        _autoLockTimer?.Start();
                        lockWin.Close();
                    }
                });
            };
        }
        /// <summary>The window and tray icon of a theme.</summary>
        internal static Uri ThemeIconUri(string theme)
        {
            var icoFile = theme switch
            {
                "dark" or "midnight" => "app-dark.ico",
                "soft" or "softpink" => "app-soft.ico",
                _                    => "app-minimal.ico",
            };
            // Pack URI into the app's embedded resources; the six themes share three icon files.
            return new Uri($"pack://application:,,,/Resources/Logos/{icoFile}", UriKind.Absolute);
        }

        /// <summary>
        /// Replaces the colour, brush and size resources views use by key, from one of six
        /// palettes. Names IsKnownTheme rejects become minimal. dark and midnight set isDark, soft
        /// and softpink set isSoft, and those flags choose syntax colours, shadows and overlays. A
        /// new theme needs IsKnownTheme, a palette branch, a rail colour, an icon mapping and,
        /// where fitting, a flag; otherwise it gets minimal's values.
        /// </summary>
        public void SetTheme(string theme)
        {
            // Linear blend from a at t=0 to b at t=1, rounding each channel. Example with
            // minimal's panel (255,255,255) and primary (37,99,235) at t=0.22: red
            // 255−218×0.22=207.04→207, green 255−156×0.22=220.68→221, blue 255−20×0.22=250.6→251,
            // giving (207,221,251). Alpha is not carried over, so the result is opaque.
            Color Mix(Color a, Color b, double t) => Color.FromRgb(
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));

            // 알 수 없는 테마(구 설정 파일 등)는 minimal로 간주
            if (!SettingsService.IsKnownTheme(theme)) theme = "minimal";

            var r = Current.Resources;
            bool isDark = (theme == "dark" || theme == "midnight");
            bool isSoft = (theme == "soft" || theme == "softpink");

            // Every branch below must assign all nineteen of these colours; C# definite assignment
            // rejects a branch that misses one.
            Color bg, panel, panelSoft, line, text, muted, primary, primaryHover, primaryPressed, primarySoft, bubble, bubbleBorder;
            Color danger, checkedBg, checkedBorder, checkedText, star, sidebarSubText, today;
            if (theme == "midnight")
            {
                bg             = Color.FromRgb(17, 24, 39);
                panel          = Color.FromRgb(31, 41, 55);
                panelSoft      = Color.FromRgb(41, 53, 72);
                line           = Color.FromRgb(55, 65, 81);
                text           = Color.FromRgb(229, 231, 235);
                muted          = Color.FromRgb(156, 163, 175);
                primary        = Color.FromRgb(96, 165, 250);
                primaryHover   = Color.FromRgb(59, 130, 246);
                primaryPressed = Color.FromRgb(37, 99, 235);
                primarySoft    = Color.FromRgb(30, 58, 95);
                bubble         = Color.FromRgb(31, 41, 55);
                bubbleBorder   = Color.FromRgb(55, 65, 81);
                danger         = Color.FromRgb(248, 113, 113);
                checkedBg      = Color.FromRgb(22, 54, 47);
                checkedBorder  = Color.FromRgb(30, 94, 76);
                checkedText    = Color.FromRgb(154, 199, 178);
                star           = Color.FromRgb(251, 191, 36);
                sidebarSubText = Color.FromRgb(203, 213, 225);
                today          = Color.FromRgb(251, 191, 36);
            }
            else if (theme == "dark")
            {
                bg             = Color.FromRgb(31, 31, 30);
                panel          = Color.FromRgb(39, 39, 39);
                panelSoft      = Color.FromRgb(47, 47, 47);
                line           = Color.FromRgb(64, 64, 64);
                text           = Color.FromRgb(232, 232, 232);
                muted          = Color.FromRgb(170, 170, 170);
                primary        = Color.FromRgb(194, 98, 42);
                primaryHover   = Color.FromRgb(181, 87, 31);
                primaryPressed = Color.FromRgb(160, 76, 24);
                primarySoft    = Color.FromRgb(67, 67, 67);
                bubble         = Color.FromRgb(54, 54, 54);
                bubbleBorder   = Color.FromRgb(66, 66, 66);
                danger         = Color.FromRgb(239, 68, 68);
                checkedBg      = Color.FromRgb(33, 40, 34);
                checkedBorder  = Color.FromRgb(56, 96, 56);
                checkedText    = Color.FromRgb(134, 239, 172);
                star           = Color.FromRgb(251, 191, 36);
                sidebarSubText = Color.FromRgb(204, 204, 204);
                today          = Color.FromRgb(249, 115, 22);
            }
            else if (theme == "softpink")
            {
                bg             = Color.FromRgb(255, 247, 250);
                panel          = Color.FromRgb(255, 252, 253);
                panelSoft      = Color.FromRgb(252, 239, 244);
                line           = Color.FromRgb(235, 207, 217);
                text           = Color.FromRgb(59, 41, 49);
                muted          = Color.FromRgb(115, 87, 99);
                primary        = Color.FromRgb(181, 74, 107);
                primaryHover   = Color.FromRgb(159, 62, 92);
                primaryPressed = Color.FromRgb(132, 49, 73);
                primarySoft    = Color.FromRgb(242, 201, 215);
                bubble         = Color.FromRgb(248, 220, 230);
                bubbleBorder   = Color.FromRgb(232, 191, 207);
                danger         = Color.FromRgb(194, 65, 62);
                checkedBg      = Color.FromRgb(233, 245, 236);
                checkedBorder  = Color.FromRgb(158, 216, 174);
                checkedText    = Color.FromRgb(49, 94, 66);
                star           = Color.FromRgb(154, 101, 11);
                sidebarSubText = muted;
                today          = Color.FromRgb(154, 101, 11);
            }
            else if (theme == "soft")
            {
                bg             = Color.FromRgb(242, 237, 230);
                panel          = Color.FromRgb(250, 247, 242);
                panelSoft      = Color.FromRgb(236, 231, 222);
                line           = Color.FromRgb(216, 210, 198);
                text           = Color.FromRgb(42, 38, 32);
                muted          = Color.FromRgb(90, 84, 72);
                primary        = Color.FromRgb(92, 140, 74);
                primaryHover   = Color.FromRgb(78, 122, 62);
                primaryPressed = Color.FromRgb(66, 104, 52);
                primarySoft    = Color.FromRgb(222, 236, 214);
                bubble         = Color.FromRgb(230, 240, 222);
                bubbleBorder   = Color.FromRgb(194, 216, 176);
                danger         = Color.FromRgb(217, 95, 95);
                checkedBg      = Color.FromRgb(212, 237, 202);
                checkedBorder  = Color.FromRgb(143, 196, 126);
                checkedText    = Color.FromRgb(42, 82, 32);
                star           = Color.FromRgb(201, 124, 26);
                sidebarSubText = muted;
                today          = Color.FromRgb(234, 118, 44);
            }
            else if (theme == "gray")
            {
                bg             = Color.FromRgb(243, 244, 246);
                panel          = Color.FromRgb(255, 255, 255);
                panelSoft      = Color.FromRgb(229, 231, 235);
                line           = Color.FromRgb(209, 213, 219);
                text           = Color.FromRgb(31, 41, 55);
                muted          = Color.FromRgb(95, 103, 116);
                primary        = Color.FromRgb(75, 85, 99);
                primaryHover   = Color.FromRgb(55, 65, 81);
                primaryPressed = Color.FromRgb(31, 41, 55);
                primarySoft    = Color.FromRgb(217, 221, 227);
                bubble         = Color.FromRgb(226, 229, 233);
                bubbleBorder   = Color.FromRgb(199, 205, 212);
                danger         = Color.FromRgb(194, 65, 62);
                checkedBg      = Color.FromRgb(231, 246, 235);
                checkedBorder  = Color.FromRgb(158, 221, 174);
                checkedText    = Color.FromRgb(53, 94, 59);
                star           = Color.FromRgb(161, 98, 7);
                sidebarSubText = muted;
                today          = Color.FromRgb(161, 98, 7);
            }
            else
            {
                // minimal (기본)
                bg             = Color.FromRgb(248, 250, 252);
                panel          = Color.FromRgb(255, 255, 255);
                panelSoft      = Color.FromRgb(241, 245, 249);
                line           = Color.FromRgb(226, 232, 240);
                text           = Color.FromRgb(15, 23, 42);
                muted          = Color.FromRgb(71, 85, 105);
                primary        = Color.FromRgb(37, 99, 235);
                primaryHover   = Color.FromRgb(29, 78, 216);
                primaryPressed = Color.FromRgb(30, 64, 175);
                primarySoft    = Color.FromRgb(219, 234, 254);
                bubble         = Color.FromRgb(238, 244, 255);
                bubbleBorder   = Color.FromRgb(197, 216, 248);
                danger         = Color.FromRgb(239, 68, 68);
                checkedBg      = Color.FromRgb(240, 253, 244);
                checkedBorder  = Color.FromRgb(134, 239, 172);
                checkedText    = Color.FromRgb(22, 101, 52);
                star           = Color.FromRgb(245, 158, 11);
                sidebarSubText = muted;
                today          = Color.FromRgb(249, 115, 22);
            }

            // Raw Color values are stored here and brushes built from the same colours further
            // down, so XAML can use either form.
            r["BgColor"]            = bg;
            r["PanelColor"]         = panel;
            r["PanelSoftColor"]     = panelSoft;
            r["LineColor"]          = line;
            r["TextColor"]          = text;
            r["TextMutedColor"]     = muted;
            r["PrimaryColor"]       = primary;
            r["PrimaryHoverColor"]  = primaryHover;
            r["PrimaryPressedColor"] = primaryPressed;
            r["PrimarySoftColor"]   = primarySoft;
            r["BubbleColor"]        = bubble;
            r["BubbleBorderColor"]  = bubbleBorder;

            ElneRo.Views.IconColors.ApplyTheme(
                isDark, text, bg, panel, panelSoft, primarySoft);

            // Each assignment stores a new brush object; DynamicResource references pick up the
            // replacement, while StaticResource references keep the object they first resolved.
            r["BgBrush"]         = new SolidColorBrush(bg);
            var railBg = theme switch
            {
                "midnight"  => Color.FromRgb(11, 16, 27),
                "dark"      => Color.FromRgb(23, 23, 22),
                "softpink"  => Color.FromRgb(247, 232, 238),
                "soft"      => Color.FromRgb(231, 225, 215),
                "gray"      => Color.FromRgb(232, 234, 237),
                _           => Color.FromRgb(236, 240, 244),
            };
            r["RailBgBrush"]     = new SolidColorBrush(railBg);
            // Primary at alpha 41 of 255, about 16 % opacity.
            r["GroupActiveTintBrush"] = new SolidColorBrush(Color.FromArgb(41, primary.R, primary.G, primary.B));
            // Hover and press tints are translucent white on dark themes and translucent black on
            // light ones, so they shade over any background.
            r["RailHoverBrush"]  = new SolidColorBrush(isDark ? Color.FromArgb(0x12, 255, 255, 255) : Color.FromArgb(0x0F, 0, 0, 0));
            r["RailPressedBrush"]= new SolidColorBrush(isDark ? Color.FromArgb(0x1F, 255, 255, 255) : Color.FromArgb(0x1A, 0, 0, 0));
            r["SidebarCardShadowOpacity"] = isDark ? 0.35 : 0.11;
            r["PanelBrush"]      = new SolidColorBrush(panel);
            r["PanelSoftBrush"]  = new SolidColorBrush(panelSoft);
            r["LineBrush"]       = new SolidColorBrush(line);
            r["SelectedCardBorderBrush"] = new SolidColorBrush(Color.FromArgb(20, text.R, text.G, text.B));
            // Selected-card fill runs left to right from panel blended 22 % toward primary down to
            // plain panel at 80 % of the width; the border does the same with line blended 40 %
            // toward primary.
            r["RoomCardSelectedBrush"]   = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(Mix(panel, primary, 0.22), 0.0), new GradientStop(panel, 0.8) },
                new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));
            r["RoomCardSelectedBorderBrush"] = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(Mix(line, primary, 0.4), 0.0), new GradientStop(line, 0.8) },
                new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));
            // Dark themes use a stronger chip background alpha, 56 against 36, and blend chip text
            // less toward primary, 45 % against 55 %.
            r["TagChipBgBrush"]         = new SolidColorBrush(Color.FromArgb((byte)(isDark ? 56 : 36), primary.R, primary.G, primary.B));
            r["TagChipTextBrush"]       = new SolidColorBrush(Mix(text, primary, isDark ? 0.45 : 0.55));
            r["TextBrush"]       = new SolidColorBrush(text);
            r["TextMutedBrush"]  = new SolidColorBrush(muted);
            r["PrimaryBrush"]    = new SolidColorBrush(primary);
            r["TabFocusRingBrush"] = new SolidColorBrush(Color.FromArgb(140, primary.R, primary.G, primary.B));
            r["SelectionRingBrush"] = new SolidColorBrush(Color.FromArgb(102, primary.R, primary.G, primary.B));
            // Dark themes tint table highlights with primarySoft at alpha 128 and draw the line in
            // a fixed grey; light themes tint with primary at alpha 32 and draw the line in the
            // same colour at alpha 85.
            var hlBase = isDark ? primarySoft : primary;
            var hlAlpha = (byte)(isDark ? 128 : 32);
            r["TableHighlightBrush"] = new SolidColorBrush(Color.FromArgb(hlAlpha, hlBase.R, hlBase.G, hlBase.B));
            r["TableHighlightLineBrush"] = isDark
                ? new SolidColorBrush(Color.FromRgb(94, 94, 94))
                : new SolidColorBrush(Color.FromArgb(85, hlBase.R, hlBase.G, hlBase.B));
            r["PrimarySoftBrush"]= new SolidColorBrush(primarySoft);
            r["BubbleBrush"]     = new SolidColorBrush(bubble);
            r["BubbleBorderBrush"]= new SolidColorBrush(bubbleBorder);
            r["DangerBrush"]     = new SolidColorBrush(danger);
            // Success colour depends only on the dark flag, not on the individual theme.
            var successColor = isDark ? Color.FromRgb(34, 197, 94) : Color.FromRgb(21, 128, 61);
            r["SuccessColor"]    = successColor;
            r["SuccessBrush"]    = new SolidColorBrush(successColor);

            // Statistic tiles have one dark and one light colour set; soft, softpink, gray and
            // minimal share the light set.
            if (isDark)
            {
                r["StatBlueBgBrush"]   = new SolidColorBrush(Color.FromRgb(30, 45, 74));
                r["StatBlueFgBrush"]   = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                r["StatOrangeBgBrush"] = new SolidColorBrush(Color.FromRgb(66, 44, 22));
                r["StatOrangeFgBrush"] = new SolidColorBrush(Color.FromRgb(251, 146, 60));
                r["StatGreenBgBrush"]  = new SolidColorBrush(Color.FromRgb(22, 51, 34));
                r["StatGreenFgBrush"]  = new SolidColorBrush(Color.FromRgb(74, 222, 128));
                r["StatVioletBgBrush"] = new SolidColorBrush(Color.FromRgb(46, 35, 74));
                r["StatVioletFgBrush"] = new SolidColorBrush(Color.FromRgb(167, 139, 250));
            }
            else
            {
                r["StatBlueBgBrush"]   = new SolidColorBrush(Color.FromRgb(219, 234, 254));
                r["StatBlueFgBrush"]   = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                r["StatOrangeBgBrush"] = new SolidColorBrush(Color.FromRgb(255, 237, 213));
                r["StatOrangeFgBrush"] = new SolidColorBrush(Color.FromRgb(249, 115, 22));
                r["StatGreenBgBrush"]  = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                r["StatGreenFgBrush"]  = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                r["StatVioletBgBrush"] = new SolidColorBrush(Color.FromRgb(237, 233, 254));
                r["StatVioletFgBrush"] = new SolidColorBrush(Color.FromRgb(124, 58, 237));
            }
            r["ImageViewerCtrlHoverBrush"] = new SolidColorBrush(
                isDark ? Color.FromArgb(51, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0));
            r["SidebarSubTextColor"] = sidebarSubText;
            r["SidebarSubTextBrush"] = new SolidColorBrush(sidebarSubText);
            // Dark themes use a fixed light grey for rail icons; light themes reuse the muted text
            // colour.
            var railIcon = isDark
                ? Color.FromRgb(196, 196, 196)
                : muted;
            r["RailIconColor"] = railIcon;
            r["RailIconBrush"]   = new SolidColorBrush(railIcon);

            r["BubbleCheckedBgColor"]     = checkedBg;
            r["BubbleCheckedBorderColor"] = checkedBorder;
            r["BubbleCheckedTextColor"]   = checkedText;
            // Dark themes use stronger shadows, a wider blur radius and wider shadow margins than
            // light themes.
            r["CheckedBubbleOpacity"]     = isDark ? 0.30 : 0.40;
            r["ShadowColor"] = Colors.Black;
            r["ShadowOpacity"] = isDark ? 0.68 : 0.35;
            r["PopupShadowOpacity"] = isDark ? 0.42 : 0.18;
            r["WindowShadowBlurRadius"] = isDark ? 48.0 : 40.0;
            r["WindowShadowOuterMargin"] = isDark ? new Thickness(22) : new Thickness(20);
            r["WindowShadowInnerMargin"] = isDark ? new Thickness(3) : new Thickness(1);
            r["StarBrush"] = new SolidColorBrush(star);
            r["TodayColor"] = today;
            r["TodayBrush"] = new SolidColorBrush(today);
            // Badge colour is primary moved a quarter of the way toward white, with the casts
            // truncating. Text colour follows the brightness 0.299R+0.587G+0.114B on a 0–1 scale:
            // above 0.62 dark text, otherwise white. Example: midnight's primary (96,165,250)
            // gives (135,187,251), brightness about 0.70, so dark text; minimal's (37,99,235)
            // gives (91,138,240), about 0.53, so white.
            var badgeBg = Color.FromRgb(
                (byte)(primary.R + (255 - primary.R) * 0.25),
                (byte)(primary.G + (255 - primary.G) * 0.25),
                (byte)(primary.B + (255 - primary.B) * 0.25));
            r["CountBadgeBrush"] = new SolidColorBrush(badgeBg);
            var nr = badgeBg.R / 255.0; var ng = badgeBg.G / 255.0; var nb = badgeBg.B / 255.0;
            double bLum = 0.299 * nr + 0.587 * ng + 0.114 * nb;
            r["CountBadgeTextBrush"] = new SolidColorBrush(bLum > 0.62 ? Color.FromRgb(31, 41, 55) : Colors.White);

            // Code blocks reuse the page palette: background, border, text and label colours come
            // straight from the theme, and hover is primary at a low alpha, 24 on dark themes and
            // 26 on light ones.
            var codeBg        = bg;
            var codeBorder    = line;
            var codeText      = text;
            var codeMuted     = muted;
            var codeLabelBg   = bubble;
            var codeLabelBdr  = bubbleBorder;
            var codeLabelText = primary;
            var codeHover     = Color.FromArgb(isDark ? (byte)24 : (byte)26, primary.R, primary.G, primary.B);

            r["CodeBgBrush"]        = new SolidColorBrush(codeBg);
            r["CodeBorderBrush"]    = new SolidColorBrush(codeBorder);
            r["CodeTextBrush"]      = new SolidColorBrush(codeText);
            r["CodeMutedBrush"]     = new SolidColorBrush(codeMuted);
            r["CodeLabelBgBrush"]   = new SolidColorBrush(codeLabelBg);
            r["CodeLabelBorderBrush"]= new SolidColorBrush(codeLabelBdr);
            r["CodeLabelTextBrush"] = new SolidColorBrush(codeLabelText);
            r["CodeHoverBrush"]     = new SolidColorBrush(codeHover);

            // Token colours come in three sets picked by the flags: dark, soft, and the light set
            // shared by minimal and gray. As with the palette, each branch must assign every
            // variable.
            Color codeKeyword, codeString, codeNumber, codeBoolean, codeComment, codeOperator, codeFunction, codeType, codeProperty, codeTag;
            Color codeAttr, codeValue, codePunctuation;

            if (isDark)
            {
                codeKeyword = Color.FromRgb(199, 146, 234);
                codeString = Color.FromRgb(236, 196, 141);
                codeNumber = Color.FromRgb(247, 140, 108);
                codeBoolean = Color.FromRgb(255, 203, 107);
                codeComment = Color.FromRgb(106, 153, 85);
                codeOperator = Color.FromRgb(137, 221, 255);
                codeFunction = Color.FromRgb(130, 170, 255);
                codeType = Color.FromRgb(255, 203, 107);
                codeProperty = Color.FromRgb(130, 170, 255);
                codeTag = Color.FromRgb(240, 113, 120);

                codeAttr = Color.FromRgb(195, 232, 141);
                codeValue = Color.FromRgb(236, 196, 141);
                codePunctuation = Color.FromRgb(232, 232, 232);
            }
            else if (isSoft)
            {
                codeKeyword = Color.FromRgb(122, 79, 154);
                codeString = Color.FromRgb(154, 95, 28);
                codeNumber = Color.FromRgb(184, 92, 56);
                codeBoolean = Color.FromRgb(122, 79, 154);
                codeComment = Color.FromRgb(92, 140, 74);
                codeOperator = Color.FromRgb(63, 127, 143);
                codeFunction = Color.FromRgb(79, 111, 159);
                codeType = Color.FromRgb(138, 106, 47);
                codeProperty = Color.FromRgb(79, 111, 159);
                codeTag = Color.FromRgb(184, 92, 56);

                codeAttr = Color.FromRgb(92, 140, 74);
                codeValue = Color.FromRgb(154, 95, 28);
                codePunctuation = Color.FromRgb(58, 52, 43);
            }
            else
            {
                codeKeyword = Color.FromRgb(124, 58, 237);
                codeString = Color.FromRgb(180, 83, 9);
                codeNumber = Color.FromRgb(220, 38, 38);
                codeBoolean = Color.FromRgb(147, 51, 234);
                codeComment = Color.FromRgb(21, 128, 61);
                codeOperator = Color.FromRgb(8, 145, 178);
                codeFunction = Color.FromRgb(37, 99, 235);
                codeType = Color.FromRgb(202, 138, 4);
                codeProperty = Color.FromRgb(37, 99, 235);
                codeTag = Color.FromRgb(220, 38, 38);

                codeAttr = Color.FromRgb(21, 128, 61);
                codeValue = Color.FromRgb(180, 83, 9);
                codePunctuation = Color.FromRgb(51, 65, 85);
            }

            r["CodeKeywordBrush"] = new SolidColorBrush(codeKeyword);
            r["CodeStringBrush"] = new SolidColorBrush(codeString);
            r["CodeNumberBrush"] = new SolidColorBrush(codeNumber);
            r["CodeBooleanBrush"] = new SolidColorBrush(codeBoolean);
            r["CodeCommentBrush"] = new SolidColorBrush(codeComment);
            r["CodeOperatorBrush"] = new SolidColorBrush(codeOperator);
            r["CodeFunctionBrush"] = new SolidColorBrush(codeFunction);
            r["CodeTypeBrush"] = new SolidColorBrush(codeType);
            r["CodePropertyBrush"] = new SolidColorBrush(codeProperty);
            r["CodeTagBrush"] = new SolidColorBrush(codeTag);

            // C# and SQL highlighting have their own colours, chosen by the same three-way split.
            Color csKeyword, csType, csFunction, csVariable, csString, csNumber, csComment, csOperator, csBrace;
            Color sqlKeyword, sqlFunction, sqlSchema, sqlTable, sqlColumn, sqlAlias, sqlString, sqlNumber, sqlComment, sqlOperator;

            if (isDark)
            {
                csKeyword = Color.FromRgb(86, 156, 214);
                csType = Color.FromRgb(78, 201, 176);
                csFunction = Color.FromRgb(220, 220, 170);
                csVariable = Color.FromRgb(156, 220, 254);
                csString = Color.FromRgb(206, 145, 120);
                csNumber = Color.FromRgb(181, 206, 168);
                csComment = Color.FromRgb(106, 153, 85);
                csOperator = Color.FromRgb(212, 212, 212);
                csBrace = Color.FromRgb(255, 215, 0);

                sqlKeyword = Color.FromRgb(86, 156, 214);
                sqlFunction = Color.FromRgb(220, 220, 170);
                sqlSchema = Color.FromRgb(204, 155, 117);
                sqlTable = Color.FromRgb(138, 136, 211);
                sqlColumn = Color.FromRgb(78, 201, 176);
                sqlAlias = Color.FromRgb(212, 212, 212);
                sqlString = Color.FromRgb(215, 186, 125);
                sqlNumber = Color.FromRgb(181, 206, 168);
                sqlComment = Color.FromRgb(106, 153, 85);
                sqlOperator = Color.FromRgb(212, 212, 212);
            }
            else if (isSoft)
            {
                csKeyword = Color.FromRgb(122, 79, 154);
                csType = Color.FromRgb(63, 127, 127);
                csFunction = Color.FromRgb(138, 106, 47);
                csVariable = Color.FromRgb(79, 111, 159);
                csString = Color.FromRgb(154, 95, 28);
                csNumber = Color.FromRgb(92, 140, 74);
                csComment = Color.FromRgb(110, 138, 82);
                csOperator = Color.FromRgb(58, 52, 43);
                csBrace = Color.FromRgb(176, 106, 24);

                sqlKeyword = Color.FromRgb(47, 111, 154);
                sqlFunction = Color.FromRgb(138, 106, 47);
                sqlSchema = Color.FromRgb(138, 90, 48);
                sqlTable = Color.FromRgb(90, 88, 154);
                sqlColumn = Color.FromRgb(42, 138, 120);
                sqlAlias = Color.FromRgb(58, 52, 43);
                sqlString = Color.FromRgb(154, 122, 58);
                sqlNumber = Color.FromRgb(92, 140, 74);
                sqlComment = Color.FromRgb(90, 122, 68);
                sqlOperator = Color.FromRgb(58, 52, 43);
            }
            else
            {
                csKeyword = Color.FromRgb(0, 0, 255);
                csType = Color.FromRgb(38, 127, 153);
                csFunction = Color.FromRgb(121, 94, 38);
                csVariable = Color.FromRgb(0, 16, 128);
                csString = Color.FromRgb(163, 21, 21);
                csNumber = Color.FromRgb(9, 134, 88);
                csComment = Color.FromRgb(0, 128, 0);
                csOperator = Color.FromRgb(0, 0, 0);
                csBrace = Color.FromRgb(0, 0, 0);

                sqlKeyword = Color.FromRgb(0, 95, 184);
                sqlFunction = Color.FromRgb(121, 94, 38);
                sqlSchema = Color.FromRgb(121, 94, 38);
                sqlTable = Color.FromRgb(75, 72, 170);
                sqlColumn = Color.FromRgb(26, 135, 114);
                sqlAlias = Color.FromRgb(48, 48, 48);
                sqlString = Color.FromRgb(121, 94, 38);
                sqlNumber = Color.FromRgb(9, 134, 88);
                sqlComment = Color.FromRgb(0, 128, 0);
                sqlOperator = Color.FromRgb(0, 0, 0);
            }

            r["CsKeywordBrush"] = new SolidColorBrush(csKeyword);
            r["CsTypeBrush"] = new SolidColorBrush(csType);
            r["CsFunctionBrush"] = new SolidColorBrush(csFunction);
            r["CsVariableBrush"] = new SolidColorBrush(csVariable);
            r["CsStringBrush"] = new SolidColorBrush(csString);
            r["CsNumberBrush"] = new SolidColorBrush(csNumber);
            r["CsCommentBrush"] = new SolidColorBrush(csComment);
            r["CsOperatorBrush"] = new SolidColorBrush(csOperator);
            r["CsBraceBrush"] = new SolidColorBrush(csBrace);

            r["SqlKeywordBrush"] = new SolidColorBrush(sqlKeyword);
            r["SqlFunctionBrush"] = new SolidColorBrush(sqlFunction);
            r["SqlSchemaBrush"] = new SolidColorBrush(sqlSchema);
            r["SqlTableBrush"] = new SolidColorBrush(sqlTable);
            r["SqlColumnBrush"] = new SolidColorBrush(sqlColumn);
            r["SqlAliasBrush"] = new SolidColorBrush(sqlAlias);
            r["SqlStringBrush"] = new SolidColorBrush(sqlString);
            r["SqlNumberBrush"] = new SolidColorBrush(sqlNumber);
            r["SqlCommentBrush"] = new SolidColorBrush(sqlComment);
            r["SqlOperatorBrush"] = new SolidColorBrush(sqlOperator);

            r["CodeAttrBrush"] = new SolidColorBrush(codeAttr);
            r["CodeValueBrush"] = new SolidColorBrush(codeValue);
            r["CodePunctuationBrush"] = new SolidColorBrush(codePunctuation);

            // 창·트레이 아이콘: 테마별 로고
            var icoUri = ThemeIconUri(theme);
            try
            {
                // When no stream comes back, no icon changes, and any exception is swallowed so an
                // icon problem never stops the theme change. The BitmapImage loads fully during
                // EndInit because of OnLoad, and freezing it lets one instance serve every open
                // window.
                var res = GetResourceStream(icoUri);
                if (res?.Stream != null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = icoUri;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    foreach (Window win in Current.Windows) win.Icon = bmp;

                    // The same resource stream, rewound to its start, feeds a System.Drawing.Icon
                    // for the tray; only the app's main window type gets it, so while a login
                    // window is MainWindow the tray icon is not updated.
                    res.Stream.Position = 0;
                    var ico = new System.Drawing.Icon(res.Stream);
                    (MainWindow as MainWindow)?.UpdateTrayIcon(ico);
                }
            }
            catch { }

            // The validated name is saved on every call so the next start's LoadSavedTheme reads
            // it; a failed write only loses that persistence. CurrentTheme and ThemeChanged follow
            // the save.
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ThemeFile)!);
                System.IO.File.WriteAllText(ThemeFile, theme);
            }
            catch { }
            CurrentTheme = theme;
            ThemeChanged?.Invoke(theme);
        }

        /// <summary>
        /// ThemeFile wins when present; otherwise MainThemeFile is tried. The text is trimmed, so a
        /// trailing newline does not turn a known name into an unknown one. With no readable file
        /// the result is dark, and SetTheme still maps any unknown name to minimal.
        /// </summary>
        private static string LoadSavedTheme()
        {
            try
            {
                var file = File.Exists(ThemeFile) ? ThemeFile : MainThemeFile;
                if (File.Exists(file))
                    return File.ReadAllText(file).Trim();
            }
            catch { }
            return "dark";
        }

        /// <summary>
        /// Appends a block with a local timestamp, the source tag and the exception's ToString
        /// text, which includes type, message, stack trace and inner exceptions, to crash.log in
        /// the app-data folder, creating the folder when missing. A null exception writes nothing,
        /// and write errors are swallowed so logging never throws from inside the crash handlers.
        /// </summary>
        private static void LogException(string source, Exception? ex)
        {
            if (ex == null) return;
            try
            {
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "crash.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                File.AppendAllText(log, $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] ===\n{ex}\n\n");
            }
            catch { }
        }

        /// <summary>
        /// HRESULT tested by IsTransientRenderFailure; unchecked is needed because the literal is
        /// larger than int.MaxValue and must wrap to a negative int to compare with
        /// Exception.HResult.
        /// </summary>
        private const int UceerrRenderThreadFailure = unchecked((int)0x88980406);

        /// <summary>
        /// Walks the exception and each inner exception, returning true as soon as one is a
        /// COMException with that HRESULT, so a wrapped render failure is recognised as well.
        /// </summary>
        private static bool IsTransientRenderFailure(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is System.Runtime.InteropServices.COMException && e.HResult == UceerrRenderThreadFailure)
                    return true;
            }
            return false;
        }

        // ================================================================
        // 단일 인스턴스 hand-off
        // ================================================================
        internal static readonly uint ShowMeMsg;

        /// <summary>
        /// Posts the registered message to all top-level windows through HWND_BROADCAST and returns
        /// without waiting; whichever window of the running copy handles ShowMeMsg decides what
        /// happens next, and a failed post is ignored.
        /// </summary>
        private static void ActivateExistingInstance()
        {
            try
            {
                PostMessage(HWND_BROADCAST, ShowMeMsg, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }

        [DllImport("user32.dll")]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Starts a hidden PowerShell script that waits for this process to end and relaunches the
        /// same exe, then closes this process. The script checks this process id up to 50 times at
        /// 100 ms, about five seconds, then starts the exe with its folder as working directory
        /// whether or not the old process is gone, and deletes itself. Single quotes in the path
        /// are doubled because it sits in single-quoted PowerShell strings. Any failure is
        /// swallowed and the app still exits.
        /// </summary>
        public static void RestartApplication()
        {
            try
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    // 짧은 PowerShell로 현재 프로세스가 완전히 사라진 직후 새 exe를 실행한다.
                    var escaped = exe.Replace("'", "''");
                    var currentPid = Environment.ProcessId;
                    var ps1 = Path.Combine(Path.GetTempPath(), "tellator_restart.ps1");
                    File.WriteAllText(ps1,
                        $"$target = {currentPid}\n" +
                        "for ($i = 0; $i -lt 50; $i++) {\n" +
                        "  if (-not (Get-Process -Id $target -ErrorAction SilentlyContinue)) { break }\n" +
                        "  Start-Sleep -Milliseconds 100\n" +
                        "}\n" +
                        $"Start-Process -FilePath '{escaped}' -WorkingDirectory (Split-Path '{escaped}')\n" +
                        "Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -ErrorAction SilentlyContinue\n",
                        ScriptFile.Ps1);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{ps1}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = false
                    });
                }
            }
            catch { }

            // When the app's main window is MainWindow, exit goes through its RequestExit;
            // otherwise the app shuts down directly.
            if (Current.MainWindow is MainWindow mw)
            {
                mw.RequestExit();
                return;
            }
            Current.Shutdown();
        }

        /// <summary>
        /// Waits at most three seconds for FlushPendingChecksAsync, then continues either way.
        /// ReleaseMutex throws when the calling thread does not own the mutex, which is why it has
        /// its own try; Dispose then closes the handle.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { _mainVm?.FlushPendingChecksAsync().Wait(TimeSpan.FromSeconds(3)); }
            catch { }
            try { _singleInstanceMutex?.ReleaseMutex(); }
            catch { }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Reads appsettings.json from the exe folder. Supabase.Url and Supabase.AnonKey are
        /// required: a missing file throws FileNotFoundException and a missing property throws from
        /// GetProperty. Upload.ProxyUrl is optional, and a missing section, a missing property or a
        /// JSON null all give an empty string. Example: a file with only a Supabase object holding
        /// Url and AnonKey returns those two values and an empty upload URL.
        /// </summary>
        private static (string Url, string AnonKey, string UploadProxyUrl) LoadConfig()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (!File.Exists(path))
                throw new FileNotFoundException("appsettings.json이 없습니다.", path);

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var supabase = root.GetProperty("Supabase");
            // Upload 섹션·ProxyUrl은 선택 사항(아직 배치 전이면 비어 있음)
            var uploadProxyUrl = root.TryGetProperty("Upload", out var upload) && upload.TryGetProperty("ProxyUrl", out var proxyUrl)
                ? (proxyUrl.GetString() ?? "") : "";
            return (
                supabase.GetProperty("Url").GetString()!,
                supabase.GetProperty("AnonKey").GetString()!,
                uploadProxyUrl
            );
        }
    }
}
