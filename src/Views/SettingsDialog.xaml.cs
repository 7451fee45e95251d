/*
 * Code-behind for the settings view. It fills the controls from persisted settings while a loading
 * flag is set, then sends toggle, selection and card changes through a 350 ms debounce timer. When
 * the timer fires, ApplySettings saves locally in one batch, applies theme, font and auto-lock to
 * the running app, and starts a server push. Category buttons choose the visible panel and load
 * the changelog on first use. The PIN section re-verifies the account password, then stores or
 * erases an encrypted copy of the in-memory key on the server. The host supplies the lock and
 * logout callbacks and listens for CloseRequested, which is raised only after any pending save is
 * flushed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElneRo.Services;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace ElneRo.Views
{
    public partial class SettingsDialog : System.Windows.Controls.UserControl
    {
        // Callbacks set by the host so these actions happen in one place (no duplicated logic).
        public Action? LockRequested { get; set; }
        public Action? LogoutRequested { get; set; }

        /// <summary>
        /// If the host has not set a callback, the null-conditional invoke makes these buttons do
        /// nothing.
        /// </summary>
        private void LockNowBtn_Click(object sender, RoutedEventArgs e) => LockRequested?.Invoke();
        private void LogoutBtn_Click(object sender, RoutedEventArgs e) => LogoutRequested?.Invoke();

        /// <summary>
        /// Must match one of the six keys in LoadCurrentTheme and UpdateThemeSelectionVisual, or no
        /// theme card is highlighted.
        /// </summary>
        private string _selectedTheme = "minimal";
        /// <summary>
        /// Kept so ThemeCard_Click can re-run SetCategory and restyle the active category button
        /// with the new theme's brushes.
        /// </summary>
        private string _selectedCategory = "general";
        /// <summary>
        /// Only 1, 5, 10, 30 and 60 have buttons. Any other stored value is still saved back, but
        /// no button shows as selected.
        /// </summary>
        private int _selectedLockMinutes = 5;
        /// <summary>
        /// The font card tags map 0 to small and 1 to large. Any other value highlights neither
        /// card.
        /// </summary>
        private int _selectedFontScale;

        // Per-account data-at-rest PIN UI: the four digit boxes.
        private System.Windows.Controls.TextBox[] _settingPinBoxes;
        /// <summary>
        /// True while SetPinBtn_Click derives and saves the key, so SettingPinBox_TextChanged
        /// cannot re-enable the Set button during that await.
        /// </summary>
        private bool _pinSetBusy;

        // Auto-save: every change applies and persists immediately (no save button).
        // Toggle Checked/Unchecked and selection changes bubble up here; a short
        // debounce coalesces the events a single change fires. Auto-save is armed
        // only after the control has loaded, so merely opening Settings never saves.
        private System.Windows.Threading.DispatcherTimer? _autoSaveTimer;
        /// <summary>
        /// Set once, after Loaded plus a dispatcher pass at Background priority, and never cleared.
        /// </summary>
        private bool _autoSaveReady;

        /// <summary>
        /// Starts true so no save can be scheduled before the first LoadCurrentSettings finishes
        /// writing control values.
        /// </summary>
        private bool _loadingSettings = true;
        // Guards against a re-entrant apply while one is already in progress.
        private bool _applyingSettings;

        // Notes (changelog) page state, paged 10 per page.
        private const int NotesPageSize = 10;
        /// <summary>
        /// Loaded the first time the Notes category opens, then reused for the rest of this
        /// instance's lifetime.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<UpdateNoteRelease>? _notes;
        /// <summary>
        /// Holds the page index returned by UpdateNotes.Page, not the index that was requested.
        /// Prev and Next step from this value.
        /// </summary>
        private int _notesPage;

        /// <summary>
        /// Raised by TryCloseWithConfirm only after any pending auto-save has been applied.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist. Loading comes before
        /// InitAutoSave, so the initial IsChecked writes reach no auto-save handler.
        /// </summary>
        public SettingsDialog()
        {
            InitializeComponent();
            LoadCurrentSettings();
            InitAutoSave();
        }

        /// <summary>Populates every Settings control from the persisted user settings and the active selection.</summary>
        public void LoadCurrentSettings()
        {
            // Wrapped in try/finally so an exception partway through the load still clears the
            // flag.
            _loadingSettings = true;
            try
            {
                // ON/OFF setting toggles
                AutoLoginToggle.IsChecked = SettingsService.LoadAutoLogin();
                CloseToTrayToggle.IsChecked = SettingsService.LoadCloseToTray();
                DoubleClickCheckToggle.IsChecked = SettingsService.LoadDoubleClickToCheck();
                HideMessageTimeToggle.IsChecked = SettingsService.LoadHideMessageTime();
                ShowDateWithTimeToggle.IsChecked = SettingsService.LoadShowDateWithTime();
                // The Checked and Unchecked handler fires only when the value changes, so an
                // unchanged false would leave the row's visibility stale without this direct call.
                UpdateShowDateWithTimeVisibility();

                // Auto-lock
                var autoLock = SettingsService.LoadAutoLockEnabled();
                AutoLockToggle.IsChecked = autoLock;
                _selectedLockMinutes = SettingsService.LoadAutoLockMinutes();
                // Set directly for the same reason: AutoLockToggle_Changed runs only when
                // IsChecked actually changes.
                AutoLockTimePanel.Visibility = autoLock ? Visibility.Visible : Visibility.Collapsed;
                // Reads _selectedLockMinutes, so it must follow the assignment above.
                UpdateLockTimeVisual();
                PinOnLoginToggle.IsChecked = SettingsService.LoadPinOnLogin();

                // Theme
                _selectedTheme = LoadCurrentTheme();
                UpdateThemeSelectionVisual();

                // Font size
                _selectedFontScale = SettingsService.LoadFontScale();
                UpdateFontSelectionVisual();

                // Hide monitoring tab for non-admin
                CatMonitorBtn.Visibility = ((App)Application.Current).Supabase.IsAdmin
                    ? Visibility.Visible : Visibility.Collapsed;

                // Each load returns the view to the General category.
                SetCategory("general");

                // Data-at-rest PIN section state for this account.
                _settingPinBoxes = new[] { SettingPin1, SettingPin2, SettingPin3, SettingPin4 };
                // Iterates _settingPinBoxes, so the array must be built on the line just above
                // first.
                UpdatePinSectionVisual();
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        /// <summary>Returns the persisted theme name, falling back to "minimal" when the file is missing or invalid.</summary>
        private static string LoadCurrentTheme()
        {
            // Any read error is swallowed and falls through to the "minimal" default.
            try
            {
                var path = App.ThemeFile;
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    // An exact, case-sensitive match after Trim. For example, " dark\n" returns
                    // "dark", while "Dark" falls back to "minimal".
                    if (content is "minimal" or "soft" or "dark" or "gray" or "softpink" or "midnight")
                        return content;
                }
            }
            catch { }
            return "minimal";
        }

        /// <summary>Switches the visible settings category and toggles each category button's active look.</summary>
        private void Category_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the category key that SetCategory compares against.
            if (sender is Button btn && btn.Tag is string key)
                SetCategory(key);
        }

        /// <summary>Highlights the chosen category button and shows only that category's settings panel.</summary>
        private void SetCategory(string key)
        {
            _selectedCategory = key;
            foreach (var (btn, btnKey) in new[] {
                (CatGeneralBtn, "general"), (CatChatBtn, "chat"),
                (CatThemeFontBtn, "themefont"),
                (CatSecurityBtn, "security"), (CatNotesBtn, "notes"),
                (CatMonitorBtn, "monitor")
            })
            {
                // Brushes are looked up again on each call, so re-running this after a theme
                // switch picks up the new theme's resources.
                if (btnKey == key)
                {
                    // Active category gets the soft primary tint; inactive
                    // buttons fall back to the style's background.
                    btn.Background = (Brush)FindResource("PrimarySoftBrush");
                    btn.FontWeight = FontWeights.SemiBold;
                    btn.Foreground = (Brush)FindResource("TextBrush");
                }
                else
                {
                    // ClearValue removes the local value so the style's Transparent setter applies
                    // again. Assigning a brush would leave a local value that outranks the style.
                    btn.ClearValue(Button.BackgroundProperty);
                    btn.FontWeight = FontWeights.Medium;
                    btn.Foreground = (Brush)FindResource("TextBrush");
                }
            }
            GeneralPanel.Visibility      = key == "general"    ? Visibility.Visible : Visibility.Collapsed;
            ChatPanel.Visibility         = key == "chat"       ? Visibility.Visible : Visibility.Collapsed;
            ThemeFontPanel.Visibility    = key == "themefont"  ? Visibility.Visible : Visibility.Collapsed;
            SecurityPanel.Visibility     = key == "security"   ? Visibility.Visible : Visibility.Collapsed;
            NotesPanel.Visibility        = key == "notes"      ? Visibility.Visible : Visibility.Collapsed;
            MonitorView.Visibility       = key == "monitor"    ? Visibility.Visible : Visibility.Collapsed;
            if (key == "notes")
            {
                // The ??= loads the notes once per instance. Each visit to this category then
                // renders the first page.
                _notes ??= UpdateNotes.Load();
                RenderNotesPage(0);
            }
            if (key == "monitor")
                MonitorView.Refresh();
        }

        private void HideMessageTimeToggle_Changed(object sender, RoutedEventArgs e)
        {
            UpdateShowDateWithTimeVisibility();
        }

        /// <summary>Shows the show-date-with-time row only while message times are visible.</summary>
        private void UpdateShowDateWithTimeVisibility()
        {
            // IsChecked is a nullable bool, so "== true" treats null as unchecked.
            bool hideTime = HideMessageTimeToggle.IsChecked == true;
            ShowDateWithTimePanel.Visibility = hideTime ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── Notes (changelog) — paged 10 per page ──────────────────────────

        private void RenderNotesPage(int page)
        {
            // A null list is replaced by an empty one. Example: if Page returns current 2 and
            // total 3, the text reads "3 / 3", Prev is enabled and Next is disabled.
            var (items, current, total) = UpdateNotes.Page(_notes ?? Array.Empty<UpdateNoteRelease>(), page, NotesPageSize);
            _notesPage = current;
            NotesList.ItemsSource = items;
            // The pager is hidden when total is 0 or 1.
            NotesPager.Visibility = total > 1 ? Visibility.Visible : Visibility.Collapsed;
            NotesPageText.Text = $"{current + 1} / {total}";
            NotesPrevBtn.IsEnabled = current > 0;
            NotesNextBtn.IsEnabled = current < total - 1;
        }

        /// <summary>
        /// These pass the stored index plus or minus one; RenderNotesPage then keeps whatever index
        /// UpdateNotes.Page reports.
        /// </summary>
        private void NotesPrevBtn_Click(object sender, RoutedEventArgs e) => RenderNotesPage(_notesPage - 1);
        private void NotesNextBtn_Click(object sender, RoutedEventArgs e) => RenderNotesPage(_notesPage + 1);

        private void ThemeCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border card && card.Tag is string theme)
            {
                _selectedTheme = theme;
                // Apply this preview theme live.
                (Application.Current as App)?.SetTheme(theme);
                // These visuals assigned brush objects from the old theme, so they are recomputed
                // here to pick up the new theme's resources.
                UpdateThemeSelectionVisual();
                UpdateFontSelectionVisual();
                SetCategory(_selectedCategory);
                // Refresh the lock-delay buttons so they pick up the new theme's brushes.
                UpdateLockTimeVisual();
                // Card clicks are mouse events on a Border, not Checked or SelectionChanged, so
                // they do not reach the routed auto-save handlers and must schedule the save
                // themselves.
                ScheduleAutoSave();
            }
        }

        private void FontSizeCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The tag must parse as an int; a non-numeric tag is ignored and nothing is saved.
            if (sender is Border card && card.Tag is string value && int.TryParse(value, out int scale))
            {
                _selectedFontScale = scale;
                (Application.Current as App)?.SetFontScale(_selectedFontScale);
                UpdateFontSelectionVisual();
                ScheduleAutoSave();
            }
        }

        private void UpdateFontSelectionVisual()
        {
            var selectedBorder = (Brush)FindResource("PrimaryBrush");
            var normalBorder = (Brush)FindResource("LineBrush");
            var cards = new[]
            {
                (FontCard_Small, FontRadioDot_Small, 0),
                (FontCard_Large, FontRadioDot_Large, 1)
            };
            foreach (var (card, dot, value) in cards)
            {
                // Example: with scale 1, the Large card gets the primary border and its dot, and
                // the Small card gets the line brush.
                bool selected = _selectedFontScale == value;
                card.BorderBrush = selected ? selectedBorder : normalBorder;
                dot.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void UpdateThemeSelectionVisual()
        {
            var selectedBorder = (Brush)FindResource("PrimaryBrush");
            var normalBorder   = (Brush)FindResource("LineBrush");
            var cards = new[]
            {
                (ThemeCard_Minimal,   ThemeRadioDot_Minimal,   "minimal"),
                (ThemeCard_Soft,      ThemeRadioDot_Soft,      "soft"),
                (ThemeCard_Dark,      ThemeRadioDot_Dark,      "dark"),
                (ThemeCard_Gray,      ThemeRadioDot_Gray,      "gray"),
                (ThemeCard_SoftPink,  ThemeRadioDot_SoftPink,  "softpink"),
                (ThemeCard_Midnight,  ThemeRadioDot_Midnight,  "midnight")
            };
            foreach (var (card, dot, theme) in cards)
            {
                bool selected = _selectedTheme == theme;
                card.BorderBrush = selected ? selectedBorder : normalBorder;
                dot.Visibility   = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void AutoLockToggle_Changed(object sender, RoutedEventArgs e)
        {
            bool on = AutoLockToggle.IsChecked == true;
            // Only changes visibility. The enabled state is read from the toggle in
            // ApplySettingsCore, and the Checked and Unchecked events themselves reach the
            // auto-save handler.
            AutoLockTimePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LockTimeBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // The Tag holds the delay in minutes, as a string such as "30".
            if (sender is Border border && border.Tag is string tagStr && int.TryParse(tagStr, out int minutes))
            {
                _selectedLockMinutes = minutes;
                UpdateLockTimeVisual();
                ScheduleAutoSave();
            }
        }

        /// <summary>Reflects the selected lock-delay choice in the option buttons using theme tints.</summary>
        private void UpdateLockTimeVisual()
        {
            var selectedBorder = (Brush)FindResource("PrimaryBrush");
            var selectedBg     = (Brush)FindResource("PrimarySoftBrush");
            var normalBorder   = (Brush)FindResource("LineBrush");
            var normalBg       = (Brush)FindResource("PanelBrush");
            var normalFg       = (Brush)FindResource("TextBrush");
            var mutedFg        = (Brush)FindResource("TextMutedBrush");

            foreach (var (border, minutes) in new[]
            {
                (LockTimeBtn1,  1), (LockTimeBtn5,  5),
                (LockTimeBtn10, 10), (LockTimeBtn30, 30), (LockTimeBtn60, 60)
            })
            {
                bool selected = _selectedLockMinutes == minutes;
                border.Background = selected ? selectedBg : normalBg;
                border.BorderBrush = selected ? selectedBorder : normalBorder;
                // A selected option's text uses the primary brush, the same brush as its border;
                // unselected text uses the muted brush.
                if (border.Child is TextBlock tb)
                    tb.Foreground = selected ? selectedBorder : mutedFg;
            }
        }

        /// <summary>Shows either the set action or the clear action; the digit entry starts collapsed.</summary>
        private void UpdatePinSectionVisual()
        {
            // HasPin decides whether the set action or the clear action is offered.
            bool isSet = ((App)Application.Current).Supabase.HasPin();
            PinSetupTriggerBtn.Visibility = isSet ? Visibility.Collapsed : Visibility.Visible;
            ClearPinBtn.Visibility = isSet ? Visibility.Visible : Visibility.Collapsed;
            PinInputArea.Visibility = Visibility.Collapsed;
            PinErrorText.Visibility = Visibility.Collapsed;
            // Each assignment raises TextChanged; with empty text there is no focus move, and the
            // Set button's enabled state is recomputed as false.
            foreach (var box in _settingPinBoxes)
                box.Text = "";
            SetPinBtn.IsEnabled = false;
        }

        private void PinSetupTriggerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reveal the 4-digit entry only after explicitly starting a new PIN setup.
            PinSetupTriggerBtn.Visibility = Visibility.Collapsed;
            PinInputArea.Visibility = Visibility.Visible;
            // Starts entry at the first digit box.
            SettingPin1.Focus();
        }

        /// <summary>Auto-advances focus between the 4 digit boxes and enables Set at exactly 4 digits.</summary>
        private void SettingPinBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox box) return;

            // XAML caps each box at one character. A non-digit is wiped, and the resulting
            // empty-text TextChanged passes through without effect.
            if (box.Text.Length > 0 && !char.IsDigit(box.Text[0]))
            {
                box.Text = "";
                return;
            }

            int idx = Array.IndexOf(_settingPinBoxes, box);
            // idx < 3 stops the auto-advance at the fourth box.
            if (box.Text.Length == 1 && idx < 3)
                _settingPinBoxes[idx + 1].Focus();

            var pin = string.Concat(_settingPinBoxes.Select(b => b.Text));
            // Example: boxes "1", "2", "3", "" give "123", so the button stays disabled. The busy
            // check also keeps it disabled while a set is in progress.
            SetPinBtn.IsEnabled = pin.Length == 4 && pin.All(char.IsDigit) && !_pinSetBusy;
            PinErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>Lets Backspace in an empty box move focus back to the previous box.</summary>
        private void SettingPinBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox box) return;
            int idx = Array.IndexOf(_settingPinBoxes, box);
            // Example: with boxes "1", "2", "", "", Backspace in the third box focuses the second
            // and clears it. Handled stops the key from also being processed.
            if (e.Key == Key.Back && box.Text.Length == 0 && idx > 0)
            {
                _settingPinBoxes[idx - 1].Focus();
                // Clear raises TextChanged, which recomputes the Set button's state.
                _settingPinBoxes[idx - 1].Clear();
                e.Handled = true;
            }
        }

        /// <summary>
        /// "Set / replace PIN": verify the account password (server re-auth), derive a key
        /// from the PIN and store the current crypto key encrypted under it on the server.
        /// Requires the current crypto key in memory — i.e. an unlocked session.
        /// </summary>
        private async void SetPinBtn_Click(object sender, RoutedEventArgs e)
        {
            var pin = string.Concat(_settingPinBoxes.Select(b => b.Text));
            // The digits are checked again here, so the flow continues only with a full four-digit
            // PIN.
            if (pin.Length != 4 || !pin.All(char.IsDigit)) return;

            var app = (App)Application.Current;
            var account = PromptDialog.Show("PIN 설정 확인", "계정 비밀번호를 다시 입력하세요.",
                usePassword: true);
            // A null result ends the flow before any server call.
            if (account is null) return;

            // The password is verified before the key store is read.
            if (!await app.Supabase.VerifyPasswordAsync(account))
            {
                ConfirmDialog.Alert("인증 실패", "비밀번호가 올바르지 않습니다.");
                return;
            }

            var key = app.KeyStore.GetKey();
            var userId = app.Supabase.UserId;
            // DeriveKey needs the user id as its second input, and Encrypt needs the in-memory
            // key. If either is missing, the error text is shown instead.
            if (key is null || userId is null)
            {
                PinErrorText.Text = "현재 잠금 해제 상태에서만 PIN을 설정할 수 있습니다.";
                PinErrorText.Visibility = Visibility.Visible;
                return;
            }

            // The busy flag and the disabled button block a second submit while the awaits below
            // are pending.
            _pinSetBusy = true;
            SetPinBtn.IsEnabled = false;
            PinErrorText.Visibility = Visibility.Collapsed;
            try
            {
                // Key derivation runs off the UI thread.
                var kek = await Task.Run(() => CryptoService.DeriveKey(pin, userId));
                // The current key is Base64-encoded, encrypted under the PIN-derived key, and the
                // resulting string is what the server stores.
                string newJson = CryptoService.Encrypt(kek, Convert.ToBase64String(key));
                await app.Supabase.SavePinKeyAsync(newJson);
                // If the view was unloaded during the await, the UI updates are skipped.
                if (!IsLoaded) return;

                foreach (var box in _settingPinBoxes) box.Text = "";
                UpdatePinSectionVisual();
            }
            catch
            {
                if (!IsLoaded) return;
                // Any failure in derivation, encryption or saving shows one generic message. The
                // typed digits are kept, and Set is enabled again for a retry.
                PinErrorText.Text = "PIN 설정 중 오류가 발생했습니다.";
                PinErrorText.Visibility = Visibility.Visible;
                SetPinBtn.IsEnabled = true;
            }
            finally { _pinSetBusy = false; }
        }

        /// <summary>
        /// "Clear PIN": verify the account password, then erase this account's PIN key on the server.
        /// </summary>
        private async void ClearPinBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clearing asks for the password before the app instance is even looked up.
            var account = PromptDialog.Show("PIN 삭제", "계정 비밀번호를 입력하세요.",
                usePassword: true);
            if (account is null) return;

            var app = (App)Application.Current;
            if (!await app.Supabase.VerifyPasswordAsync(account))
            {
                ConfirmDialog.Alert("인증 실패", "비밀번호가 올바르지 않습니다.");
                return;
            }

            // Disabled for the duration of the server call so the clear cannot be sent twice.
            ClearPinBtn.IsEnabled = false;
            try
            {
                await app.Supabase.ClearPinKeyAsync();
                if (!IsLoaded) return;
                UpdatePinSectionVisual();
            }
            catch
            {
                if (!IsLoaded) return;
                PinErrorText.Text = "PIN 삭제 중 오류가 발생했습니다.";
                PinErrorText.Visibility = Visibility.Visible;
            }
            finally { if (IsLoaded) ClearPinBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Wires the changed-setting auto-save. Checked/Unchecked and SelectionChanged are
        /// handled for the whole subtree, including events already marked handled, so every
        /// toggle and selector inside the dialog schedules a save.
        /// </summary>
        private void InitAutoSave()
        {
            // The final true also receives events already marked handled. Because the handlers sit
            // on the whole control, toggles that have their own handlers, and any toggle or
            // selector inside MonitorView, also schedule a save.
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(AutoSave_Changed), true);
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(AutoSave_Changed), true);
            AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler(AutoSave_Changed), true);

            // Debounce example: three toggles clicked 200 ms apart restart the timer each time,
            // giving one ApplySettings call 350 ms after the last click.
            _autoSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // The timer is stopped before applying so each burst of changes produces a single
            // apply.
            _autoSaveTimer.Tick += (_, _) => { _autoSaveTimer!.Stop(); ApplySettings(); };

            // Arm auto-save only after the control is loaded and the dispatcher has
            // processed pending work at background priority, so load-time sets never save.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => _autoSaveReady = true),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// One method serves both handler types, since SelectionChangedEventArgs derives from
        /// RoutedEventArgs.
        /// </summary>
        private void AutoSave_Changed(object sender, RoutedEventArgs e) => ScheduleAutoSave();

        private void ScheduleAutoSave()
        {
            // Skipped before arming, while loading, and during an apply, so control writes made by
            // an apply cannot queue another save.
            if (!_autoSaveReady || _loadingSettings || _applyingSettings || _autoSaveTimer == null) return;
            // Stop then Start restarts the full interval from now.
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        private void FlushAutoSave()
        {
            // IsEnabled is true only while a save is pending, so closing with no changes writes
            // nothing.
            if (_autoSaveTimer == null || !_autoSaveTimer.IsEnabled) return;
            _autoSaveTimer.Stop();
            ApplySettings();
        }

        // The header close button saves pending changes, then closes the settings view.
        private void BackBtn_Click(object sender, RoutedEventArgs e) => TryCloseWithConfirm();

        /// <summary>Flushes any pending auto-save and asks the host to close the view.</summary>
        public void TryCloseWithConfirm()
        {
            // The flush runs before the event so the host sees settings already persisted when it
            // tears the view down.
            FlushAutoSave();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Public flush so the host can finish an in-flight changed-setting save before the view closes.</summary>
        public void FlushPendingSave() => FlushAutoSave();

        /// <summary>
        /// Applies + persists every setting, then pushes the synced ones to the server.
        /// </summary>
        private void ApplySettings()
        {
            // Re-entrancy guard: a nested call returns immediately.
            if (_applyingSettings) return;
            _applyingSettings = true;
            try
            {
                // One batched save for the whole toggle/theme/UI-scale fan-out.
                SettingsService.BeginBatchSave();
                try
                {
                    ApplySettingsCore();
                }
                finally
                {
                    SettingsService.EndBatchSave();
                }
            }
            finally
            {
                _applyingSettings = false;
            }
            // Reached only when the apply completed without throwing. The push is discarded rather
            // than awaited, so its failures are not observed here.
            if (Application.Current is App app) _ = SettingsService.PushServerChangesAsync(app.Supabase);
        }

        private void ApplySettingsCore()
        {
            bool autoLogin = AutoLoginToggle.IsChecked == true;
            bool doubleClick = DoubleClickCheckToggle.IsChecked == true;

            // App setting toggles
            SettingsService.SaveAutoLogin(autoLogin);
            // While auto-login is off, stored credentials are cleared on every apply, not only
            // when the toggle changes.
            if (!autoLogin) SettingsService.ClearAutoLoginCredentials();
            SettingsService.SaveCloseToTray(CloseToTrayToggle.IsChecked == true);
            SettingsService.SaveDoubleClickToCheck(doubleClick);
            SettingsService.SaveHideMessageTime(HideMessageTimeToggle.IsChecked == true);
            SettingsService.SaveShowDateWithTime(ShowDateWithTimeToggle.IsChecked == true);
            // Font scale and lock minutes are saved regardless of any toggle state.
            SettingsService.SaveFontScale(_selectedFontScale);

            // Auto-lock
            bool autoLock = AutoLockToggle.IsChecked == true;
            SettingsService.SaveAutoLockEnabled(autoLock);
            SettingsService.SaveAutoLockMinutes(_selectedLockMinutes);

            var pinOnLogin = PinOnLoginToggle.IsChecked == true;
            SettingsService.SavePinOnLogin(pinOnLogin);

            // Apply theme and auto-lock timer to the running app
            if (Application.Current is App app)
            {
                // Theme and font are applied again even when a card click already previewed them,
                // keeping the running app in step with what was saved.
                app.SetTheme(_selectedTheme);
                app.SetFontScale(_selectedFontScale);

                // Passes both the enabled flag and the delay, so the running timer follows the
                // saved pair.
                app.ApplyAutoLock(autoLock, _selectedLockMinutes);
            }
        }
    }
}
