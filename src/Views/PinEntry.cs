/*
 * Ties a row of text boxes into one PIN field. Typed digits go into a parallel char array while
 * each box shows only an asterisk, and focus moves forward on input and backward on Backspace. A
 * '\0' slot marks an empty position. Completed fires with the joined digits once the last box gets
 * a digit and every slot holds one.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace ElneRo.Views;

/// <summary>PIN 입력 칸 묶음. 한 글자 입력하면 다음 칸으로 자동 이동.</summary>
internal sealed class PinEntry
{
    private readonly TextBox[] _boxes;
    private readonly char[] _digits;
    /// <summary>
    /// Set while code rewrites a box's text, so the TextChanged event that rewrite raises is
    /// ignored.
    /// </summary>
    private bool _changing;

    public event Action<string>? Completed;

    public PinEntry(params TextBox[] boxes)
    {
        _boxes = boxes;
        _digits = new char[boxes.Length];
        foreach (var b in boxes)
        {
            b.TextChanged += Box_TextChanged;
            b.PreviewKeyDown += Box_PreviewKeyDown;
        }
    }

    public void Clear()
    {
        Array.Clear(_digits);
        foreach (var b in _boxes) b.Text = "";
        _boxes[0].Focus();
    }

    /// <summary>
    /// Focuses the first empty slot. When all slots are filled, IndexOf gives -1 and the first box
    /// is focused; for example, slots '1','\0','\0','\0' focus box 1.
    /// </summary>
    public void Focus() => _boxes[Math.Max(0, Array.IndexOf(_digits, '\0'))].Focus();

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_changing || sender is not TextBox box) return;
        var idx = Array.IndexOf(_boxes, box);
        // Drops the mask so typing over "*" leaves only the new key; for example, "*7" becomes
        // "7".
        var text = box.Text.Replace("*", "");

        if (text.Length == 0)   // 비우기 (Backspace는 앞 칸으로 보내 처리)
        {
            _digits[idx] = '\0';
            return;
        }

        var digit = text[^1];
        if (!char.IsDigit(digit))
        {
            _changing = true;
            box.Text = _digits[idx] == '\0' ? "" : "*";
            box.CaretIndex = box.Text.Length;
            _changing = false;
            return;
        }

        _digits[idx] = digit;
        _changing = true;
        box.Text = "*";
        box.CaretIndex = 1;
        _changing = false;

        if (idx < _boxes.Length - 1)
            _boxes[idx + 1].Focus();
        else if (_digits.All(char.IsDigit))
            Completed?.Invoke(new string(_digits));
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Back || sender is not TextBox box) return;
        var idx = Array.IndexOf(_boxes, box);
        // A box that holds a digit loses only that digit; an empty one steps back and clears the
        // previous box.
        var hadDigit = _digits[idx] != '\0';
        _digits[idx] = '\0';
        box.Text = "";
        if (!hadDigit && idx > 0)
        {
            _digits[idx - 1] = '\0';
            _boxes[idx - 1].Text = "";
            _boxes[idx - 1].Focus();
        }
        e.Handled = true;
    }
}
