/*
 * Holds one process-wide online flag, reached through the Instance singleton and starting online.
 * Successful database actions reset a failure counter and set online; failures count only when
 * IsNetworkError finds a network cause, going offline at the second in a row. A Realtime socket
 * coming online sets the flag and clears the counter; a socket going down leaves both to the
 * action failures.
 * Changes are marshalled to the WPF dispatcher so bindings to IsOnline and IsOffline update on the
 * UI thread.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElneRo.Services;

/// <summary>
/// 앱 표면의 단일 온라인 상태.
/// 네트워크 판별 액션 단위 성공/실패로 판정한다.
/// </summary>
public partial class ConnectivityService : ObservableObject
{
    public static ConnectivityService Instance { get; } = new();

    // 연속 N회 네트워크 실패를 끊김으로 판정 — 일시 오류 1회는 무시
    private const int FailuresToGoOffline = 2;
    /// <summary>
    /// Guarded by _gate, since reports can arrive from several threads.
    /// </summary>
    private int _consecutiveFailures;

    [ObservableProperty] private bool _isOnline = true;

    private readonly object _gate = new();

    private ConnectivityService() { }

    public bool IsOffline => !IsOnline;

    /// <summary>
    /// IsOffline is derived from IsOnline, so its change is raised here too.
    /// </summary>
    partial void OnIsOnlineChanged(bool value) => OnPropertyChanged(nameof(IsOffline));

    /// <summary>DB 액션 성공 — 온라인으로 복귀시킨다</summary>
    public void ReportSuccess()
    {
        lock (_gate) _consecutiveFailures = 0;
        Set(true);
    }

    /// <summary>DB 액션 실패 — 네트워크 오류일 때만 끊김으로 센다</summary>
    public void ReportFailure(Exception ex)
    {
        // Non-network errors leave the count untouched, so they neither break nor extend a run:
        // network, other error, network still reaches 2 and goes offline.
        if (!IsNetworkError(ex)) return;

        bool trip;
        lock (_gate) trip = ++_consecutiveFailures >= FailuresToGoOffline;
        if (trip) Set(false);
    }

    /// <summary>Realtime 소켓 상태(보조 신호) — 복귀는 즉시, 끊김은 액션 실패 카운트를 기다린다</summary>
    public void SetFromSocket(bool online)
    {
        if (!online) return;
        lock (_gate) _consecutiveFailures = 0;
        Set(true);
    }

    /// <summary>
    /// Skips when unchanged; from another thread it sets IsOnline synchronously through
    /// Dispatcher.Invoke, and with no application or already on the UI thread it sets it directly.
    /// </summary>
    private void Set(bool online)
    {
        if (IsOnline == online) return;
        // 백그라운드 스레드에서 올라올 수 있으므로 UI 스레드로 넘긴다
        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => IsOnline = online);
            return;
        }
        IsOnline = online;
    }

    /// <summary>
    /// 예외 사슬에 네트워크 오류가 있는지 — 타입을 먼저 보고, 래퍼가 타입을 잃은 경우
    /// 메시지의 키워드로 판정한다.
    /// </summary>
    public static bool IsNetworkError(Exception ex)
    {
        // Follows InnerException only, so of an AggregateException just the first inner exception
        // is checked.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // TaskCanceledException derives from OperationCanceledException, so any cancellation
            // in the chain counts as a network error.
            if (e is HttpRequestException or TaskCanceledException or OperationCanceledException
                or SocketException or System.Net.WebException)
                return true;

            // 래퍼가 타입을 유실한 경우의 최소 폴백(보수적 키워드)
            var msg = e.Message?.ToLowerInvariant() ?? "";
            if (msg.Contains("network")
                || msg.Contains("timeout") || msg.Contains("timed out")
                || msg.Contains("unable to connect")
                || msg.Contains("name or service not known")
                || msg.Contains("no such host")
                || msg.Contains("connection refused")
                || msg.Contains("connection reset"))
                return true;
        }
        return false;
    }
}
