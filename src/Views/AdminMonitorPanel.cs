/*
 * The settings dialog's monitor page for admins: totals, the last seven days' growth and the
 * active users, read from the backend's admin functions each time the page is opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ElneRo.Views;

/// <summary>
/// Built entirely in code: a scroll viewer around one stack panel that Refresh fills with text
/// lines.
/// </summary>
public sealed class AdminMonitorPanel : UserControl
{
    private readonly StackPanel _panel = new() { Margin = new Thickness(4) };

    public AdminMonitorPanel() => Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    private void Line(string text, bool bold = false)
    {
        var tb = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 6), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        // A resource reference, so the text follows TextBrush when the theme's resources change.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _panel.Children.Add(tb);
    }

    /// <summary>
    /// async void, with failures caught inside; the three queries run one after another.
    /// </summary>
    public async void Refresh()
    {
        _panel.Children.Clear();
        if (Application.Current is not App app) return;
        try
        {
            var stats = await app.Supabase.GetAdminStatsAsync();
            var growth = await app.Supabase.GetAdminGrowthStatsAsync();
            var users = await app.Supabase.GetAdminActiveUsersAsync();
            // Cleared again after the awaits, so overlapping refreshes leave only one set of
            // lines.
            _panel.Children.Clear();
            // A null stats result is taken to mean the user is not an admin.
            if (stats == null) { Line("관리자만 볼 수 있습니다."); return; }
            Line("전체", true);
            // Bytes shown as MB: 5,242,880 bytes prints 5.0.
            Line($"사용자 {stats.TotalUsers:N0}명 · 메모 {stats.TotalMemos:N0}개 · 저장 {stats.TotalStorageBytes / 1024.0 / 1024:F1} MB");
            if (growth != null) Line($"최근 7일: 사용자 +{growth.NewUsers7d:N0} · 메모 +{growth.NewMemos7d:N0}");
            Line("활동 중인 사용자", true);
            foreach (var u in users ?? [])
                Line($"{u.Name ?? u.UserId} · 메모 {u.MemoCount:N0} · {u.LastActiveAt}");
        }
        catch (Exception ex) { Line(ex.Message); }
    }
}
