/*
 * The "view large" windows of the bubble menu: an image viewer that loads an attachment from
 * storage and can save it into the download folder, and the text viewer for a memo's content.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ElneRo.Services;

namespace ElneRo.Views;

public static class MemoThreadViewHelpers
{
    public static async void ShowImageViewer(string url, string downloadDir, Window? owner)
    {
        var image = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        var save = new Button { Content = "저장", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8), IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Right };
        var root = new DockPanel();
        DockPanel.SetDock(save, Dock.Bottom);
        root.Children.Add(save);
        root.Children.Add(image);
        var win = new Window { Title = Path.GetFileName(new Uri(url).LocalPath), Width = 900, Height = 700, Content = root,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        if (owner is { IsLoaded: true }) win.Owner = owner;
        win.Show();
        byte[] bytes;
        try { bytes = await R2UploadService.GetBytesAsync(url); }
        catch (Exception ex) { win.Title = ex.Message; return; }
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(bytes);
        bmp.EndInit();
        image.Source = bmp;
        save.IsEnabled = true;
        save.Click += (_, _) =>
        {
            Directory.CreateDirectory(downloadDir);
            var path = Path.Combine(downloadDir, win.Title);
            File.WriteAllBytes(path, bytes);
            save.Content = "저장됨";
            save.IsEnabled = false;
        };
    }

    public static void ShowTextViewer(string content, Window? owner) => MessageViewerDialog.Show(content);
}
