/*
 * Wraps one Supabase client that keeps a signed-in user's notes data in sync: profile fields,
 * projects and project groups, folders, memo rooms and their messages, tags, snippets, a
 * soft-delete trash, a shared timer and admin statistics. InitializeAsync must run first. It
 * builds the client, reads any existing session into _userId, and starts a one-minute token check
 * plus a wake-from-sleep check. Most reads and writes go through the Postgrest query builder.
 * Writes that must send a JSON null, and calls to server RPC functions, go through a short-lived
 * HttpClient with apikey and bearer headers built from _url and _anonKey. Realtime subscriptions
 * keep a resubscribe delegate, so each time the socket reopens the memo and timer channels are
 * registered again. Cached profile flags are cleared on login, signup and logout.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ElneRo.Models;
using Microsoft.Win32;
using Supabase;
using Supabase.Gotrue;
using Supabase.Postgrest;
using Supabase.Realtime;
using Supabase.Realtime.PostgresChanges;
using Client = Supabase.Client;

namespace ElneRo.Services;

/// <summary>
/// Serves one client and at most one signed-in user at a time; nearly every member dereferences
/// _client with the null-forgiving operator, so InitializeAsync must have completed before any
/// other call.
/// </summary>
public class SupabaseService
{
    /// <summary>
    /// Null until InitializeAsync runs; set once and never replaced afterwards.
    /// </summary>
    private Client? _client;
    /// <summary>
    /// Id of the signed-in user; null means logged out. Most queries filter on it, and several
    /// methods return early, or return an empty or null result, when it is null.
    /// </summary>
    private string? _userId;
    /// <summary>
    /// The only memo-room change feed; subscribing to another room first tears this one down, so at
    /// most one room is watched at a time.
    /// </summary>
    private Supabase.Realtime.Interfaces.IRealtimeChannel? _memoChannel;
    /// <summary>
    /// Encrypted pin value as read from the profile row; HasPin treats both null and empty as
    /// having no pin.
    /// </summary>
    private string? _pinKey;
    private string? _inviteCode;
    private bool _isTester;
    private string? _testerKey;
    private bool _isAdmin;
    /// <summary>
    /// Re-subscribe delegates captured by the subscribe methods and run by ResubscribeAllAsync
    /// whenever the socket opens. The unsubscribe methods null them, so a feed that was closed on
    /// purpose is not revived by a reconnect.
    /// </summary>
    private Func<Task>? _resubMemo;
    private Func<Task>? _resubTimer;
    /// <summary>
    /// Periodic token check; created in InitializeAsync and kept for the life of the service.
    /// </summary>
    private System.Threading.Timer? _tokenTimer;
    /// <summary>
    /// 0 or 1 guard flipped with Interlocked.Exchange so that only one token refresh runs at a
    /// time, even when the timer and a resume event fire together.
    /// </summary>
    private int _tokenRefreshing;
    /// <summary>
    /// Cached quick-notes room row and a version counter. Every local change to the cache bumps the
    /// version, so a background refresh that started earlier can see that it is stale and drop its
    /// result.
    /// </summary>
    private ThreadRoomRow? _quickNotesRow;
    private int _quickNotesVersion;
    /// <summary>
    /// Page size for the keyset-paged full loads; a page shorter than this ends the loop.
    /// </summary>
    private const int FullLoadPageSize = 500;
    /// <summary>
    /// Optional local search index, kept in step on memo insert and delete through MirrorUpsert and
    /// MirrorDelete.
    /// </summary>
    private LocalSearchCache? _searchCache;
    private const string StorageMarker = "__tellator_storage__";
    private Supabase.Realtime.Interfaces.IRealtimeChannel? _timerChannel;

    /// <summary>
    /// Stores the URL and key for the raw HTTP helpers, creates a client that connects realtime on
    /// initialize, then registers the socket-state handler so that every socket open from now on
    /// triggers resubscription.
    /// </summary>
    public async Task InitializeAsync(string url, string anonKey)
    {
        _url = url;
        _anonKey = anonKey;
        _client = new Client(url, anonKey, new SupabaseOptions
        {
            AutoConnectRealtime = true,
            SessionHandler = new SupabaseSessionHandler()
        });
        await _client.InitializeAsync();
        _client.Realtime?.AddStateChangedHandler(OnRealtimeStateChanged);
        // The session may already be present once initialization finishes; if it is, its user id
        // becomes _userId and IsLoggedIn is true without a fresh login. Otherwise _userId stays
        // null.
        var session = _client.Auth.CurrentSession;
        _userId = session?.User?.Id;
        // First tick after one minute, then every minute. The returned task is discarded, which is
        // acceptable because EnsureFreshTokenAsync catches all of its own errors.
        _tokenTimer = new System.Threading.Timer(_ => _ = EnsureFreshTokenAsync(),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // After sleep the session may have expired while no ticks ran, so a resume triggers an
        // immediate check instead of waiting up to a minute for the next tick.
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                _ = EnsureFreshTokenAsync();
        };
    }

    /// <summary>
    /// Refreshes only when logged in, both tokens are present, and the session expires within five
    /// minutes. For example, with 4 minutes left, ExpiresAt is not later than now plus 5 minutes,
    /// so the refresh runs; with 6 minutes left the method returns.
    /// </summary>
    private async Task EnsureFreshTokenAsync()
    {
        var session = _client?.Auth.CurrentSession;
        if (_userId is null || session?.AccessToken is null || session.RefreshToken is null) return;
        if (session.ExpiresAt() > DateTime.UtcNow.AddMinutes(5)) return;
        // Exchange returns the previous value. If another call has already set 1, this call leaves
        // at once; the finally block puts the flag back to 0 whatever the outcome.
        if (Interlocked.Exchange(ref _tokenRefreshing, 1) == 1) return;
        try
        {
            try
            {
                // Casts to the concrete Gotrue client to reach the RefreshToken overload that
                // takes both the access token and the refresh token.
                await ((Supabase.Gotrue.Client)_client!.Auth).RefreshToken(session.AccessToken, session.RefreshToken);
            }
            catch
            {
                // Fallback when the refresh fails: sign in again with the saved auto-login
                // credentials, but only when their email matches the session's user email,
                // ignoring case, so stored credentials for a different account never replace this
                // session.
                var creds = SettingsService.LoadAutoLoginCredentials();
                if (creds is not null
                    && string.Equals(creds.Value.Email, session.User?.Email,
                        StringComparison.OrdinalIgnoreCase))
                {
                    await _client!.Auth.SignIn(creds.Value.Email, creds.Value.Password);
                }
            }
        }
        catch
        {
        }
        finally
        {
            Interlocked.Exchange(ref _tokenRefreshing, 0);
        }
    }

    /// <summary>
    /// Maps socket state onto ConnectivityService: Open marks the app online and re-registers the
    /// feeds, while Close and Error are passed on, where going offline waits for failed actions.
    /// Any other state is ignored.
    /// </summary>
    private void OnRealtimeStateChanged(
        Supabase.Realtime.Interfaces.IRealtimeClient<Supabase.Realtime.RealtimeSocket,
            Supabase.Realtime.RealtimeChannel> sender,
        Supabase.Realtime.Constants.SocketState state)
    {
        switch (state)
        {
            case Supabase.Realtime.Constants.SocketState.Open:
                ConnectivityService.Instance.SetFromSocket(true);
                // Runs on every open, including reconnects, so the stored memo and timer
                // subscriptions are registered again on the new connection; the task is
                // fire-and-forget.
                _ = ResubscribeAllAsync();
                break;
            case Supabase.Realtime.Constants.SocketState.Close:
            case Supabase.Realtime.Constants.SocketState.Error:
                ConnectivityService.Instance.SetFromSocket(false);
                break;
        }
    }

    /// <summary>
    /// Copies the delegates to locals before awaiting, so an unsubscribe that nulls the fields
    /// part-way through does not change what runs. Memo and timer each have their own try, so a
    /// failed memo resubscribe does not stop the timer from resubscribing.
    /// </summary>
    private async Task ResubscribeAllAsync()
    {
        var memo = _resubMemo;
        var timer = _resubTimer;
        try
        {
            if (memo != null) await memo();
        }
        catch
        {
        }

        try
        {
            if (timer != null) await timer();
        }
        catch
        {
        }
    }

    public bool IsLoggedIn => _userId != null;
    public string? UserId => _userId;
    public string? UserEmail => _client?.Auth.CurrentUser?.Email;
    /// <summary>
    /// True only when the email has a non-empty part before its first '@' and that part equals a
    /// fixed name, ignoring case. An address starting with '@' gives at = 0, and no email gives -1;
    /// both return false.
    /// </summary>
    public bool IsUploadLimitExempt
    {
        get
        {
            var email = UserEmail;
            var at = email?.IndexOf('@') ?? -1;
            return at > 0 && string.Equals(email!.Substring(0, at), "exemptuser", StringComparison.OrdinalIgnoreCase);
        }
    }

    public Client? GetClient() => _client;

    public string? AccessToken => _client?.Auth.CurrentSession?.AccessToken;

    /// <summary>
    /// Reads the user's profile row and copies its flags, pin, invite code and name into fields. If
    /// that read throws, it adds a missing profile through EnsureProfileExistsAsync and reads again.
    /// Only a failure of that second attempt can escape, and only when throwOnError is true. A null
    /// profile leaves the flags false and the strings null or empty.
    /// </summary>
    public async Task LoadProfileAsync(bool throwOnError = false)
    {
        if (_userId is null) return;
        try
        {
            var profile = await _client!.From<ProfileRow>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
                .Single();
            _pinKey = profile?.PinKey;
            _inviteCode = profile?.InviteCode;
            _isTester = profile?.IsTester ?? false;
            _testerKey = profile?.TesterKey;
            _isAdmin = profile?.IsAdmin ?? false;
            // Caching the name lets DeriveProfileName keep the stored name on later upserts
            // instead of falling back to the email prefix.
            _profileName = profile?.Name ?? "";
        }
        catch
        {
            try
            {
                await EnsureProfileExistsAsync();
                var profile = await _client!.From<ProfileRow>()
                    .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
                    .Single();
                _pinKey = profile?.PinKey;
                _inviteCode = profile?.InviteCode;
                _isTester = profile?.IsTester ?? false;
                _testerKey = profile?.TesterKey;
                _isAdmin = profile?.IsAdmin ?? false;
                _profileName = profile?.Name ?? "";
            }
            catch { if (throwOnError) throw; }
        }
    }

    public bool HasPin() => !string.IsNullOrEmpty(_pinKey);
    public string? GetPinKey() => _pinKey;

    public bool IsTester => _isTester;
    public bool IsAdmin => _isAdmin;

    /// <summary>
    /// Inserts the row from the cached fields when there is none; an existing row is left as it
    /// is, so a cache just reset by ResetProfileState cannot wipe its pin, invite code or flags.
    /// Does nothing when logged out or not initialized.
    /// </summary>
    public async Task EnsureProfileExistsAsync()
    {
        if (_userId is null || _client is null) return;
        await _client.From<ProfileRow>().Upsert(new ProfileRow
        {
            Id = _userId,
            Name = DeriveProfileName(),
            PinKey = _pinKey,
            InviteCode = _inviteCode,
            IsTester = _isTester,
            TesterKey = _testerKey,
            IsAdmin = _isAdmin
        }, new Supabase.Postgrest.QueryOptions { DuplicateResolution = Supabase.Postgrest.QueryOptions.DuplicateResolutionType.IgnoreDuplicates });
    }

    /// <summary>
    /// Makes sure a profile row exists first, so the PATCH by id has a row to match. It then sends
    /// the trimmed code as invite_code. EnsureSuccessStatusCode throws on any non-2xx reply.
    /// </summary>
    public async Task SaveInviteCodeAsync(string code)
    {
        if (_userId is null) return;
        await EnsureProfileExistsAsync();
        // Uses the session token when there is one, otherwise the anon key; every raw HTTP helper
        // below authorizes the same way.
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["invite_code"] = code.Trim() });
        var content = new StringContent(body,
            Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/profiles?id=eq.{_userId}", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Ensures the row exists so the update matches it, sets pin_key, and updates the cached value
    /// only after the update has returned without throwing.
    /// </summary>
    public async Task SavePinKeyAsync(string encrypted)
    {
        await EnsureProfileExistsAsync();
        await _client!.From<ProfileRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Set(x => x.PinKey!, encrypted)
            .Update();
        _pinKey = encrypted;
    }

    /// <summary>
    /// Sends an explicit JSON null over a raw PATCH to remove the pin. The cache is cleared only
    /// after a success status, because EnsureSuccessStatusCode throws first on failure.
    /// </summary>
    public async Task ClearPinKeyAsync()
    {
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent("{\"pin_key\":null}", Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/profiles?id=eq.{_userId}", content);
        resp.EnsureSuccessStatusCode();
        _pinKey = null;
    }

    /// <summary>
    /// Clears the previous account's cached profile before signing in. Sign-in exceptions propagate
    /// to the caller, and _userId becomes null when no session is returned.
    /// </summary>
    public async Task<Session?> LoginAsync(string email, string password)
    {
        ResetProfileState();
        var session = await _client!.Auth.SignIn(email, password);
        _userId = session?.User?.Id;
        return session;
    }

    /// <summary>
    /// Checks a password by signing in again with the current email. A missing email or any
    /// exception gives false.
    /// </summary>
    public async Task<bool> VerifyPasswordAsync(string password)
    {
        var email = UserEmail;
        if (string.IsNullOrEmpty(email)) return false;
        try { return await _client!.Auth.SignIn(email, password) != null; }
        catch { return false; }
    }

    /// <summary>
    /// True when at least one active invite row matches the trimmed code.
    /// </summary>
    public async Task<bool> ValidateInviteCodeAsync(string code)
    {
        var result = await _client!.From<InviteCodeRow>()
            .Filter("code", Supabase.Postgrest.Constants.Operator.Equals, code.Trim())
            .Filter("is_active", Supabase.Postgrest.Constants.Operator.Equals, "true")
            .Get();
        return result.Models.Count > 0;
    }

    /// <summary>
    /// Same reset as login. _userId stays null when sign-up returns no session, so IsLoggedIn stays
    /// false until a later login.
    /// </summary>
    public async Task<Session?> SignupAsync(string email, string password)
    {
        ResetProfileState();
        var session = await _client!.Auth.SignUp(email, password);
        _userId = session?.User?.Id;
        return session;
    }

    /// <summary>
    /// Closes both feeds first, which also clears their resubscribe delegates so a reconnect cannot
    /// revive them. It then signs out and clears the user id and profile cache.
    /// </summary>
    public async Task LogoutAsync()
    {
        await UnsubscribeMemoChangesAsync();
        await UnsubscribeTimerStateChangesAsync();
        await _client!.Auth.SignOut();
        _userId = null;
        ResetProfileState();
    }

    /// <summary>
    /// The user's projects that are not in the trash (deleted_at is null), oldest first.
    /// </summary>
    public async Task<List<Project>> LoadProjectsAsync()
    {
        var result = await _client!.From<ProjectRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(MapProject).ToList();
    }

    /// <summary>
    /// Insert returns the stored row, so the id and created_at filled in by the server reach the
    /// mapped Project. Reading Models[0] relies on the insert returning that row.
    /// </summary>
    public async Task<Project> AddProjectAsync(string name)
    {
        var row = new ProjectRow { Name = name, UserId = _userId };
        var result = await _client!.From<ProjectRow>().Insert(row);
        return MapProject(result.Models[0]);
    }

    public async Task RenameProjectAsync(string id, string name)
    {
        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Name, name)
            .Update();
    }

    /// <summary>
    /// Null or empty clears the column through a JSON-null PATCH; any other value goes through the
    /// query builder.
    /// </summary>
    public async Task ChangeProjectIconAsync(string id, string icon)
    {
        if (string.IsNullOrEmpty(icon))
        {
            await PatchNullAsync("projects", "icon", id);
            return;
        }

        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Icon!, icon)
            .Update();
    }

    public async Task ChangeProjectColorAsync(string id, string color)
    {
        if (string.IsNullOrEmpty(color))
        {
            await PatchNullAsync("projects", "color", id);
            return;
        }

        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Color!, color)
            .Update();
    }

    /// <summary>
    /// Builds {"column":null} and PATCHes the single row with that id, throwing on a non-success
    /// status. Example: ("projects", "icon", "42") sends {"icon":null} to
    /// /rest/v1/projects?id=eq.42.
    /// </summary>
    private async Task PatchNullAsync(string table, string column, string id)
    {
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent($"{{\"{column}\":null}}", Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/{table}?id=eq.{id}", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Groups are not filtered on deleted_at; DeleteProjectGroupAsync removes the row outright.
    /// </summary>
    public async Task<List<ProjectGroup>> LoadProjectGroupsAsync()
    {
        var result = await _client!.From<ProjectGroupRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(MapProjectGroup).ToList();
    }

    public async Task<ProjectGroup> AddProjectGroupAsync(string name, string color)
    {
        var row = new ProjectGroupRow { Name = name, Color = color, UserId = _userId };
        var result = await _client!.From<ProjectGroupRow>().Insert(row);
        return MapProjectGroup(result.Models[0]);
    }

    public async Task RenameProjectGroupAsync(string id, string name)
    {
        await _client!.From<ProjectGroupRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Name, name)
            .Update();
    }

    /// <summary>
    /// ToString("o") writes the round-trip ISO 8601 form, which keeps the DateTime's kind and
    /// offset information.
    /// </summary>
    public async Task SetProjectGroupCreatedAtAsync(string id, DateTime createdAt)
    {
        await _client!.From<ProjectGroupRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.CreatedAt, createdAt.ToString("o"))
            .Update();
    }

    public async Task DeleteProjectGroupAsync(string id)
    {
        await _client!.From<ProjectGroupRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
    }

    /// <summary>
    /// The dictionary value is nullable, so a null groupId serializes as JSON null and takes the
    /// project out of its group.
    /// </summary>
    public async Task SetProjectGroupAsync(string projectId, string? groupId)
    {
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = JsonSerializer.Serialize(new Dictionary<string, string?> { ["project_group_id"] = groupId });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/projects?id=eq.{projectId}", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Soft delete: stamps deleted_at with the current UTC time. The Load methods skip such rows,
    /// LoadTrashAsync lists them, and RestoreProjectAsync clears the stamp.
    /// </summary>
    public async Task DeleteProjectAsync(string id)
    {
        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.DeletedAt!, DateTime.UtcNow.ToString("o"))
            .Update();
    }

    /// <summary>
    /// Locking writes the current UTC time in round-trip form into locked_at; unlocking writes JSON
    /// null.
    /// </summary>
    public async Task SetProjectGroupLockedAsync(string id, bool locked)
    {
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = locked ? $"{{\"locked_at\":\"{DateTime.UtcNow:o}\"}}" : "{\"locked_at\":null}";
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/project_groups?id=eq.{id}", content);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<Folder>> LoadFoldersAsync()
    {
        var result = await _client!.From<FolderRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(MapFolder).ToList();
    }

    public async Task<Folder> AddFolderAsync(string projectId, string name)
    {
        var row = new FolderRow { Name = name, UserId = _userId, ProjectId = projectId };
        var result = await _client!.From<FolderRow>().Insert(row);
        return MapFolder(result.Models[0]);
    }

    public async Task RenameFolderAsync(string id, string name)
    {
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Name, name)
            .Update();
    }

    /// <summary>
    /// Only null clears the icon; an empty string is stored as it is, unlike
    /// ChangeProjectIconAsync, which clears on empty too.
    /// </summary>
    public async Task ChangeFolderIconAsync(string id, string? icon)
    {
        if (icon == null)
        {
            await PatchNullAsync("folders", "icon", id);
            return;
        }
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Icon!, icon)
            .Update();
    }

    /// <summary>
    /// Empty and null both clear the color.
    /// </summary>
    public async Task ChangeFolderColorAsync(string id, string? color)
    {
        var c = string.IsNullOrEmpty(color) ? null : color;
        if (c == null)
        {
            await PatchNullAsync("folders", "color", id);
            return;
        }
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Color!, c)
            .Update();
    }

    /// <summary>
    /// Soft delete of the folder row only; the rooms inside it are not changed by this call.
    /// </summary>
    public async Task DeleteFolderAsync(string id)
    {
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.DeletedAt!, DateTime.UtcNow.ToString("o"))
            .Update();
    }

    /// <summary>
    /// Leaves out the quick-notes room, which is reached only through FindQuickNotesRoomAsync and
    /// GetOrCreateQuickNotesRoomAsync.
    /// </summary>
    public async Task<List<ThreadRoom>> LoadThreadRoomsAsync()
    {
        var result = await _client!.From<ThreadRoomRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Filter("is_quick_notes", Supabase.Postgrest.Constants.Operator.Equals, "false")
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(MapThreadRoom).ToList();
    }

    /// <summary>
    /// When the cached row belongs to the current user, it returns that row at once and starts a
    /// background refresh. Otherwise it queries and caches the result. A null result is cached too,
    /// so the next call queries again.
    /// </summary>
    private async Task<ThreadRoomRow?> FindQuickNotesRowAsync()
    {
        if (_quickNotesRow is { } cached && cached.UserId == _userId)
        {
            _ = RefreshQuickNotesRowAsync();
            return cached;
        }

        _quickNotesRow = await QueryQuickNotesRowAsync();
        return _quickNotesRow;
    }

    /// <summary>
    /// Captures the version before querying. If a local write bumped the version in the meantime,
    /// the fetched row is dropped: version 3 is captured, a rename bumps it to 4, and the result is
    /// discarded. Query errors are ignored and leave the cache as it was.
    /// </summary>
    private async Task RefreshQuickNotesRowAsync()
    {
        var version = _quickNotesVersion;
        try
        {
            var row = await QueryQuickNotesRowAsync();
            if (version == _quickNotesVersion)
                _quickNotesRow = row;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Limit(1) with no ordering: if several quick-notes rows exist, the result is whichever one
    /// the server returns first.
    /// </summary>
    private async Task<ThreadRoomRow?> QueryQuickNotesRowAsync()
    {
        var result = await _client!.From<ThreadRoomRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Filter("is_quick_notes", Supabase.Postgrest.Constants.Operator.Equals, "true")
            .Limit(1)
            .Get();
        return result.Models.FirstOrDefault();
    }

    public async Task<ThreadRoom?> FindQuickNotesRoomAsync()
    {
        var row = await FindQuickNotesRowAsync();
        return row == null ? null : MapThreadRoom(row);
    }

    /// <summary>
    /// Creates the quick-notes room with a fixed title only when none is found. Bumping the version
    /// stops an in-flight refresh that found no row from overwriting the new cache entry with null.
    /// </summary>
    public async Task<ThreadRoom> GetOrCreateQuickNotesRoomAsync()
    {
        var existing = await FindQuickNotesRowAsync();
        if (existing != null) return MapThreadRoom(existing);
        var row = new ThreadRoomRow { Title = "빠른 채팅 기록", UserId = _userId, IsQuickNotes = true };
        var result = await _client!.From<ThreadRoomRow>().Insert(row);
        _quickNotesRow = result.Models[0];
        _quickNotesVersion++;
        return MapThreadRoom(result.Models[0]);
    }

    public async Task<ThreadRoom> AddThreadRoomAsync(string projectId, string folderId, string title)
    {
        var row = new ThreadRoomRow { Title = title, UserId = _userId, ProjectId = projectId, FolderId = folderId };
        var result = await _client!.From<ThreadRoomRow>().Insert(row);
        return MapThreadRoom(result.Models[0]);
    }

    /// <summary>
    /// Keeps the cached quick-notes row in step when it is the room being renamed, and bumps the
    /// version so a pending refresh cannot restore the old title.
    /// </summary>
    public async Task RenameThreadRoomAsync(string id, string title)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Title, title)
            .Update();
        if (_quickNotesRow?.Id == id)
        {
            _quickNotesRow.Title = title;
            _quickNotesVersion++;
        }
    }

    /// <summary>
    /// If the deleted room is the cached quick-notes room, the cache is dropped so the next lookup
    /// queries again.
    /// </summary>
    public async Task DeleteThreadRoomAsync(string id)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.DeletedAt!, DateTime.UtcNow.ToString("o"))
            .Update();
        if (_quickNotesRow?.Id == id)
        {
            _quickNotesRow = null;
            _quickNotesVersion++;
        }
    }

    public async Task SetThreadRoomPinnedAsync(string id, bool pinned)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Pinned, pinned)
            .Update();
    }

    /// <summary>
    /// Sets updated_at to the current UTC time without changing any other column. A failure is
    /// ignored: rooms are touched only after their own write is stored.
    /// </summary>
    public async Task TouchThreadRoomAsync(string id)
    {
        try
        {
            await _client!.From<ThreadRoomRow>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.UpdatedAt!, DateTime.UtcNow.ToString("o"))
                .Update();
        }
        catch { /* ignore failure */ }
    }

    /// <summary>
    /// Fetches only room ids for the user's unchecked memos whose content is not exactly "--", then
    /// counts them per room. Rooms with no such memos are missing from the dictionary rather than
    /// mapped to 0.
    /// </summary>
    public async Task<Dictionary<string, int>> LoadUncheckedCountsAsync()
    {
        var result = await _client!.From<MemoMessageRow>()
            .Select("thread_room_id")
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("checked", Supabase.Postgrest.Constants.Operator.Equals, "false")
            .Not("content", Supabase.Postgrest.Constants.Operator.Equals, "--")
            .Get();
        return result.Models
            .GroupBy(m => m.ThreadRoomId)
            .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Loads every memo in a room using keyset paging on id, 500 rows per page; a short page ends
    /// the loop. With 1,200 rows the pages are 500, 500 and 200. With exactly 1,000 rows a third
    /// query returns 0 rows and stops. It then stamps rows that have no created_at and sorts the
    /// result.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadMemoRowsAsync(string threadRoomId)
    {
        var rows = new List<MemoMessageRow>();
        string? lastId = null;
        while (true)
        {
            var query = _client!.From<MemoMessageRow>()
                .Filter("thread_room_id", Supabase.Postgrest.Constants.Operator.Equals, threadRoomId);
            if (lastId != null)
            {
                // Each page after the first asks for ids above the last one seen, so rows are
                // neither skipped nor repeated as long as ids keep ascending.
                query = query.Filter("id", Supabase.Postgrest.Constants.Operator.GreaterThan, lastId);
            }

            var result = await query.Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Limit(FullLoadPageSize)
                .Get();

            rows.AddRange(result.Models);
            if (result.Models.Count < FullLoadPageSize)
                break;
            lastId = result.Models[^1].Id;
        }

        // Rows without created_at all get the same current UTC stamp written back. If a row's
        // write fails it keeps its empty value and, under the ordinal sort, comes before every
        // stamped row.
        var nullStamp = rows.Where(m => string.IsNullOrEmpty(m.CreatedAt)).ToList();
        if (nullStamp.Count > 0)
        {
            var stamp = DateTime.UtcNow.ToString("o");
            foreach (var row in nullStamp)
            {
                try
                {
                    await _client.From<MemoMessageRow>()
                        .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, row.Id)
                        .Set(x => x.CreatedAt!, stamp)
                        .Update();
                    row.CreatedAt = stamp;
                }
                catch
                {
                }
            }
        }

        // Sorts by created_at as an ordinal string and then by id. This matches time order only
        // while all stamps share one format and offset.
        return rows
            .OrderBy(r => r.CreatedAt, StringComparer.Ordinal)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns the newest `limit` memos at or before the cursor, reversed into ascending order.
    /// Because the comparison is less-than-or-equal, rows exactly at the cursor come back again on
    /// the next page, so the caller must drop duplicates. Missing timestamps are backfilled the
    /// same way as in LoadMemoRowsAsync.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadMemoRowsPagedAsync(
        string threadRoomId, string? beforeCreatedAt, int limit)
    {
        var query = _client!.From<MemoMessageRow>()
            .Filter("thread_room_id", Supabase.Postgrest.Constants.Operator.Equals, threadRoomId);
        if (!string.IsNullOrEmpty(beforeCreatedAt))
        {
            query = query.Filter("created_at", Supabase.Postgrest.Constants.Operator.LessThanOrEqual, beforeCreatedAt);
        }

        var result = await query.Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(limit)
            .Get();
        var list = result.Models;
        list.Reverse();

        var nullStamp = list.Where(m => string.IsNullOrEmpty(m.CreatedAt)).ToList();
        if (nullStamp.Count > 0)
        {
            var stamp = DateTime.UtcNow.ToString("o");
            foreach (var row in nullStamp)
            {
                try
                {
                    await _client.From<MemoMessageRow>()
                        .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, row.Id)
                        .Set(x => x.CreatedAt!, stamp)
                        .Update();
                    row.CreatedAt = stamp;
                }
                catch
                {
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Same id-keyset paging as LoadMemoRowsAsync, across many rooms at once through an In filter,
    /// with a narrower column list that has no user_id or updated_at. The rows come back in id
    /// order and are not re-sorted. An empty list returns at once without querying.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadMemoRowsForRoomsAsync(List<string> roomIds)
    {
        if (roomIds.Count == 0)
            return [];

        var rows = new List<MemoMessageRow>();
        string? lastId = null;
        while (true)
        {
            var query = _client!.From<MemoMessageRow>()
                .Select("id,thread_room_id,content,checked,sort_order,created_at,has_attachment,tag_id,tag_ids,parent_id")
                .Filter("thread_room_id", Supabase.Postgrest.Constants.Operator.In, roomIds.Cast<object>().ToList());
            if (lastId != null)
            {
                query = query.Filter("id", Supabase.Postgrest.Constants.Operator.GreaterThan, lastId);
            }

            var result = await query.Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Limit(FullLoadPageSize)
                .Get();

            rows.AddRange(result.Models);
            if (result.Models.Count < FullLoadPageSize)
                break;
            lastId = result.Models[^1].Id;
        }

        return rows;
    }

    /// <summary>
    /// Offset paging: Range is inclusive, so offset 500 with limit 500 asks for rows 500 through
    /// 999. Ordering by updated_at and then id keeps the pages stable while rows share a timestamp.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadMemosUpdatedSinceAsync(string watermark, int limit = 500, int offset = 0)
    {
        if (_userId == null) return [];
        var result = await _client!.From<MemoMessageRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("updated_at", Supabase.Postgrest.Constants.Operator.GreaterThan, watermark)
            .Order("updated_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Range(offset, offset + limit - 1)
            .Get();
        return result.Models;
    }
    /// <summary>
    /// Returns the later of the newest memo updated_at and the newest tombstone deleted_at,
    /// compared as ordinal strings. Both queries run at the same time. If one table is empty its
    /// value is "" and the other wins; if both are empty, the Unix epoch start is returned.
    /// </summary>
    public async Task<string> GetMemoChangeMarkAsync()
    {
        if (_userId == null) throw new InvalidOperationException("로그인 세션이 없습니다.");
        var memoTask = _client!.From<MemoMessageRow>()
            .Select("id,updated_at")
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Order("updated_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(1)
            .Get();
        var tombTask = _client!.From<DeletedMemoRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Order("deleted_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(1)
            .Get();
        await Task.WhenAll(memoTask, tombTask);
        var memoAt = memoTask.Result.Models.FirstOrDefault()?.UpdatedAt ?? "";
        var tombAt = tombTask.Result.Models.FirstOrDefault()?.DeletedAt ?? "";
        var best = string.CompareOrdinal(memoAt, tombAt) >= 0 ? memoAt : tombAt;
        return best.Length > 0 ? best : "1970-01-01T00:00:00+00:00";
    }

    /// <summary>
    /// Parses a server timestamp, treating a value without an offset as UTC, converts it to UTC,
    /// adds the delta, and writes six fractional digits with a fixed +00:00 offset. For example,
    /// 10:00:00 with a delta of -2 s becomes 09:59:58.000000+00:00 on the same day. Unparseable
    /// text returns null.
    /// </summary>
    public static string? ShiftServerTime(string serverTime, TimeSpan delta)
    {
        if (!DateTimeOffset.TryParse(serverTime,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return null;
        var corrected = parsed.ToUniversalTime().Add(delta);
        return corrected.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rows in one room with updated_at after `since`, capped at `limit`; no order is requested, so
    /// which rows fill the cap is decided by the server.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadRoomRowsChangedSinceAsync(
        string roomId, string since, int limit)
    {
        var result = await _client!.From<MemoMessageRow>()
            .Select("id,thread_room_id,content,checked,sort_order,created_at,updated_at,tag_id,tag_ids,parent_id")
            .Filter("thread_room_id", Supabase.Postgrest.Constants.Operator.Equals, roomId)
            .Filter("updated_at", Supabase.Postgrest.Constants.Operator.GreaterThan, since)
            .Limit(limit)
            .Get();
        return result.Models;
    }

    /// <summary>
    /// Only ids and room ids of the user's memos changed since `since` outside the given room,
    /// enough to tell which other rooms have changes.
    /// </summary>
    public async Task<List<MemoMessageRow>> LoadOtherRoomIdsChangedSinceAsync(
        string roomId, string since, int limit)
    {
        if (_userId == null) return [];
        var result = await _client!.From<MemoMessageRow>()
            .Select("id,thread_room_id")
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("updated_at", Supabase.Postgrest.Constants.Operator.GreaterThan, since)
            .Not("thread_room_id", Supabase.Postgrest.Constants.Operator.Equals, roomId)
            .Limit(limit)
            .Get();
        return result.Models;
    }

    /// <summary>
    /// Tombstones after the watermark, paged and ordered the same way as
    /// LoadMemosUpdatedSinceAsync.
    /// </summary>
    public async Task<List<DeletedMemoRow>> LoadTombstonesSinceAsync(string watermark, int limit = 500, int offset = 0)
    {
        if (_userId == null) return [];
        var result = await _client!.From<DeletedMemoRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.GreaterThan, watermark)
            .Order("deleted_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Range(offset, offset + limit - 1)
            .Get();
        return result.Models;
    }

    public async Task SetThreadRoomCreatedAtAsync(string id, DateTime createdAt)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.CreatedAt!, createdAt.ToString("o"))
            .Update();
    }

    public async Task SetProjectCreatedAtAsync(string id, DateTime createdAt)
    {
        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.CreatedAt!, createdAt.ToString("o"))
            .Update();
    }

    public async Task SetFolderCreatedAtAsync(string id, DateTime createdAt)
    {
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.CreatedAt!, createdAt.ToString("o"))
            .Update();
    }

    /// <summary>
    /// Two separate updates. The folder first gets its new project and created_at, then every room
    /// row with that folder_id, including rooms in the trash, gets the new project_id. If the
    /// second update throws, the folder has moved but its rooms still carry the old project id.
    /// </summary>
    public async Task MoveFolderToProjectAsync(string folderId, string projectId, DateTime createdAt)
    {
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, folderId)
            .Set(x => x.ProjectId!, projectId)
            .Set(x => x.CreatedAt!, createdAt.ToString("o"))
            .Update();
        await _client.From<ThreadRoomRow>()
            .Filter("folder_id", Supabase.Postgrest.Constants.Operator.Equals, folderId)
            .Set(x => x.ProjectId!, projectId)
            .Update();
    }

    /// <summary>
    /// Moves one room to a folder, setting project, folder and created_at in a single update.
    /// </summary>
    public async Task MoveThreadRoomToFolderAsync(string roomId, string projectId, string folderId, DateTime createdAt)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, roomId)
            .Set(x => x.ProjectId!, projectId)
            .Set(x => x.FolderId!, folderId)
            .Set(x => x.CreatedAt!, createdAt.ToString("o"))
            .Update();
    }

    /// <summary>
    /// Newest unchecked memo in the room by created_at, or null when there is none.
    /// </summary>
    public async Task<MemoMessageRow?> LoadLatestUncheckedMemoAsync(string threadRoomId)
    {
        var result = await _client!.From<MemoMessageRow>()
            .Filter("thread_room_id", Supabase.Postgrest.Constants.Operator.Equals, threadRoomId)
            .Filter("checked", Supabase.Postgrest.Constants.Operator.Equals, "false")
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
            .Limit(1)
            .Get();
        return result.Models.FirstOrDefault();
    }

    public void AttachSearchCache(LocalSearchCache cache) => _searchCache = cache;

    /// <summary>
    /// Copies a saved row into the search cache. The change time is updated_at, else created_at,
    /// else the Unix epoch start. Cache errors are swallowed so they never affect a server write
    /// that has already succeeded.
    /// </summary>
    private void MirrorUpsert(MemoMessageRow r)
    {
        try
        {
            _searchCache?.Upsert(new[]
            {
                new CachedMemo(
                    r.Id, r.UserId, r.ThreadRoomId, r.Content,
                    r.CreatedAt, r.UpdatedAt ?? r.CreatedAt ?? "1970-01-01T00:00:00Z",
                    r.HasAttachment, null, false)
            });
        }
        catch
        {
        }
    }

    private void MirrorDelete(string id)
    {
        try
        {
            _searchCache?.Delete(new[] { id });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Inserts a memo with tag_id set to the first entry of the comma list, so both tag columns are
    /// filled; for example "a, b" gives tag_id "a". The saved row returned by the server is
    /// mirrored into the search cache before being returned.
    /// </summary>
    public async Task<MemoMessageRow> AddMemoAsync(string threadRoomId, string encryptedContent,
        bool @checked = false, bool hasAttachment = false, long attachmentBytes = 0,
        string? tagIds = null, string? parentId = null)
    {
        var firstId = FirstTagId(tagIds);
        var row = new MemoMessageRow
        {
            ThreadRoomId = threadRoomId, Content = encryptedContent, Checked = @checked,
            HasAttachment = hasAttachment, AttachmentBytes = attachmentBytes,
            UserId = _userId, TagId = firstId, TagIds = tagIds, ParentId = parentId
        };
        var result = await _client!.From<MemoMessageRow>().Insert(row);
        var saved = result.Models[0];
        MirrorUpsert(saved);
        return saved;
    }

    /// <summary>
    /// Empty entries are removed after trimming, so " , x,y" gives "x". Null or whitespace-only
    /// input gives null.
    /// </summary>
    private static string? FirstTagId(string? tagIds)
    {
        if (string.IsNullOrWhiteSpace(tagIds)) return null;
        return tagIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
    }

    /// <summary>
    /// Null means failure: logged out, a non-success status, a body that is not a JSON array, or an
    /// exception, including the 10-second timeout. An empty object means there is no row or the
    /// column holds no object. DeepClone detaches the node from the parsed array so the caller can
    /// attach it elsewhere.
    /// </summary>
    public async Task<System.Text.Json.Nodes.JsonObject?> LoadBrainSettingsAsync()
    {
        if (_userId is null) return null;
        try
        {
            var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await http.GetAsync($"{_url}/rest/v1/user_settings" +
                $"?user_id=eq.{_userId}&select=brain_settings");
            if (!resp.IsSuccessStatusCode) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(await resp.Content.ReadAsStringAsync())
                is not System.Text.Json.Nodes.JsonArray arr)
                return null;
            return arr.Count > 0
                && arr[0]?["brain_settings"] is System.Text.Json.Nodes.JsonObject json
                    ? (System.Text.Json.Nodes.JsonObject)json.DeepClone()
                    : new System.Text.Json.Nodes.JsonObject();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Read-modify-write: each top-level key in `changes` replaces the stored value, and keys not
    /// named keep their old values. Values are cloned because a JsonNode can belong to only one
    /// parent. Returns false when the load failed, on a non-success status, or on an exception.
    /// </summary>
    public async Task<bool> MergeBrainSettingsAsync(System.Text.Json.Nodes.JsonObject changes)
    {
        var current = await LoadBrainSettingsAsync();
        if (current is null) return false;
        foreach (var (key, value) in changes)
            current[key] = value?.DeepClone();
        try
        {
            var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // An upsert, so a user with no row yet gets one instead of a PATCH that matches nothing.
            http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates");
            var body = new System.Text.Json.Nodes.JsonObject { ["user_id"] = _userId, ["brain_settings"] = current }.ToJsonString();
            var resp = await http.PostAsync($"{_url}/rest/v1/user_settings",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Calls the storage RPC with {"p_user_id": id} and expects a bare number in the reply. A
    /// non-success status, or a body that is not a whole number, gives 0.
    /// </summary>
    public async Task<long> GetMyStorageBytesAsync()
    {
        if (_userId is null) return 0;
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = JsonSerializer.Serialize(new { p_user_id = _userId });
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_user_storage_bytes", content);
        if (!resp.IsSuccessStatusCode) return 0;
        var json = await resp.Content.ReadAsStringAsync();
        return long.TryParse(json.Trim(), out var bytes) ? bytes : 0;
    }

    /// <summary>
    /// Checks only the cached admin flag on the client side before calling the RPC. A non-success
    /// status gives null; the reply is deserialized directly into AdminStats.
    /// </summary>
    public async Task<AdminStats?> GetAdminStatsAsync()
    {
        if (_userId is null || !_isAdmin) return null;
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent("{}", Encoding.UTF8, "application/json");
        var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_stats", content);
        if (!resp.IsSuccessStatusCode) return null;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<AdminStats>(json);
    }

    public async Task<AdminGrowthStats?> GetAdminGrowthStatsAsync()
    {
        if (_userId is null || !_isAdmin) return null;
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent("{}", Encoding.UTF8, "application/json");
        var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_growth_stats", content);
        if (!resp.IsSuccessStatusCode) return null;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<AdminGrowthStats>(json);
    }

    public async Task<List<ActiveUser>?> GetAdminActiveUsersAsync()
    {
        if (_userId is null || !_isAdmin) return null;
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent("{}", Encoding.UTF8, "application/json");
        var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_active_users", content);
        if (!resp.IsSuccessStatusCode) return null;
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<ActiveUser>>(json);
    }

    /// <summary>
    /// Replaces the content and, when asked, sets attachment_bytes to 0 in the same update.
    /// </summary>
    public async Task UpdateMemoContentAsync(string id, string encryptedContent, bool resetAttachmentBytes = false)
    {
        var q = _client!.From<MemoMessageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Content, encryptedContent);
        if (resetAttachmentBytes)
            q = q.Set(x => x.AttachmentBytes, 0L);
        await q.Update();
    }

    public async Task SetMemoCheckedAsync(string id, bool @checked)
    {
        await _client!.From<MemoMessageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Checked, @checked)
            .Update();
    }

    /// <summary>
    /// Raw PATCH so that a null tag list writes JSON null to both tag columns; for example null
    /// sends {"tag_id":null,"tag_ids":null,...}. It also stamps updated_at with the local UTC
    /// clock, so the since-watermark queries pick the change up.
    /// </summary>
    public async Task UpdateMemoTagsAsync(string id, string? tagIds)
    {
        var firstTagId = FirstTagId(tagIds);
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = new { tag_id = firstTagId, tag_ids = tagIds, updated_at = DateTime.UtcNow.ToString("o") };
        var json = JsonSerializer.Serialize(body);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/memo_messages?id=eq.{id}", content);
        resp.EnsureSuccessStatusCode();
    }

    public async Task UpdateMemoCreatedAtAsync(string id, string isoCreatedAt)
    {
        await _client!.From<MemoMessageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.CreatedAt!, isoCreatedAt)
            .Update();
    }

    /// <summary>
    /// Hard delete, then removes the memo from the search cache. The cache step runs only if the
    /// delete did not throw.
    /// </summary>
    public async Task DeleteMemoAsync(string id)
    {
        await _client!.From<MemoMessageRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
        MirrorDelete(id);
    }

    /// <summary>
    /// Writes the user's single timer row; FetchTimerStateAsync reads it back by user_id. UpdatedAt
    /// comes from this device's clock. Does nothing when logged out or not initialized.
    /// </summary>
    public async Task UpsertTimerStateAsync(double totalSeconds, long? endEpoch, double remainingSeconds,
        bool paused, bool done, string deviceId)
    {
        if (_userId == null || _client == null) return;
        var row = new TimerStateRow
        {
            UserId = _userId,
            TotalSeconds = totalSeconds,
            EndEpoch = endEpoch,
            RemainingSeconds = remainingSeconds,
            Paused = paused,
            Done = done,
            DeviceId = deviceId,
            UpdatedAt = DateTime.UtcNow
        };
        await _client.From<TimerStateRow>().Upsert(row);
    }

    /// <summary>
    /// Returns the first timer row for the user, or null when logged out, when there is no row, or
    /// on any error.
    /// </summary>
    public async Task<TimerStateRow?> FetchTimerStateAsync()
    {
        if (_userId == null || _client == null) return null;
        try
        {
            var result = await _client.From<TimerStateRow>()
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
                .Get();
            return result.Models.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tears down the previous timer feed first, which also clears _resubTimer, and sets the
    /// delegate again only when realtime and a user exist. Inserts and updates for this user are
    /// passed to onChange; deletes are not. If setup throws, the channel is left null but the
    /// delegate stays, so the next socket open tries again.
    /// </summary>
    public async Task SubscribeTimerStateChangesAsync(Action<TimerStateRow> onChange)
    {
        await UnsubscribeTimerStateChangesAsync();
        if (_client?.Realtime == null || _userId == null) return;
        _resubTimer = () => SubscribeTimerStateChangesAsync(onChange);
        try
        {
            _timerChannel = _client.Realtime.Channel($"realtime:public:timer_states");
            var options = new PostgresChangesOptions(
                "public", "timer_states",
                PostgresChangesOptions.ListenType.All,
                $"user_id=eq.{_userId}");
            _timerChannel.Register(options);
            _timerChannel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.Inserts, (_, e) =>
            {
                var record = e.Model<TimerStateRow>();
                if (record != null) onChange(record);
            });
            _timerChannel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.Updates, (_, e) =>
            {
                var record = e.Model<TimerStateRow>();
                if (record != null) onChange(record);
            });
            await _timerChannel.Subscribe();
        }
        catch
        {
            _timerChannel = null;
        }
    }

    /// <summary>
    /// Clears the field before calling Unsubscribe so the service counts as unsubscribed even if
    /// that call throws. The channel's Unsubscribe is not awaited; the returned task is always
    /// already complete.
    /// </summary>
    public Task UnsubscribeTimerStateChangesAsync()
    {
        _resubTimer = null;
        if (_timerChannel == null) return Task.CompletedTask;
        var ch = _timerChannel;
        _timerChannel = null;
        try { ch.Unsubscribe(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Watches one room. The channel name includes the room id, and the server filter limits events
    /// to that room. Inserts and updates pass the new row to their callbacks. Deletes pass only the
    /// old row's id, and events without an id are dropped. A failed setup leaves the channel null
    /// while keeping the resubscribe delegate.
    /// </summary>
    public async Task SubscribeMemoChangesAsync(string threadRoomId,
        Action<MemoMessageRow> onInsert,
        Action<MemoMessageRow> onUpdate,
        Action<string> onDelete)
    {
        await UnsubscribeMemoChangesAsync();
        if (_client?.Realtime == null) return;
        _resubMemo = () =>
            SubscribeMemoChangesAsync(threadRoomId, onInsert, onUpdate, onDelete);
        try
        {
            _memoChannel = _client.Realtime.Channel($"realtime:public:memo_messages:{threadRoomId}");
            var options = new PostgresChangesOptions(
                "public", "memo_messages",
                PostgresChangesOptions.ListenType.All,
                $"thread_room_id=eq.{threadRoomId}");
            _memoChannel.Register(options);
            _memoChannel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.Inserts, (_, e) =>
            {
                var record = e.Model<MemoMessageRow>();
                if (record != null) onInsert(record);
            });
            _memoChannel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.Updates, (_, e) =>
            {
                var record = e.Model<MemoMessageRow>();
                if (record != null) onUpdate(record);
            });
            _memoChannel.AddPostgresChangeHandler(PostgresChangesOptions.ListenType.Deletes, (_, e) =>
            {
                var old = e.OldModel<MemoMessageRow>();
                if (old?.Id != null) onDelete(old.Id);
            });
            await _memoChannel.Subscribe();
        }
        catch
        {
            _memoChannel = null;
        }
    }

    public Task UnsubscribeMemoChangesAsync()
    {
        _resubMemo = null;
        if (_memoChannel == null) return Task.CompletedTask;
        var ch = _memoChannel;
        _memoChannel = null;
        try { ch.Unsubscribe(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs three trash queries at the same time for projects, folders and rooms whose deleted_at
    /// is set. It merges them into one list, newest deletion first by the deleted_at string. Room
    /// items carry no icon or color, and a missing deleted_at becomes "". Requires a logged-in
    /// user.
    /// </summary>
    public async Task<List<TrashItem>> LoadTrashAsync()
    {
        var uid = _userId!;
        var rpTask = _client!.From<ProjectRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, uid)
            .Not("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get();
        var rfTask = _client!.From<FolderRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, uid)
            .Not("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get();
        var rtTask = _client!.From<ThreadRoomRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, uid)
            .Not("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null")
            .Get();
        await Task.WhenAll(rpTask, rfTask, rtTask);
        // The tasks have already finished here, so these awaits only unwrap their results.
        var rp = await rpTask;
        var rf = await rfTask;
        var rt = await rtTask;

        var items = new List<TrashItem>();
        items.AddRange(rp.Models.Select(r => new TrashItem
        {
            Type = "project", Id = r.Id, Name = r.Name,
            DeletedAt = r.DeletedAt ?? "",
            Icon = r.Icon, Color = r.Color
        }));
        items.AddRange(rf.Models.Select(r => new TrashItem
        {
            Type = "folder", Id = r.Id, Name = r.Name,
            DeletedAt = r.DeletedAt ?? "", ProjectId = r.ProjectId,
            Icon = r.Icon, Color = r.Color
        }));
        items.AddRange(rt.Models.Select(r => new TrashItem
        {
            Type = "thread", Id = r.Id, Name = r.Title,
            DeletedAt = r.DeletedAt ?? "", ProjectId = r.ProjectId, FolderId = r.FolderId
        }));
        return items.OrderByDescending(i => i.DeletedAt).ToList();
    }

    /// <summary>
    /// Restores an item by writing JSON null to deleted_at with a raw PATCH; throws on a
    /// non-success status.
    /// </summary>
    private async Task PatchNullDeletedAtAsync(string table, string id)
    {
        var token = _client!.Auth.CurrentSession?.AccessToken ?? _anonKey;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", _anonKey);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var content = new StringContent("{\"deleted_at\":null}", Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"{_url}/rest/v1/{table}?id=eq.{id}", content);
        resp.EnsureSuccessStatusCode();
    }

    public Task RestoreProjectAsync(string id) => PatchNullDeletedAtAsync("projects", id);
    public Task RestoreFolderAsync(string id) => PatchNullDeletedAtAsync("folders", id);
    public Task RestoreThreadRoomAsync(string id) => PatchNullDeletedAtAsync("thread_rooms", id);

    private static DateTime ParseUtcDateTime(string text)
    {
        DateTime.TryParse(text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var d);
        return d;
    }

    /// <summary>
    /// Removes the project row itself, unlike DeleteProjectAsync, which only stamps deleted_at.
    /// </summary>
    public async Task PermanentDeleteProjectAsync(string id)
    {
        await _client!.From<ProjectRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
    }

    public async Task PermanentDeleteFolderAsync(string id)
    {
        await _client!.From<FolderRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
    }

    public async Task PermanentDeleteThreadRoomAsync(string id)
    {
        await _client!.From<ThreadRoomRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
    }

    /// 자주 쓰는 문구 (단축어 팔레트)
    public async Task<List<SnippetItem>> LoadSnippetsAsync()
    {
        // The user's snippets ordered by sort_order, with created_at breaking ties, and with
        // creation times converted to local time.
        if (_userId == null) return new List<SnippetItem>();
        var result = await _client!.From<SnippetRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Order("sort_order", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(m => new SnippetItem
        {
            Id = m.Id,
            Shortcut = m.Shortcut,
            Content = m.Content,
            SortOrder = m.SortOrder,
            CreatedAt = ParseClipboardTime(m.CreatedAt)
        }).ToList();
    }

    /// <summary>
    /// Returns the new snippet id, or null when logged out or when the insert returns no row.
    /// </summary>
    public async Task<string?> AddSnippetAsync(string shortcut, string content, int sortOrder)
    {
        if (_userId == null) return null;
        var row = new SnippetRow { UserId = _userId, Shortcut = shortcut, Content = content, SortOrder = sortOrder };
        var result = await _client!.From<SnippetRow>().Insert(row);
        return result.Models.Count > 0 ? result.Models[0].Id : null;
    }

    public async Task UpdateSnippetSortOrderAsync(string id, int sortOrder)
    {
        if (_userId == null) return;
        await _client!.From<SnippetRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.SortOrder, sortOrder)
            .Update();
    }

    public async Task UpdateSnippetAsync(string id, string shortcut, string content)
    {
        if (_userId == null) return;
        await _client!.From<SnippetRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Set(x => x.Shortcut, shortcut)
            .Set(x => x.Content, content)
            .Update();
    }

    public async Task DeleteSnippetAsync(string id)
    {
        if (_userId == null) return;
        await _client!.From<SnippetRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
            .Delete();
    }

    /// 스티커 태그 (색연필) 관리

    public async Task<List<TagItem>> LoadTagsAsync()
    {
        // The user's tags ordered by sort_order, then by created_at.
        if (_userId == null) return new List<TagItem>();
        var result = await _client!.From<TagRow>()
            .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, _userId)
            .Order("sort_order", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Order("created_at", Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get();
        return result.Models.Select(m => new TagItem
        {
            Id = m.Id,
            Name = m.Name,
            Color = m.Color,
            SortOrder = m.SortOrder
        }).ToList();
    }

    /// <summary>
    /// Returns the new tag id, or null when logged out or when the insert returns no row.
    /// </summary>
    public async Task<string?> AddTagAsync(string name, string color, int sortOrder)
    {
        if (_userId == null) return null;
        var row = new TagRow { UserId = _userId, Name = name, Color = color, SortOrder = sortOrder };
        var result = await _client!.From<TagRow>().Insert(row);
        return result.Models.Count > 0 ? result.Models[0].Id : null;
    }

    /// <summary>
    /// Parses as UTC and converts to local time. Null or unparseable text gives the current local
    /// time instead of failing.
    /// </summary>
    private static DateTime ParseClipboardTime(string? iso)
    {
        if (!DateTime.TryParse(
                iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d))
            return DateTime.Now;
        return d.ToLocalTime();
    }

    /// <summary>
    /// A missing created_at becomes "" so the mapped model never carries null there.
    /// </summary>
    private static Project MapProject(ProjectRow r) => new()
    {
        Id = r.Id, Name = r.Name, Icon = r.Icon, Color = r.Color, CreatedAt = r.CreatedAt ?? "",
        DeletedAt = r.DeletedAt, ProjectGroupId = r.ProjectGroupId
    };

    private static ProjectGroup MapProjectGroup(ProjectGroupRow r) => new()
    {
        Id = r.Id, Name = r.Name, Color = r.Color, CreatedAt = r.CreatedAt ?? "",
        LockedAt = r.LockedAt
    };

    private static Folder MapFolder(FolderRow r) => new()
    {
        Id = r.Id, ProjectId = r.ProjectId, Name = r.Name,
        Icon = r.Icon, Color = r.Color, CreatedAt = r.CreatedAt ?? "",
        DeletedAt = r.DeletedAt
    };

    /// <summary>
    /// A null project or folder id becomes "", which is the case for the quick-notes room created
    /// without either.
    /// </summary>
    private static ThreadRoom MapThreadRoom(ThreadRoomRow r) => new()
    {
        Id = r.Id, ProjectId = r.ProjectId ?? "", FolderId = r.FolderId ?? "",
        Title = r.Title, Pinned = r.Pinned, Favorite = r.Favorite, IsQuickNotes = r.IsQuickNotes,
        CreatedAt = r.CreatedAt ?? "", UpdatedAt = r.UpdatedAt ?? "",
        DeletedAt = r.DeletedAt
    };

    /// <summary>
    /// Returns the stored notepad JSON, or null when there is no row or on any error, so the caller
    /// cannot tell a missing row from a failed read.
    /// </summary>
    public async Task<string?> LoadNotepadContentAsync(string roomId)
    {
        try
        {
            var result = await _client!.From<NotepadContentRow>()
                .Filter("room_id", Supabase.Postgrest.Constants.Operator.Equals, roomId)
                .Get();
            return result.Models.Count > 0 ? result.Models[0].Content : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Upserts the notepad row for the room. Any error is swallowed, so a failed save reports
    /// nothing to the caller.
    /// </summary>
    public async Task SaveNotepadContentAsync(string roomId, string? contentJson)
    {
        try
        {
            var row = new NotepadContentRow
            {
                RoomId = roomId,
                Content = contentJson
            };
            await _client!.From<NotepadContentRow>().Upsert(row);
        }
        catch { }
    }

    /// <summary>
    /// Set by InitializeAsync and used to build REST URLs and the apikey header for the raw HTTP
    /// helpers.
    /// </summary>
    private string _url = "";
    private string _anonKey = "";
    private string _profileName = "";

    private string DeriveProfileName()
    {
        if (!string.IsNullOrWhiteSpace(_profileName)) return _profileName;
        var email = _client?.Auth.CurrentUser?.Email;
        if (string.IsNullOrWhiteSpace(email)) return "";
        var at = email.IndexOf('@');
        return at > 0 ? email[..at] : email;
    }

    /// 계정이 바뀌거나 로그아웃할 때 이전 계정 값이 남지 않도록 pin / invite / 테스터 상태 초기화.
    private void ResetProfileState()
    {
        _pinKey = null;
        _inviteCode = null;
        _isTester = false;
        _testerKey = null;
        _isAdmin = false;
        _profileName = "";
    }
}
