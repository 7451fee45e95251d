/*
 * Provides the thread view's handlers for multi-select actions and copying. Unchecking or deleting
 * the selection leaves selection mode first and then awaits the bulk call. Copying text and
 * copying images both start from a context-menu item whose DataContext is a MemoMessage. Image
 * copying downloads the bytes off the UI thread, decodes them and puts the bitmap on the
 * clipboard, with toasts before and after.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElneRo.ViewModels;
using ElneRo.Models;
using ElneRo.Services;

namespace ElneRo.Views
{
    public partial class MemoThreadView : UserControl
    {
        private async void Done_Click(object sender, RoutedEventArgs e)
        {
            // ToList takes a fixed snapshot here, so the list passed on is not affected by later
            // changes to selectedMsgs. Selected messages that are not checked are skipped.
            var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
            var checkedMsgs = selectedMsgs.Where(m => m.Checked).ToList();
            Vm.IsSelectionMode = false;
            // Passing false unchecks every message in the snapshot.
            await Vm.BulkSetCheckedAsync(checkedMsgs, false);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // An empty selection returns before any dialog is shown.
            var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
            if (selectedMsgs.Count == 0) return;
            // Only an explicit true result proceeds; a false or null result from the dialog
            // cancels without leaving selection mode.
            if (ConfirmDialog.Show("선택 삭제",
                    $"선택한 {selectedMsgs.Count}개의 메모를 삭제하시겠습니까?", "삭제", "IconTrash2", true) != true)
                return;
            Vm.IsSelectionMode = false;
            await Vm.BulkDeleteMemosAsync(selectedMsgs.Select(m => m.Id));
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the sender is a MenuItem bound to a MemoMessage.
            if (sender is MenuItem mi && mi.DataContext is MemoMessage msg)
            {
                var text = GetMessageCopyText(msg);
                CopyTextWithToast(text);
            }
        }

        private void CopyImage_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem mi) || !(mi.DataContext is MemoMessage msg)) return;
            // Only image messages with a non-empty URL are copied; anything else returns silently.
            if (msg.Kind != MessageKind.Image || string.IsNullOrEmpty(msg.ImageUrl)) return;
            // The URL is read into a local before queuing, so the queued work uses the value read
            // at click time.
            var imgUrl = msg.ImageUrl;
            // The work is queued at Background priority and not awaited, so the click handler
            // returns at once.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    ShowToast("복사 중...");
                    // The download runs on the thread pool, and the await resumes on the
                    // dispatcher thread before the bitmap and clipboard work.
                    var bytes = await Task.Run(() => R2UploadService.GetBytesAsync(imgUrl));
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(bytes);
                    // OnLoad decodes the whole stream during EndInit, so the bitmap no longer
                    // depends on the MemoryStream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable before it is handed to the clipboard.
                    bmp.Freeze();
                    Clipboard.SetImage(bmp);
                    ShowToast("복사되었습니다");
                }
                catch
                {
                    // Any exception from the download, the decode or the clipboard call ends here
                    // with a single failure toast.
                    ShowToast("복사 실패");
                }
            }, DispatcherPriority.Background);
        }
        private void CopyBlock_Click(object? sender, RoutedEventArgs e)
        {
            // Same guard and copy path as Copy_Click.
            if (sender is MenuItem mi && mi.DataContext is MemoMessage msg)
            {
                var text = GetMessageCopyText(msg);
                CopyTextWithToast(text);
            }
        }

        private RoutedEventHandler ClearHighlightHandler(MemoMessage highlightedMsg)
        {
            // The closure captures the given message, so each returned handler refers to the
            // message it was built for.
            return (s, e) => ClearRightClickHighlightIfCurrent(highlightedMsg);
        }

    }
}
