/*
 * Colours a code block's body for display: comments, strings, numbers, booleans, keywords, function
 * names and markup tags become runs whose foreground follows the theme's Code*Brush resources;
 * everything else stays in the block's own text colour.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace ElneRo.Behaviors
{
    public static class CodeHighlighter
    {
        static readonly HashSet<string> Keywords = new(
            ("abstract as async await break case catch class const continue def default delete do else enum export extends " +
             "final finally fn for foreach from func function if import in interface internal is let match namespace new " +
             "override package private protected public readonly return sealed static struct switch this throw try type " +
             "typeof using var void while with yield select insert update delete where join left right inner outer on group " +
             "order by having limit offset values into create table alter drop set and or not null as distinct union begin end")
            .Split(' '), System.StringComparer.OrdinalIgnoreCase);

        static readonly Regex Token = new(
            @"(?<comment>//[^\n]*|--[^\n]*|#[^\n]*|/\*.*?\*/|<!--.*?-->)" +
            @"|(?<string>""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\\n])*'|`[^`]*`)" +
            @"|(?<tag></?[A-Za-z][\w:.-]*|/?>)" +
            @"|(?<number>\b\d+(?:\.\d+)?\b)" +
            @"|(?<word>[A-Za-z_][A-Za-z0-9_]*)(?<call>\s*\()?",
            RegexOptions.Singleline | RegexOptions.Compiled);

        public static List<Inline> BuildInlines(string body, string language)
        {
            var result = new List<Inline>();
            var isMarkup = language is "xml" or "html" or "xaml";
            var sqlLike = language is "sql";
            int pos = 0;
            foreach (Match m in Token.Matches(body ?? ""))
            {
                // '#' starts a comment only where the language uses it, '--' only in SQL, tags only in markup.
                if (m.Groups["comment"].Success && ((m.Value.StartsWith('#') && language is not ("python" or "py" or "bash" or "sh" or "yaml"))
                    || (m.Value.StartsWith("--") && !sqlLike))) continue;
                if (m.Groups["tag"].Success && !isMarkup) continue;
                string? brush = null;
                if (m.Groups["comment"].Success) brush = "CodeCommentBrush";
                else if (m.Groups["string"].Success) brush = isMarkup ? "CodeValueBrush" : "CodeStringBrush";
                else if (m.Groups["tag"].Success) brush = "CodeTagBrush";
                else if (m.Groups["number"].Success) brush = "CodeNumberBrush";
                else if (m.Groups["word"].Success)
                {
                    var w = m.Groups["word"].Value;
                    brush = w is "true" or "false" or "True" or "False" or "null" or "None" ? "CodeBooleanBrush"
                        : isMarkup ? "CodeAttrBrush"
                        : Keywords.Contains(w) ? "CodeKeywordBrush"
                        : m.Groups["call"].Success ? "CodeFunctionBrush"
                        : char.IsUpper(w[0]) ? "CodeTypeBrush" : null;
                    if (brush == null) continue;
                    if (m.Index > pos) result.Add(new Run(body![pos..m.Index]));
                    result.Add(Colored(w, brush));
                    pos = m.Index + w.Length;
                    continue;
                }
                if (m.Index > pos) result.Add(new Run(body![pos..m.Index]));
                result.Add(Colored(m.Value, brush!));
                pos = m.Index + m.Length;
            }
            if (pos < (body ?? "").Length) result.Add(new Run(body![pos..]));
            return result;
        }

        static Run Colored(string text, string brushKey)
        {
            var run = new Run(text);
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            return run;
        }
    }
}
