/*
 * Holds the user's tags in one observable list that is seeded once from a local JSON cache and
 * then replaced by the backend's list when signed in. Tags are looked up by id or by
 * case-insensitive name, and missing ones are created through the backend. Concurrent requests for
 * the same name share one pending task, and each change is written to the cache and announced
 * through Changed.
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

public static class TagService
{
    // Every tag uses one shared display colour.
    public const string DisplayColor = "#888888";

    public static ObservableCollection<TagItem> Items { get; } = new();

    /// <summary>
    /// Set before reading, so a failed or empty cache read is never retried and only the first
    /// EnsureLoaded call does any work.
    /// </summary>
    static bool _loaded;
    public static event Action? Changed;

    static string? FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "tags.json");

    static SupabaseService? Supa => (System.Windows.Application.Current as App)?.Supabase;

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(FilePath))
            {
                var list = JsonSerializer.Deserialize<List<TagItem>>(File.ReadAllText(FilePath));
                if (list != null)
                {
                    Items.Clear();
                    foreach (var t in list.OrderBy(x => x.SortOrder)) Items.Add(t);
                }
            }
        }
        catch { }
        // Not awaited, so cached tags are available at once while the backend list loads;
        // RefreshFromDbAsync swallows its own errors.
        _ = RefreshFromDbAsync();
    }

    public static async Task RefreshFromDbAsync()
    {
        var supa = Supa;
        if (supa == null || !supa.IsLoggedIn) return;
        try
        {
            var list = await supa.LoadTagsAsync();
            // The bound collection is changed, saved and announced on the UI dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Items.Clear();
                foreach (var t in list) Items.Add(t);
                Save();
                Changed?.Invoke();
            });
        }
        catch { }
    }

    public static TagItem? GetById(string? id) =>
        string.IsNullOrEmpty(id) ? null : Items.FirstOrDefault(t => t.Id == id);

    public static string? UsableName(string? raw)
    {
        // Example: "  #work " becomes "work", while "my tag" or "a<b" give null because inner
        // whitespace and '<' are rejected.
        var n = (raw ?? "").Trim().TrimStart('#').Trim();
        return n.Length > 0 && !n.Any(c => char.IsWhiteSpace(c) || c == '<') ? n : null;
    }

    public static TagItem? FindByName(string name) =>
        Items.FirstOrDefault(t => t.Id.Length > 0 && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    public static async Task<TagItem?> GetOrCreateAsync(string rawName)
    {
        EnsureLoaded();
        var name = UsableName(rawName);
        if (name == null) return null;

        var found = FindByName(name);
        if (found != null) return found;

        var supa = Supa;
        if (supa == null || !supa.IsLoggedIn) return null;

        // A second call for a name that is still being created awaits the same task instead of
        // adding a duplicate, and the dictionary ignores case.
        if (_creating.TryGetValue(name, out var existing)) return await existing;
        var task = CreateAsync(supa, name);
        _creating[name] = task;
        try { return await task; }
        finally { _creating.Remove(name); }
    }

    private static async Task<TagItem?> CreateAsync(SupabaseService supa, string name)
    {
        try
        {
            // One past the highest sort order places the new tag after every existing one.
            var sortOrder = Items.Count == 0 ? 0 : Items.Max(t => t.SortOrder) + 1;
            var id = await supa.AddTagAsync(name, DisplayColor, sortOrder);
            if (id == null) return null;
            // If a tag with the returned id is already present, for example after a refresh, that
            // instance is returned rather than added twice.
            var existing = Items.FirstOrDefault(t => t.Id == id);
            if (existing != null) return existing;

            var tag = new TagItem { Id = id, Name = name, Color = DisplayColor, SortOrder = sortOrder, CreatedAt = DateTime.Now };
            Items.Add(tag);
            Save();
            Changed?.Invoke();
            return tag;
        }
        catch { return null; }
    }

    private static readonly Dictionary<string, Task<TagItem?>> _creating =
        new(StringComparer.OrdinalIgnoreCase);

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(Items.ToList(), new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
