using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ElneRo.Behaviors;
using ElneRo.Models;

namespace ElneRo.Views
{
    public partial class MessageViewerDialog : Window
    {
        private readonly double _fontSize;
        private readonly MemoMessage? _msg;
        private readonly System.Windows.Input.ICommand? _toggleCmd;

        private MessageViewerDialog(string content, double fontSize, MemoMessage? msg, System.Windows.Input.ICommand? toggleCmd)
        {
            InitializeComponent();
            _fontSize  = fontSize;
            _msg       = msg;
            _toggleCmd = toggleCmd;
            // The fields must be assigned before this call because LoadMarkup reads all three.
            LoadMarkup(content);
            KeyDown += OnKeyDown;
        }

        public static void Show(string content, double fontSize = 14,
                                MemoMessage? msg = null,
                                System.Windows.Input.ICommand? toggleCmd = null)
        {
            var dlg = new MessageViewerDialog(content, fontSize, msg, toggleCmd);
            // WPF throws if Owner is set to a window that has not been shown, so the owner is
            // attached only when the main window is loaded. The owner is what CenterOwner centers
            // on.
            if (Application.Current.MainWindow is { IsLoaded: true } main && main != dlg)
                dlg.Owner = main;
            dlg.ShowDialog();
        }

        // ── 마크다운 로드 ─────────────────────────────────
        private void LoadMarkup(string content)
        {
            var todoParsed = TodoBlockParser.TryParse(content);
            if (todoParsed.IsTodo)
            {
                RichTextBorder.Visibility = Visibility.Collapsed;
                TodoBorder.Visibility     = Visibility.Visible;
                // The null-forgiving operators only silence warnings. LoadTodo accepts nulls and
                // then renders the raw content.
                LoadTodo(TodoPanel, content, _fontSize, _msg!, _toggleCmd!);
                return;
            }

            var doc = MessageBox.Document;
            // Clearing removes the document's existing blocks before new ones are added.
            doc.Blocks.Clear();

            if (string.IsNullOrEmpty(content))
            {
                doc.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                return;
            }

            if (TableBlockParser.TryParse(content).IsTable)
            {
                LoadTable(doc, content);
                return;
            }

            var codeParsed = CodeBlockParser.TryParse(content);
            if (codeParsed.IsCode)
            {
                var label = new Paragraph(new Run(CodeBlockParser.DisplayLabel(codeParsed.Language)))
                {
                    Margin     = new Thickness(0, 0, 0, 8),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize   = 11,
                    FontWeight = FontWeights.Bold,
                };
                // A resource reference, unlike a fixed brush, follows later changes to that
                // resource.
                label.SetResourceReference(TextElement.ForegroundProperty, "CodeLabelTextBrush");
                doc.Blocks.Add(label);

                var code = new Paragraph
                {
                    Margin     = new Thickness(0),
                    FontFamily = new FontFamily("Consolas, JetBrains Mono, Cascadia Code, D2Coding, Courier New"),
                    FontSize   = 13,
                };
                code.SetResourceReference(TextElement.ForegroundProperty, "CodeTextBrush");
                // The highlighter returns styled inlines; they are appended in order into one
                // paragraph.
                foreach (var inline in CodeHighlighter.BuildInlines(codeParsed.Body, codeParsed.Language))
                    code.Inlines.Add(inline);
                doc.Blocks.Add(code);
                return;
            }

            // Splitting on '\n' alone leaves any '\r' at line ends. For example, "a\nb" becomes
            // Run "a", LineBreak, Run "b", and a trailing '\n' adds an empty final Run.
            var lines = content.Split('\n');
            var p     = new Paragraph { Margin = new Thickness(0) };
            for (int i = 0; i < lines.Length; i++)
            {
                p.Inlines.Add(new Run(lines[i]));
                // No break follows the last line, so no extra blank line is added.
                if (i < lines.Length - 1)
                    p.Inlines.Add(new LineBreak());
            }
            doc.Blocks.Add(p);
        }

        // ── todo 블록 로드 (메모창 UI와 동일 렌더러, 편집·버튼 숨김) ──
        private static void LoadTodo(StackPanel panel, string content, double fontSize,
                                     MemoMessage? msg, System.Windows.Input.ICommand? toggleCmd)
        {
            // Font size is one point smaller but never below 10: 14 gives 13, and 10 gives 10.
            TodoBlockRenderer.SetFontSizeSource(panel, Math.Max(10, fontSize - 1));
            if (msg != null && toggleCmd != null)
            {
                // 메모창 항목 뷰와 같은 바인딩 경로 사용 — 링크 토글이 메인 창에도 즉시 반영
                panel.DataContext = msg;
                TodoBlockRenderer.SetToggleCommand(panel, toggleCmd);
                // In this branch the content argument is ignored and the source follows
                // msg.Content.
                var b = new System.Windows.Data.Binding("Content") { Source = msg };
                panel.SetBinding(TodoBlockRenderer.SourceProperty, b);
            }
            else
            {
                // Without a message and command, the list is a static snapshot of the content with
                // no toggle command.
                TodoBlockRenderer.SetSource(panel, content);
            }
        }

        // ── 표 블록 로드 (Grid 표현) ────────────────────────
        private static void LoadTable(FlowDocument doc, string content)
        {
            var grid = new Grid();
            TableBlockRenderer.SetSource(grid, content);
            // Left alignment keeps the border at the table's own width instead of stretching it
            // across the document.
            var border = new Border
            {
                BorderThickness      = new Thickness(1),
                CornerRadius         = new CornerRadius(6),
                Padding              = new Thickness(0),
                HorizontalAlignment  = HorizontalAlignment.Left,
                Child                = grid,
            };
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // BlockUIContainer lets the Grid sit inside the FlowDocument as a block.
            doc.Blocks.Add(new BlockUIContainer(border) { Margin = new Thickness(0) });
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Close();
                // Marking the key handled stops further routing of the Enter press.
                e.Handled = true;
            }
        }

        private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, and the borderless window has no title
            // bar to drag.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
