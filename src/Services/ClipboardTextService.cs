/*
 * Puts text on the Windows clipboard with NUL characters stripped, retrying while another program
 * holds it. TrySetText probes with the Win32 OpenClipboard and CloseClipboard pair, writes through
 * WPF, and records in LastFailureWasBusy whether it gave up because the clipboard stayed busy,
 * which FailureMessage turns into text. TryCutSelection builds a cut on top of it for a
 * RichTextBox.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using WpfClipboard = System.Windows.Clipboard;
namespace ElneRo.Services;

/// <summary>
/// 클립보드 문자 경계:
///  (1) 쓰기 직전 NUL을 제거한다.
///  (2) 다른 응용이 클립보드를 잡고 있으면 잠시 기다렸다 재시도한다.
///  U+0000 외 제어 문자는 대상에서 제외한다(에디터·Markdown은 제거 시 파손 위험).
/// </summary>
public static class ClipboardTextService
{
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    public static string NormalizeForClipboard(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text.Replace("\0", "");
    }

    /// <summary>다른 응용이 클립보드를 잡아 실패했는지 — <see cref="FailureMessage"/>가 읽는다.</summary>
    public static bool LastFailureWasBusy { get; private set; }

    /// <summary>TrySetText가 false일 때 보일 문구 — 바쁨과 실패를 가른다.</summary>
    public static string FailureMessage =>
        LastFailureWasBusy ? "클립보드 사용 중 — 잠시 후 다시 시도" : "복사에 실패했습니다";

    public static bool TrySetText(string? text)
    {
        var normalized = NormalizeForClipboard(text);
        // Empty input returns before LastFailureWasBusy is reset, so FailureMessage still reflects
        // the previous call.
        if (string.IsNullOrEmpty(normalized)) return false;
        LastFailureWasBusy = false;
        // Twelve tries with 40 ms sleeps between them, eleven sleeps in all, so the calling thread
        // blocks about 440 ms at most before reporting busy.
        const int attempts = 12;
        for (var i = 0; i < attempts; i++)
        {
            if (IsClipboardOpenable())
            {
                try
                {
                    // With copy: true the text stays on the clipboard after the app exits.
                    WpfClipboard.SetDataObject(normalized, copy: true);
                    return true;
                }
                catch (ExternalException)
                {
                    // 다른 응용이 잡은 클립보드 — 재시도한다.
                }
                catch
                {
                    // 그 밖의 실패는 재시도하지 않는다.
                    return false;
                }
            }

            if (i < attempts - 1)
                System.Threading.Thread.Sleep(40);
        }

        // Reached only when every try found the clipboard held or raised ExternalException.
        LastFailureWasBusy = true;
        return false;
    }

    private static bool IsClipboardOpenable()
    {
        // The probe releases the clipboard at once, so another program can still take it before
        // SetDataObject; that is why ExternalException is retried too.
        if (OpenClipboard(IntPtr.Zero))
        {
            CloseClipboard();
            return true;
        }

        return false;
    }

    /// <summary>선택을 복사하고, 복사에 성공했을 때만 선택을 지운다.</summary>
    public static bool TryCutSelection(System.Windows.Controls.RichTextBox? box)
    {
        // A null box or empty selection returns false without touching the clipboard.
        if (box?.Selection == null || box.Selection.IsEmpty) return false;
        if (!TrySetText(new TextRange(box.Selection.Start, box.Selection.End).Text)) return false;

        box.Selection.Text = string.Empty;
        return true;
    }
}
