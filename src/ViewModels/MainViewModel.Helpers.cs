/*
 * Helpers for the main view model that decide which memos and names are shown and shape their text
 * and timestamps for search and syncing. Memos whose content is exactly "--" are left out of
 * search, and every other memo keeps its id, attachment, creation time and checked flag beside its
 * searchable text. Comma lists merge into one ordered list without duplicates through a set the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Models;
using ElneRo.Services;
using ElneRo.Views;

namespace ElneRo.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // Keeps the '--' filter and the searchable text of each memo in ONE place.
    internal static List<(string id, string content, AttachmentInfo? att, string createdAt, bool check)>
        BuildSearchables(IEnumerable<MemoMessage> memos) =>
        memos.Where(m => m.Content != "--")
             .Select(m => (m.Id, BuildSearchableContent(m.Content), m.Attachment, m.CreatedAt, m.Checked))
             .ToList();

    private bool IsProjectInGroup(string pid, string groupId)
    {
        var pr = FindProject(pid);
        // A project that cannot be found yields false instead of throwing.
        return pr != null && EffectiveGroupId(pr) == groupId;
    }

    private static void AddCsvItems(string csv, HashSet<string> seen, List<string> ordered)
    {
        if (string.IsNullOrWhiteSpace(csv)) return;
        foreach (var entry in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Brackets and quotes are stripped from each entry, so ["a", "b"] yields a and b;
            // seen.Add rejects repeats, so the first occurrence fixes the order.
            var item = entry.Trim('[', ']', '"').Trim();
            if (item.Length > 0 && seen.Add(item))
                ordered.Add(item);
        }
    }

    /// <summary>
    /// Converting to UTC first makes the literal +00:00 suffix correct, and the invariant culture
    /// keeps the format the same on every machine.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);

    public sealed record HeaderPart(string Name, string Icon, string Color, string DefaultIcon);

    private static readonly TimeSpan MarkOverlap = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan GroupUnlockIdle = TimeSpan.FromMinutes(30);

    private sealed record RoomDelta(List<MemoMessage> Rows, HashSet<string> Removed);

    /// <summary>
    /// Both ends must carry the double underscore, so "__x__" is hidden and "__x" stays visible;
    /// "__" alone is hidden too.
    /// </summary>
    internal static bool IsVisibleName(string name) => !string.IsNullOrEmpty(name) && !(name.StartsWith("__") && name.EndsWith("__"));
}
