/*
 * Turns the markdown release notes embedded in the assembly into releases, each with a version,
 * its bullet notes and a flag marking the running version. It also slices such lists into pages.
 * Any failure in Load gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElneRo.Services;

public record UpdateNoteRelease(string Version, IReadOnlyList<string> Notes, bool IsCurrent)
{
    // The notes as a markdown list, which the settings page's changelog renders.
    public string Rendered => string.Join("\n", Notes.Select(n => "- " + n));
}

public static class UpdateNotes
{
    private const string ResourceName = "UpdateNotes.md";

    public static IReadOnlyList<UpdateNoteRelease> Load()
    {
        try
        {
            using var stream = typeof(UpdateNotes).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null) return Array.Empty<UpdateNoteRelease>();

            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd(), UpdateService.CurrentVersion);
        }
        catch
        {
            return Array.Empty<UpdateNoteRelease>();
        }
    }

    public static IReadOnlyList<UpdateNoteRelease> Parse(string markdown, string currentVersion)
    {
        var releases = new List<UpdateNoteRelease>();
        string? version = null;
        var notes = new List<string>();

        void Flush()
        {
            // A release with no bullet notes is dropped, and the notes are cleared either way so
            // they never carry over to the next heading.
            if (version != null && notes.Count > 0)
                releases.Add(new UpdateNoteRelease(version, notes.ToList(), version == currentVersion));
            notes.Clear();
        }

        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            // Example: "## v1.4.2" gives version "1.4.2", and bullets before the first such
            // heading are ignored.
            if (line.StartsWith("## v"))
            {
                Flush();
                version = line.Substring(4).Trim();
            }
            else if (version != null && line.StartsWith("- "))
            {
                notes.Add(line.Substring(2).Replace("**", "").Trim());
            }
        }
        Flush();
        return releases;
    }

    public static (IReadOnlyList<T> Items, int Page, int PageCount) Page<T>(IReadOnlyList<T> all, int page, int pageSize)
    {
        // Ceiling division with at least one page: 0 items give 1 page and 11 items at size 5 give
        // 3, after which the page is clamped into range.
        var pageCount = Math.Max(1, (all.Count + pageSize - 1) / pageSize);
        page = Math.Clamp(page, 0, pageCount - 1);
        return (all.Skip(page * pageSize).Take(pageSize).ToList(), page, pageCount);
    }
}
