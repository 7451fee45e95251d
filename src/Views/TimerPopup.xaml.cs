/*
 * The user's one countdown timer. It keeps running with no window open; StateTick reports
 * (remaining, total, isActive, isPaused) to the memo views several times a second, and ShowPopup
 * opens a small card in the bottom slot with the time and pause/stop buttons. When the time is up
 * the card opens by itself. Every change is written to the user's timer_states row, and changes
 * made on another device arrive over realtime and replace the local state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ElneRo.Behaviors;
using ElneRo.Models;
using ElneRo.Services;

namespace ElneRo.Views;

public partial class TimerPopup : PopupWindowBase
{
    public static event Action<TimeSpan, TimeSpan, bool, bool>? StateTick;

    private static readonly string DeviceId = Guid.NewGuid().ToString();
    private static readonly DispatcherTimer Ticker = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private static TimeSpan _total;
    private static DateTime _endUtc;
    private static TimeSpan _pausedRemaining;
    private static bool _active, _paused;
    private static bool _dbSync;
    private static TimerPopup? _window;

    protected override bool ReservesBottomSlot => true;

    static TimerPopup() => Ticker.Tick += (_, _) => Tick();

    private TimerPopup()
    {
        InitializeComponent();
        Closed += (_, _) => _window = null;
        Refresh();
    }

    private static SupabaseService? Supa => (Application.Current as App)?.Supabase;

    private static TimeSpan Remaining =>
        !_active ? TimeSpan.Zero : _paused ? _pausedRemaining
        : _endUtc > DateTime.UtcNow ? _endUtc - DateTime.UtcNow : TimeSpan.Zero;

    private static void Tick()
    {
        if (_active && !_paused && Remaining <= TimeSpan.Zero)
        {
            _active = false;
            Ticker.Stop();
            Push();
            ShowPopup();
        }
        Refresh();
    }

    private static void Refresh()
    {
        var remaining = Remaining;
        StateTick?.Invoke(remaining, _total, _active, _paused);
        if (_window == null) return;
        _window.TimeText.Text = TimerBlockParser.DisplayText(TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds)));
        _window.Progress.Value = _total.TotalSeconds > 0 ? 1 - remaining.TotalSeconds / _total.TotalSeconds : 1;
        _window.PauseBtn.Content = _paused ? "계속" : "일시정지";
        _window.PauseBtn.IsEnabled = _active;
    }

    /// <summary>Starts a new timer of the given length, replacing any running one, without opening the card.</summary>
    public static void StartNewBackground(TimeSpan duration)
    {
        _total = duration;
        _endUtc = DateTime.UtcNow + duration;
        _active = true;
        _paused = false;
        Ticker.Start();
        Push();
        Refresh();
    }

    public static void TogglePause()
    {
        if (!_active) return;
        if (_paused) { _endUtc = DateTime.UtcNow + _pausedRemaining; _paused = false; }
        else { _pausedRemaining = Remaining; _paused = true; }
        Push();
        Refresh();
    }

    public static void Stop()
    {
        _active = _paused = false;
        _total = TimeSpan.Zero;
        Ticker.Stop();
        Push();
        Refresh();
    }

    public static void ShowPopup()
    {
        if (_window != null) { _window.Activate(); return; }
        _window = new TimerPopup();
        _window.Show();
    }

    /// <summary>Resumes ticking and reports the current state, for a view that opens while a timer runs.</summary>
    public static void RestoreIfActive()
    {
        if (_active && !_paused) Ticker.Start();
        Refresh();
    }

    /// <summary>Reads the stored timer and follows changes from other devices.</summary>
    public static async Task InitDbSyncAsync()
    {
        var supa = Supa;
        if (_dbSync || supa == null) return;
        _dbSync = true;
        var row = await supa.FetchTimerStateAsync();
        if (row != null) Apply(row);
        await supa.SubscribeTimerStateChangesAsync(r =>
            Application.Current.Dispatcher.Invoke(() => { if (r.DeviceId != DeviceId) Apply(r); }));
    }

    /// <summary>Stops following the stored timer and forgets the local one, at logout.</summary>
    public static void ResetDbSync()
    {
        _dbSync = false;
        _active = _paused = false;
        _total = TimeSpan.Zero;
        Ticker.Stop();
        _window?.Close();
        Refresh();
    }

    private static void Apply(TimerStateRow r)
    {
        _total = TimeSpan.FromSeconds(r.TotalSeconds);
        _paused = r.Paused;
        _pausedRemaining = TimeSpan.FromSeconds(r.RemainingSeconds);
        _endUtc = r.EndEpoch is { } end ? DateTimeOffset.FromUnixTimeMilliseconds(end).UtcDateTime : DateTime.UtcNow;
        _active = !r.Done && (r.Paused || _endUtc > DateTime.UtcNow);
        if (_active && !_paused) Ticker.Start(); else Ticker.Stop();
        Refresh();
    }

    private static void Push()
    {
        var supa = Supa;
        if (!_dbSync || supa == null) return;
        long? end = _active && !_paused ? new DateTimeOffset(_endUtc).ToUnixTimeMilliseconds() : null;
        _ = supa.UpsertTimerStateAsync(_total.TotalSeconds, end, Remaining.TotalSeconds, _paused, !_active, DeviceId)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => TogglePause();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Stop();
        CloseWithAnimation();
    }
}
