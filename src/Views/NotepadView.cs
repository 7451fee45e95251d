/*
 * A room used as a notepad: one free text page instead of memo bubbles. The page is stored per
 * room as {"text": ciphertext} through SupabaseService's notepad row, encrypted with the user's
 * key like memo content, and saved a moment after typing stops.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElneRo.Services;
using Newtonsoft.Json.Linq;

namespace ElneRo.Views;

public sealed class NotepadView : UserControl
{
    private readonly TextBox _box = new()
    {
        AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
        Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = null,
    };
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private string? _roomId;
    private bool _loading;

    public NotepadView()
    {
        Content = _box;
        _box.TextChanged += (_, _) => { if (!_loading && _roomId != null) { _saveTimer.Stop(); _saveTimer.Start(); } };
        _saveTimer.Tick += async (_, _) => { _saveTimer.Stop(); await SaveAsync(); };
        Unloaded += async (_, _) => { if (_saveTimer.IsEnabled) { _saveTimer.Stop(); await SaveAsync(); } };
    }

    private static App? TheApp => Application.Current as App;

    public async Task ShowNotepadAsync(string roomId)
    {
        if (_saveTimer.IsEnabled) { _saveTimer.Stop(); await SaveAsync(); }
        _roomId = roomId;
        string text = "";
        if (TheApp is { } app && await app.Supabase.LoadNotepadContentAsync(roomId) is { } json && app.KeyStore.GetKey() is { } key)
        {
            try { text = CryptoService.Decrypt(key, (string?)JObject.Parse(json)["text"] ?? ""); }
            catch { text = ""; }
        }
        if (_roomId != roomId) return;
        _loading = true;
        _box.Text = text;
        _loading = false;
        _box.Focus();
    }

    private async Task SaveAsync()
    {
        if (_roomId is not { } roomId || TheApp is not { } app || app.KeyStore.GetKey() is not { } key) return;
        var json = new JObject { ["text"] = CryptoService.Encrypt(key, _box.Text) }.ToString(Newtonsoft.Json.Formatting.None);
        await app.Supabase.SaveNotepadContentAsync(roomId, json);
    }
}
