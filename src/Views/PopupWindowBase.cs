/*
 * Gives popup windows a shared bottom-right placement and fade and slide animations, plus a common
 * stacking order. Windows that reserve the bottom slot join a static list when they load and leave
 * it when they close, raising ReservedChanged each time. Every other window is lifted above the
 * summed height of the reserving windows when it loads. ShiftUp and AnimateTo let outside code
 * move popups that are already open, and CloseWithAnimation fades out before closing so the Closed
 * handler can update the list.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElneRo.Views;

/// 알림류 창 공통 — 우하단 등장:
/// 아래→제자리 슬라이드 + 페이드 0.2s, 닫힘은 페이드 0.18s, 위로 밀어올리기·재배치 애니메이션.
/// 아래쪽 슬롯을 예약하는 창은 로드 시 슬롯을 차지하고, 나머지 창은 그 위로 쌓임.
public abstract class PopupWindowBase : Window
{
    private static readonly List<PopupWindowBase> _reserving = new();

    /// <summary>예약 슬롯이 바뀔 때(외부 동기화용).</summary>
    public static event Action? ReservedChanged;

    protected virtual bool ReservesBottomSlot => false;

    /// <summary>
    /// Each loaded reserving window counts its height plus a 4-unit gap; heights 120 and 80 give
    /// 208.
    /// </summary>
    public static double ReservedBottomHeight =>
        _reserving.Where(w => w.IsLoaded).Sum(w => w.ActualHeight + 4);

    protected PopupWindowBase()
    {
        // Registered before the slot handler, so positioning runs before this window joins the
        // list.
        Loaded += (_, _) => AnimateIn();
        Loaded += (_, _) =>
        {
            if (!ReservesBottomSlot) return;
            _reserving.Add(this);
            ReservedChanged?.Invoke();
        };
        Closed += (_, _) =>
        {
            if (_reserving.Remove(this)) ReservedChanged?.Invoke();
        };
    }

    private void AnimateIn()
    {
        PositionBottomRight();
        BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(200))));
        // The slide runs only when the RenderTransform is a TranslateTransform; otherwise the
        // window only fades in.
        if (RenderTransform is TranslateTransform t)
        {
            t.Y = 30;
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(30, 0, new Duration(TimeSpan.FromMilliseconds(240)))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    private void PositionBottomRight()
    {
        var wa = Services.MonitorHelper.GetNotificationWorkingArea();   // 알림 기준 화면
        var dpi = VisualTreeHelper.GetDpi(this);
        UpdateLayout();
        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight;
        // The working-area edges are divided by the DPI scale to get WPF units. For example, a
        // right edge of 2880 at scale 1.5 gives 1920, so a 340-wide card gets Left 1580.
        Left = wa.Right / dpi.DpiScaleX - w;
        Top = wa.Bottom / dpi.DpiScaleY - h + 1;   // 1px 아래로 붙임
        if (!ReservesBottomSlot)
            Top -= ReservedBottomHeight;   // 예약된 아래쪽 슬롯 위에 올라앉음
    }

    /// <summary>화면상 위로 밀어올림.</summary>
    public void ShiftUp(double pixels)
    {
        var anim = new DoubleAnimation(Top, Top - pixels,
            new Duration(TimeSpan.FromMilliseconds(220)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        anim.Completed += (_, _) => Top -= pixels;
        BeginAnimation(TopProperty, anim);
    }

    /// <summary>목표 Top 위치로 애니메이션(기존 알림들 재배치용).</summary>
    public void AnimateTo(double targetTop)
    {
        var anim = new DoubleAnimation(Top, targetTop,
            new Duration(TimeSpan.FromMilliseconds(220)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        anim.Completed += (_, _) => Top = targetTop;
        BeginAnimation(TopProperty, anim);
    }

    public void CloseWithAnimation()
    {
        var anim = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(180)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        anim.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, anim);
    }
}
