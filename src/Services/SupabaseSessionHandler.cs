/*
 * Keeps the Supabase login session in a JSON file under the roaming application data folder. It is
 * saved after sign-in, read back at launch and deleted on sign-out, with all three methods sharing
 * one static path.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace ElneRo.Services;

/// <summary>
/// Persists the Supabase auth session to disk so the user does not have to
/// sign in on every launch.
/// </summary>
public class SupabaseSessionHandler : IGotrueSessionPersistence<Session>
{
    private static readonly string SessionFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Tellator", "session.json");

    public void SaveSession(Session session)
    {
        // The folder may not exist on the first save, so it is created first to keep the write
        // from failing.
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        File.WriteAllText(SessionFile, JsonConvert.SerializeObject(session));
    }

    public void DestroySession()
    {
        if (File.Exists(SessionFile)) File.Delete(SessionFile);
    }

    public Session? LoadSession()
    {
        if (!File.Exists(SessionFile)) return null;
        try
        {
            return JsonConvert.DeserializeObject<Session>(File.ReadAllText(SessionFile));
        }
        catch
        {
            // A corrupt or unreadable file is treated like no file, so the user simply signs in
            // again.
            return null;
        }
    }
}
