/*
 * Replacement for the outside Supabase client library: the Client that ties the REST query
 * builder (Postgrest), sign-in (Gotrue) and change feeds (Realtime) to one backend URL and key.
 * Only the members the app calls are here; every answer comes from the server.
 */
using System.Net.Http.Headers;
using Supabase.Gotrue.Interfaces;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Realtime;

namespace Supabase;

public class SupabaseOptions
{
    public bool AutoConnectRealtime { get; set; }
    public bool AutoRefreshToken { get; set; } = true;
    public IGotrueSessionPersistence<Gotrue.Session>? SessionHandler { get; set; }
}

public class Client
{
    private readonly string _url;
    private readonly string _key;
    private readonly SupabaseOptions _options;
    internal readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Gotrue.Client Auth { get; }
    public RealtimeClient Realtime { get; }

    public Client(string url, string key, SupabaseOptions? options = null)
    {
        _url = url.TrimEnd('/');
        _key = key;
        _options = options ?? new SupabaseOptions();
        Auth = new Gotrue.Client(_url + "/auth/v1", key, _options.SessionHandler);
        Realtime = new RealtimeClient(_url, key, () => Auth.CurrentSession?.AccessToken);
    }

    /// <summary>Restores a saved session (refreshed first with AutoRefreshToken) and, when asked, opens the change feed socket.</summary>
    public async Task InitializeAsync()
    {
        Auth.LoadSession();
        if (_options.AutoRefreshToken)
            await Auth.RefreshLoadedSessionAsync();
        if (_options.AutoConnectRealtime)
            await Realtime.ConnectAsync();
    }

    public Table<TModel> From<TModel>() where TModel : BaseModel, new() =>
        new(Http, $"{_url}/rest/v1", Headers);

    private void Headers(HttpRequestMessage req)
    {
        req.Headers.Add("apikey", _key);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Auth.CurrentSession?.AccessToken ?? _key);
    }
}
