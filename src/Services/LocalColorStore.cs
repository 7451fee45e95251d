/*
 * Project colours that older versions kept only on this PC (project id → colour), read once so
 * MainViewModel can move them to the server, then removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ElneRo.Services;

public static class LocalColorStore
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "project_colors.json");

    public static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
