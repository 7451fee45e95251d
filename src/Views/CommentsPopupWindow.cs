/*
 * The replies of one memo: the memo itself, its replies (memos whose ParentId is its id) in time
 * order, kept live from the room's message list, and a box to add a reply.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElneRo.Models;
using ElneRo.ViewModels;

namespace ElneRo.Views;

public sealed class CommentsPopupWindow : Window
{
    private readonly MemoMessage _target;
    private readonly IRoomVm _vm;
    private readonly StackPanel _replies = new();
    private readonly TextBox _input = new() { AcceptsReturn = false, Padding = new Thickness(6, 4, 6, 4) };

    public CommentsPopupWindow(MemoMessage target, IRoomVm vm)
    {
        _target = target;
        _vm = vm;
        Title = "댓글";
        Width = 380;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var head = new TextBlock { Text = target.Content, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        var send = new Button { Content = "보내기", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
        send.Click += async (_, _) => await SendAsync();
        _input.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await SendAsync(); } };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(send, Dock.Right);
        bar.Children.Add(send);
        bar.Children.Add(_input);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = _replies, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Refresh();
        vm.MemoMessages.CollectionChanged += OnMessagesChanged;
        Closed += (_, _) => vm.MemoMessages.CollectionChanged -= OnMessagesChanged;
        Loaded += (_, _) => _input.Focus();
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        _replies.Children.Clear();
        foreach (var r in _vm.MemoMessages.Where(m => m.ParentId == _target.Id).OrderBy(m => m.CreatedAt, System.StringComparer.Ordinal))
            _replies.Children.Add(new TextBlock { Text = r.Content, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
    }

    private async System.Threading.Tasks.Task SendAsync()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        _input.Clear();
        await _vm.AddReplyAsync(_target.Id, text);
    }
}
