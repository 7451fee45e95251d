/*
 * Keeps the last session (window geometry, rail and view options) of the signed-in user in a JSON
 * file in the per-user data folder, read back at the next start. The file is apart from the
 * sign-in session that SupabaseSessionHandler keeps in the same folder.
 */
using System;
using System.IO;
using System.Text.Json;
using ElneRo.Models;

namespace ElneRo.Services;

public static class SessionService
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "window_session.json");

    public static SessionState? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<SessionState>(File.ReadAllText(FilePath)) : null;
        }
        catch { return null; }
    }

    public static void Save(SessionState s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
        }
        catch { }
    }
}
