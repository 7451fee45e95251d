using System;
using System.Text.RegularExpressions;

namespace ElneRo.Behaviors
{
    public static class CodeBlockParser
    {
        public const string LangCode = "code";
        public const string LangSql  = "sql";
        public const string LangJson = "json";
        public const string LangXml  = "xml";

        private static readonly string[] _validLangs = { LangCode, LangSql, LangJson, LangXml };

        /// <summary>
        /// Singleline lets the body span lines, and ^ with $ anchor the whole string, so only a
        /// message that is nothing but one block matches; the optional newline before the closing
        /// fence accepts both ```sql\nSELECT 1``` and a fence on its own line.
        /// </summary>
        internal static readonly Regex _fencedRegex = new(@"^```(?<lang>[a-zA-Z0-9_+-]*)\r?\n(?<body>.*?)\r?\n?```\s*$",
            RegexOptions.Compiled | RegexOptions.Singleline);

        public readonly record struct ParseResult(bool IsCode, string Language, string Body)
        {
            public static ParseResult Text(string raw) => new(false, "", raw);
        }

        public static ParseResult TryParse(string? content)
        {
            if (string.IsNullOrEmpty(content)) return ParseResult.Text(content ?? "");

            var m = _fencedRegex.Match(content);
            if (!m.Success) return ParseResult.Text(content);

            // An empty tag becomes code, and an unknown tag such as python also becomes code while
            // still counting as a code block.
            string lang = (m.Groups["lang"].Value ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(lang)) lang = LangCode;
            if (lang == "sheet") return ParseResult.Text(content);
            if (lang == "todo") return ParseResult.Text(content);
            if (lang == "timer") return ParseResult.Text(content);
            if (Array.IndexOf(_validLangs, lang) < 0) lang = LangCode;

            return new ParseResult(true, lang, m.Groups["body"].Value);
        }

        public static string Format(string language, string body)
        {
            string lang = (language ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(_validLangs, lang) < 0) lang = LangCode;
            body ??= "";
            // Trailing line breaks are trimmed so exactly one newline precedes the closing fence;
            // Format("SQL", "x\n") gives ```sql, x and ``` on three lines.
            body = body.TrimEnd('\r', '\n');
            return "```" + lang + "\n" + body + "\n```";
        }

        /// <summary>
        /// Unlike TryParse this does not trim, so " sql" falls through to code.
        /// </summary>
        public static string DisplayLabel(string lang) => (lang ?? LangCode).ToLowerInvariant() switch
        {
            LangSql  => LangSql,
            CodeBlockParser.LangJson => LangJson,
            CodeBlockParser.LangXml  => LangXml,
            _        => LangCode
        };

        public static string DropdownLabel(string lang) => (lang ?? LangCode).ToLowerInvariant() switch
        {
            CodeBlockParser.LangSql  => "SQL",
            CodeBlockParser.LangJson => "JSON",
            CodeBlockParser.LangXml  => "XML",
            _        => "Code"
        };

        public static string ToClipboardText(string? content)
        {
            var tableRes = TableBlockParser.TryParse(content);
            if (tableRes.IsTable) return TableBlockParser.ToTsv(tableRes.Rows);
            var todoRes = TodoBlockParser.TryParse(content);
            if (todoRes.IsTodo) return TodoBlockParser.ToPlainText(content);
            var res = TryParse(content);
            if (!res.IsCode) return content ?? "";
            return res.Body ?? "";
        }

        public static string ToPreviewText(string? content)
        {
            if (string.IsNullOrEmpty(content)) return "";

            var todoRes = TodoBlockParser.TryParse(content);
            if (todoRes.IsTodo)
                return TodoBlockParser.ToPreviewText(todoRes);
            var res = TryParse(content);
            if (!res.IsCode) return content;
            // A code block previews as its label in brackets before the body, e.g. [sql] SELECT 1.
            return $"[{DisplayLabel(res.Language)}] {res.Body}";
        }
    }
}
