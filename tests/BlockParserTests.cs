using ElneRo.Behaviors;
using Xunit;

namespace ElneRo.Tests;

public class BlockParserTests
{
    [Fact]
    public void TodoBlockRoundTripsAndIsNotCode()
    {
        var text = TodoBlockParser.Format("장보기", new[] { new TodoBlockParser.TodoItem("milk", true), new TodoBlockParser.TodoItem("eggs", false) });
        var p = TodoBlockParser.TryParse(text);

        Assert.True(p.IsTodo);
        Assert.Equal("장보기", p.Title);
        Assert.Equal(new[] { new TodoBlockParser.TodoItem("milk", true), new TodoBlockParser.TodoItem("eggs", false) }, p.Items);
        Assert.False(CodeBlockParser.TryParse(text).IsCode);
        // One of the two items is checked, hence the 1/2 before the title.
        Assert.Equal("[1/2] 장보기", CodeBlockParser.ToPreviewText(text));
        // Clipboard text is the title followed by each item, joined by spaces, with no check
        // marks.
        Assert.Equal("장보기 milk eggs", CodeBlockParser.ToClipboardText(text));
    }

    [Fact]
    public void TimerBlockKeepsHoursPastADayAndRejectsBadMinutes()
    {
        // One day, two hours and five minutes parse back as 26 hours rather than folding into
        // days.
        var text = TimerBlockParser.Format(new TimeSpan(1, 2, 5, 0));
        Assert.Equal(new TimeSpan(26, 5, 0), TimerBlockParser.TryParse(text).Duration);
        Assert.Equal("26:05:00", TimerBlockParser.DisplayText(new TimeSpan(1, 2, 5, 0)));
        Assert.False(TimerBlockParser.TryParse("```timer\n1:75:00\n```").IsTimer);
        Assert.False(TimerBlockParser.TryParse("```todo\n1:05:00\n```").IsTimer);
    }

    [Fact]
    public void SheetBlockCopiesAsTsv()
    {
        // The fourth argument, 0, comes back as HighlightRow.
        var text = TableBlockParser.Format(new[] { new[] { "a", "b" }, new[] { "1", "2" } }, new[] { 80.0, 90.0 }, null, 0, -1);
        var p = TableBlockParser.TryParse(text);

        Assert.True(p.IsTable);
        Assert.Equal(0, p.HighlightRow);
        // Tabs separate the cells and a newline separates the rows.
        Assert.Equal("a\tb\n1\t2", CodeBlockParser.ToClipboardText(text));
        Assert.False(TableBlockParser.TryParse("```sheet\nnot json\n```").IsTable);
    }

    [Fact]
    public void CodeBlockKeepsKnownLanguagesAndFoldsOthersToCode()
    {
        Assert.Equal(("sql", "SELECT 1"), (CodeBlockParser.TryParse("```sql\nSELECT 1\n```").Language, CodeBlockParser.TryParse("```sql\nSELECT 1\n```").Body));
        Assert.Equal("code", CodeBlockParser.TryParse("```python\nx = 1\n```").Language);
        // Text before the opening fence stops the memo from being read as a code block.
        Assert.False(CodeBlockParser.TryParse("before\n```sql\nSELECT 1\n```").IsCode);
    }
}
