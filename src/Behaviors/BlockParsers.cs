/*
 * Parsers for the fenced message blocks CodeBlockParser leaves as text: ```sheet (a table),
 * ```todo (a checklist) and ```timer (a countdown). Each message is nothing but one block, in the
 * same fence form as a code block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace ElneRo.Behaviors
{
    internal static class FencedBlock
    {
        public static string? Body(string? content, string lang)
        {
            if (string.IsNullOrEmpty(content)) return null;
            var m = CodeBlockParser._fencedRegex.Match(content);
            return m.Success && m.Groups["lang"].Value == lang ? m.Groups["body"].Value : null;
        }

        public static string Format(string lang, string body) => "```" + lang + "\n" + body + "\n```";
    }

    public static class TableBlockParser
    {
        private sealed class Sheet
        {
            public List<List<string>> Rows { get; set; } = new();
            public List<double>? ColWidths { get; set; }
            public List<double>? RowHeights { get; set; }
            public int HighlightRow { get; set; } = -1;
            public int HighlightCol { get; set; } = -1;
        }

        public readonly record struct ParseResult(bool IsTable, List<List<string>> Rows, List<double>? ColWidths,
            List<double>? RowHeights, int HighlightRow, int HighlightCol);

        public static ParseResult TryParse(string? content)
        {
            var none = new ParseResult(false, new List<List<string>>(), null, null, -1, -1);
            var body = FencedBlock.Body(content, "sheet");
            if (body == null) return none;
            try
            {
                var s = JsonConvert.DeserializeObject<Sheet>(body);
                return s == null ? none : new ParseResult(true, s.Rows, s.ColWidths, s.RowHeights, s.HighlightRow, s.HighlightCol);
            }
            catch (JsonException) { return none; }
        }

        public static string Format(IEnumerable<IEnumerable<string>> rows, IEnumerable<double>? colWidths,
            IEnumerable<double>? rowHeights, int highlightRow, int highlightCol) =>
            FencedBlock.Format("sheet", JsonConvert.SerializeObject(new Sheet
            {
                Rows = rows.Select(r => r.ToList()).ToList(),
                ColWidths = colWidths?.ToList(),
                RowHeights = rowHeights?.ToList(),
                HighlightRow = highlightRow,
                HighlightCol = highlightCol,
            }));

        public static string ToTsv(IEnumerable<IEnumerable<string>> rows) =>
            string.Join("\n", rows.Select(r => string.Join("\t", r)));
    }

    public static class TodoBlockParser
    {
        public readonly record struct TodoItem(string Text, bool Done);

        public readonly record struct ParseResult(bool IsTodo, string Title, List<TodoItem> Items);

        // Body: the title on the first line, then one "[ ] item" or "[x] item" line per item.
        public static ParseResult TryParse(string? content)
        {
            var body = FencedBlock.Body(content, "todo");
            if (body == null) return new ParseResult(false, "", new List<TodoItem>());
            var lines = body.Replace("\r", "").Split('\n');
            var items = lines.Skip(1)
                .Where(l => l.StartsWith("[ ] ") || l.StartsWith("[x] "))
                .Select(l => new TodoItem(l[4..], l[1] == 'x'))
                .ToList();
            return new ParseResult(true, lines[0], items);
        }

        public static string Format(string title, IEnumerable<TodoItem> items) =>
            FencedBlock.Format("todo", string.Join("\n",
                new[] { title }.Concat(items.Select(i => (i.Done ? "[x] " : "[ ] ") + i.Text))));

        public static string ToPlainText(string? content)
        {
            var p = TryParse(content);
            return string.Join(" ", new[] { p.Title }.Concat(p.Items.Select(i => i.Text)).Where(s => s.Length > 0));
        }

        public static string ToFormattedText(string? content)
        {
            var p = TryParse(content);
            var lines = p.Items.Select(i => (i.Done ? "☑ " : "☐ ") + i.Text);
            return string.Join("\n", p.Title.Length > 0 ? lines.Prepend(p.Title) : lines);
        }

        public static string ToPreviewText(ParseResult p) =>
            $"[{p.Items.Count(i => i.Done)}/{p.Items.Count}] {(p.Title.Length > 0 ? p.Title : p.Items.FirstOrDefault().Text)}";
    }

    public static class TimerBlockParser
    {
        public readonly record struct ParseResult(bool IsTimer, TimeSpan Duration);

        // Body: the duration as h:mm:ss.
        public static ParseResult TryParse(string? content)
        {
            var body = FencedBlock.Body(content, "timer")?.Trim();
            var parts = body?.Split(':');
            if (parts is not { Length: 3 }
                || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m) || !int.TryParse(parts[2], out var s)
                || h < 0 || m is < 0 or > 59 || s is < 0 or > 59)
                return new ParseResult(false, TimeSpan.Zero);
            return new ParseResult(true, new TimeSpan(h, m, s));
        }

        public static string Format(TimeSpan duration) => FencedBlock.Format("timer", DisplayText(duration));

        public static string DisplayText(TimeSpan t) =>
            string.Create(CultureInfo.InvariantCulture, $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}");
    }
}
