/*
 * Holds the user's snippets (slash shortcuts) in one observable list, seeded once from a local
 * JSON cache and then replaced by the backend's list when signed in, in the same way TagService
 * keeps tags. Each refresh is written to the cache and announced through Changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ElneRo.Models;

namespace ElneRo.Services;

public static class SnippetService
{
    public static ObservableCollection<SnippetItem> Items { get; } = new();

    static bool _loaded;
    public static event Action? Changed;

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "snippets.json");

    static SupabaseService? Supa => (System.Windows.Application.Current as App)?.Supabase;

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(FilePath))
            {
                var list = JsonSerializer.Deserialize<List<SnippetItem>>(File.ReadAllText(FilePath));
                if (list != null)
                    foreach (var s in list.OrderBy(x => x.SortOrder)) Items.Add(s);
            }
        }
        catch { }
        _ = RefreshFromDbAsync();
    }

    public static async Task RefreshFromDbAsync()
    {
        var supa = Supa;
        if (supa == null || !supa.IsLoggedIn) return;
        try
        {
            var list = await supa.LoadSnippetsAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Items.Clear();
                foreach (var s in list.OrderBy(x => x.SortOrder)) Items.Add(s);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Items.ToList()));
                Changed?.Invoke();
            });
        }
        catch { }
    }
}
