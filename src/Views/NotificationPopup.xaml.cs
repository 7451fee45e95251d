/*
 * Builds a fixed-width, topmost notification card that does not take focus, and fills its title,
 * optional start time, body and project row from the constructor arguments. All four buttons end
 * in the base class's fade-out close. Only Open and Snooze first call the delegate the owner
 * assigned, so Close and Confirm notify no one.
 */
using System.Windows;
using System.Windows.Media;
using ElneRo.Converters;

namespace ElneRo.Views;

public partial class NotificationPopup : PopupWindowBase
{
    /// <summary>미루기(재알림) 요청 — 오너가 구독.</summary>
    public Action? SnoozeRequested;

    /// <summary>'열기' 요청 — 실제로 여는 건 오너 몫.</summary>
    public Action? OpenRequested;

    public NotificationPopup(string project, string title, string content,
                             string? projectIcon = null, string? projectColor = null, DateTime? startAt = null)
    {
        InitializeComponent();

        TitleText.Text = title;
        // The time row stays collapsed unless a start time is given; for example, 2:05 PM shows as
        // 14:05.
        if (startAt.HasValue)
        {
            TimeText.Text = startAt.Value.ToString("HH:mm");   // 24시간 형식
            TimeText.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrEmpty(content))
        {
            ContentText.Text = content;
            ContentText.Visibility = Visibility.Visible;
        }

        // The whole project row, icon included, appears only for a non-empty project name.
        if (!string.IsNullOrEmpty(project))
        {
            ProjectText.Text = project;
            if (!string.IsNullOrEmpty(projectIcon))
            {
                try
                {
                    // Looks the key up in application resources; a missing key or a resource that
                    // is not a Geometry leaves the icon collapsed.
                    var g = Application.Current.TryFindResource(projectIcon) as Geometry;
                    if (g != null) { ProjectIconPath.Data = g; ProjectIconPath.Visibility = Visibility.Visible; }
                }
                catch { }
            }
            // The icon shows only when the key resolved and the colour produced a brush. No
            // colour, a null result or a throwing conversion each collapse it.
            if (!string.IsNullOrEmpty(projectColor))
            {
                try
                {
                    var brush = new HexColorToBrushConverter()
                        .Convert(projectColor, typeof(System.Windows.Media.Brush), null!, null!) as System.Windows.Media.Brush;
                    if (brush != null) ProjectIconPath.Stroke = brush;
                    else ProjectIconPath.Visibility = Visibility.Collapsed;
                }
                catch { ProjectIconPath.Visibility = Visibility.Collapsed; }
            }
            else
            {
                ProjectIconPath.Visibility = Visibility.Collapsed;
            }
            ProjectRow.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenRequested?.Invoke();
        CloseWithAnimation();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();

    private void Snooze_Click(object sender, RoutedEventArgs e)
    {
        SnoozeRequested?.Invoke();
        CloseWithAnimation();
    }
}
