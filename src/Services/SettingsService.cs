/*
 * Keeps one lazily loaded settings object per signed-in user in a JSON file, and keeps login
 * options and PIN counters in the current user's registry. The first read of Current copies or
 * migrates older files and registry values. Each setter then writes the whole object back, unless
 * a batch defers the write. A per-user id chosen through SwitchUser picks the file, and server
 * sync (ApplyServerSettings, then PushServerChangesAsync) runs only once that id is set. The sync
 * does a three-way merge of a few keys against a stored baseline, so edits on either side survive.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ElneRo.Services;

/// <summary>
/// All state is static and process-wide, so every caller shares the one cached settings object and
/// the one user id.
/// </summary>
public static class SettingsService
{
    /// <summary>
    /// Older shared key. Registry migration reads from it, login options are copied once from it,
    /// and the PIN fail count and lockout values live only here.
    /// </summary>
    private const string RegPath = "Software\\Tellator";
    /// <summary>
    /// Key for the login options. CopyMainRegOptionsOnce seeds it from RegPath before any read or
    /// write goes through OpenOptionsKey or CreateOptionsKey.
    /// </summary>
    private const string OptionsRegPath = "Software\\Tellator\\ElneRo";
    /// <summary>
    /// Name of the theme entry in the server snapshot. It is not one of ServerKeys, because its
    /// value comes from the caller rather than from a LocalSettings property.
    /// </summary>
    private const string ThemeKey = "Theme";

    /// <summary>
    /// Guards only SaveLocal's file writes; it does not guard changes made to the cached object.
    /// </summary>
    private static readonly object _saveLock = new();

    /// <summary>
    /// Cached settings for the current user id. Null means the next read of Current loads them from
    /// disk.
    /// </summary>
    private static LocalSettings? _current;
    /// <summary>
    /// Nesting depth of BeginBatchSave and EndBatchSave calls; while it is above zero, Save only
    /// marks a write as pending.
    /// </summary>
    private static int _saveSuspendDepth;
    /// <summary>
    /// Set when Save was called inside a batch, so the outermost EndBatchSave knows to write once.
    /// </summary>
    private static bool _savePending;

    // Settings shared with the account's server record; the theme is synced alongside them.
    private static readonly string[] ServerKeys = new[]
    {
        "DoubleClickToCheck", "HideMessageTime", "ShowDateWithTime", "FontScale",
        "AutoLockEnabled", "AutoLockMinutes",
    };
    // Serializes the snapshot -> merge-upsert -> record-base sequence of PushServerChangesAsync
    // within this process.
    private static readonly SemaphoreSlim _serverPushGate = new(1, 1);

    private static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator");

    // Per-user settings file; before login the legacy no-suffix file is used.
    private static string? _userId;

    /// <summary>
    /// Example: user id "u1" gives settings_lite_u1.json, and no id gives settings_lite.json.
    /// </summary>
    private static string SettingsFilePath => _userId == null
        ? PreLoginSettingsFilePath
        : Path.Combine(AppDataDir, $"settings_lite_{_userId}.json");
    private static string PreLoginSettingsFilePath => Path.Combine(AppDataDir, "settings_lite.json");

    /// <summary>
    /// The first access after startup or after a user switch runs LoadLocal, which may copy older
    /// files or migrate from the registry before returning.
    /// </summary>
    public static LocalSettings Current => _current ??= LoadLocal();

    /// <summary>
    /// The same id returns early, so the cached object and any unsaved batch state stay in place. A
    /// new id only drops the cache, and the next read of Current loads that user's file.
    /// </summary>
    public static void SwitchUser(string userId)
    {
        if (_userId == userId) return;
        _userId = userId;
        _current = null;
    }
    public static void LoadUserSettings(string userId) => SwitchUser(userId);

    // Copies the user's settings_{userId}.json (or the legacy settings.json) into the lite file
    // if that lite file doesn't exist yet, so upgrading installs keep their old options.
    private static void CopyMainSettingsIfMissing()
    {
        // Runs before every load; an existing lite file means nothing is copied.
        string liteFile = SettingsFilePath;
        if (File.Exists(liteFile)) return;
        // Candidate order matters. For user "u1", settings_u1.json is tried before the shared
        // settings.json.
        string[] candidates = _userId != null
            ? new[] { Path.Combine(AppDataDir, $"settings_{_userId}.json"), Path.Combine(AppDataDir, "settings.json") }
            : new[] { Path.Combine(AppDataDir, "settings.json") };
        foreach (var src in candidates)
        {
            if (!File.Exists(src)) continue;
            // A failed copy is ignored, and the loop still stops, so the legacy file is not tried
            // after a failed per-user copy.
            try { File.Copy(src, liteFile); } catch { }
            break;   // first existing candidate only (settings_{userId}.json preferred over legacy)
        }
    }

    /// <summary>
    /// Order: copy older files, read and deserialize, normalize, and rewrite if needed. A missing
    /// file, an exception while reading, or a null result falls through to registry migration, and
    /// the result of that migration is saved over the file path.
    /// </summary>
    private static LocalSettings LoadLocal()
    {
        CopyMainSettingsIfMissing();
        var file = SettingsFilePath;
        if (File.Exists(file))
        {
            try
            {
                string json = File.ReadAllText(file);
                var loaded = JsonSerializer.Deserialize<LocalSettings>(json);
                if (loaded != null)
                {
                    // 旧file（MachineName double 導入前）に保存された CC Code ROOM を MachineName 扱いで補完。
                    foreach (var id in loaded.ClaudeCodeRoomDirs.Keys)
                        loaded.ClaudeCodeRoomMachines.TryAdd(id, System.Environment.MachineName);
                    // Same backfill for OpenCode rooms: each room that has a directory but no
                    // machine entry is bound to this machine's name.
                    foreach (var id in loaded.OpenCodeRoomDirs.Keys)
                        loaded.OpenCodeRoomMachines.TryAdd(id, System.Environment.MachineName);
                    // Only the upper bound is clamped on load. A stored 2 becomes 1, while
                    // negative values are left as they are.
                    if (loaded.FontScale > 1)
                        loaded.FontScale = 1;
                    // Rewrite the file when it still carries the stale Redmine key.
                    if (json.Contains("\"RedmineApiKey\"", StringComparison.Ordinal))
                        SaveLocal(loaded);
                    return loaded;
                }
            }
            catch { /* fall through to migration */ }
        }
        // Reached on first run or when the file could not be used. The registry values become the
        // new file contents.
        var s = MigrateFromRegistry();
        SaveLocal(s);
        return s;
    }

    /// <summary>
    /// Builds defaults from the old registry key. A value that is not an int reads as null, so "!=
    /// 0" flags default to on when missing (SendOnEnter, CloseToTray), and "== 1" flags default to
    /// off.
    /// </summary>
    private static LocalSettings MigrateFromRegistry()
    {
        var s = new LocalSettings();

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key != null)
            {
                s.SendOnEnter = (key.GetValue("SendOnEnter") as int?) != 0;
                s.DoubleClickToCheck = (key.GetValue("DoubleClickToCheck") as int?) == 1;
                s.DashSeparator = (key.GetValue("DashSeparator") as int?) == 1;
                s.CloseToTray = (key.GetValue("CloseToTray") as int?) != 0;
                s.AutoLockEnabled = (key.GetValue("AutoLockEnabled") as int?) == 1;
                var lockMin = key.GetValue("AutoLockMinutes") as int?;
                // Only the listed minute values are accepted. A stored 7, or no value, becomes 5.
                s.AutoLockMinutes = lockMin is 1 or 5 or 10 or 30 or 60 ? lockMin.Value : 5;
                s.HideMessageTime = (key.GetValue("HideMessageTime") as int?) == 1;
                s.EventNotificationEnabled = (key.GetValue("EventNotificationEnabled") as int?) == 1;
                var leadMin = key.GetValue("EventNotificationLeadMinutes") as int?;
                // Lead time accepts 0, 5, 10, 30 or 60. Anything else, including a missing value,
                // becomes 0.
                s.EventNotificationLeadMinutes = leadMin is 0 or 5 or 10 or 30 or 60 ? leadMin.Value : 0;
                s.CalendarOpen = (key.GetValue("CalendarOpen") as int?) == 1;
                s.CalendarListMode = (key.GetValue("CalendarListMode") as int?) == 1;
                s.CalendarPeriodPreset = (key.GetValue("CalendarPeriodPreset") as int?) ?? 0;
            }
        }
        catch
        {
            /* keep defaults */
        }

        // The theme comes from the file App.ThemeFile points to, trimmed of surrounding
        // whitespace; a missing or unreadable file leaves the default.
        string theme = App.ThemeFile;
        try
        {
            if (File.Exists(theme))
                s.Theme = File.ReadAllText(theme).Trim();
        }
        catch
        {
            /* keep default theme */
        }

        return s;
    }

    // Serialized by _saveLock so concurrent saves can't interleave File.WriteAllText + File.Move
    // on the same {SettingsFilePath}.tmp.
    private static void SaveLocal(LocalSettings s)
    {
        lock (_saveLock)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                string json = JsonSerializer.Serialize(s);
                var targets = _userId != null
                    ? new[] { SettingsFilePath, PreLoginSettingsFilePath }
                    : new[] { SettingsFilePath };
                foreach (var target in targets)
                {
                    string tmp = target + ".tmp";
                    File.WriteAllText(tmp, json);
                    File.Move(tmp, target, true);   // atomic (tmp + replace) so a crash never truncates the settings file
                }
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Must be paired with EndBatchSave; settings changed in between are written once at the end.
    /// </summary>
    public static void BeginBatchSave() => _saveSuspendDepth++;

    /// <summary>
    /// Example: Begin, Begin, Save (pending), End (depth 1, no write), End (depth 0, one write).
    /// Extra End calls at depth 0 do not go negative.
    /// </summary>
    public static void EndBatchSave()
    {
        if (_saveSuspendDepth > 0) _saveSuspendDepth--;
        // Nested calls suppress their own immediate Save() until the outermost batch ends;
        // drain the deferred one here so a setting changed inside the batch isn't lost.
        if (_saveSuspendDepth == 0 && _savePending)
        {
            _savePending = false;
            SaveLocal(_current ?? new LocalSettings());
        }
    }

    /// <summary>
    /// Every public setter ends here, so each change rewrites the whole file unless a batch is
    /// open.
    /// </summary>
    private static void Save()
    {
        if (_saveSuspendDepth > 0) { _savePending = true; return; }
        SaveLocal(_current ?? new LocalSettings());
    }
    /// <summary>
    /// Set only after the registry copy succeeds, so a failed attempt is retried on the next
    /// options access.
    /// </summary>
    private static bool _regOptionsCopied;

    /// <summary>
    /// Exactly six theme names are accepted; null and any other string are rejected.
    /// </summary>
    public static bool IsKnownTheme(string? theme) =>
        theme == "minimal" || theme == "soft" || theme == "dark" ||
        theme == "gray" || theme == "softpink" || theme == "midnight";

    /// <summary>
    /// Looks up each ServerKeys name as a LocalSettings property by reflection. A name without a
    /// matching public property makes GetProperty return null, and the call throws.
    /// </summary>
    private static JsonObject ServerSnapshot(LocalSettings s, string theme)
    {
        var node = new JsonObject();
        foreach (var key in ServerKeys)
            node[key] = JsonSerializer.SerializeToNode(
                typeof(LocalSettings).GetProperty(key)!.GetValue(s));
        node[ThemeKey] = theme;
        return node;
    }

    /// <summary>
    /// Type and range checks per key: FontScale must be 0 or 1, AutoLockMinutes must be in the same
    /// set the migration uses, the theme must be a known name, and every other key must be a
    /// boolean.
    /// </summary>
    private static bool IsValidServerValue(string key, JsonNode? value)
    {
        if (value is not JsonValue v) return false; // null / object / array: malformed -> local wins
        return key switch
        {
            ThemeKey => v.TryGetValue<string>(out var theme) && IsKnownTheme(theme),
            "FontScale" => v.TryGetValue<int>(out var scale) && scale is 0 or 1,
            "AutoLockMinutes" => v.TryGetValue<int>(out var min) && min is 1 or 5 or 10 or 30 or 60,
            _ => v.TryGetValue<bool>(out _),
        };
    }

    /// <summary>
    /// Three-way merge of local values, the last agreed base and the server record. Despite its
    /// name, PushChanges holds server values to apply locally. NewBase takes the server value for
    /// valid keys and the local value for malformed ones. Keys the server lacks stay out of
    /// NewBase, so ServerChanges later sends them.
    /// </summary>
    private static (JsonObject PushChanges, JsonObject NewBase) MergeServer(JsonObject local,
        JsonObject? lastBase, JsonObject server)
    {
        var push = new JsonObject();
        var newBase = new JsonObject();
        foreach (var (key, localValue) in local)
        {
            var serverValue = server[key];
            if (serverValue == null) continue; // missing -> local wins -> push
            if (!IsValidServerValue(key, serverValue))
            {
                newBase[key] = localValue?.DeepClone(); // malformed -> local wins
                continue;
            }
            newBase[key] = serverValue.DeepClone();
            // The local value counts as edited only if the base has the key and differs from it.
            // Example: base FontScale 0, local 1, server 0 keeps local 1, and the new base of 0
            // makes the next push send 1. With no base yet (first sync), differing server values
            // win.
            bool localChangedAfterPush = lastBase?[key] != null && !JsonNode.DeepEquals(localValue, lastBase[key]);
            if (!localChangedAfterPush && !JsonNode.DeepEquals(localValue, serverValue))
                push[key] = serverValue.DeepClone();
        }
        return (push, newBase);
    }

    /// <summary>
    /// Returns every key of now whose value differs from the baseline, including keys the baseline
    /// lacks. Keys present only in the baseline are ignored.
    /// </summary>
    private static JsonObject ServerChanges(JsonObject baseline, JsonObject now)
    {
        var changes = new JsonObject();
        foreach (var (key, value) in now)
            if (!JsonNode.DeepEquals(baseline[key], value))
                changes[key] = value?.DeepClone();
        return changes;
    }

    /// <summary>
    /// Returns the server theme only when it should replace the current one, and the caller must
    /// apply it. Returns null with no data, before SwitchUser, when the theme needs no change, or
    /// on any exception.
    /// </summary>
    public static string? ApplyServerSettings(JsonObject? server, string currentTheme)
    {
        if (server == null || _userId == null) return null;
        try
        {
            var s = Current;
            var (pushChanges, newBase) = MergeServer(ServerSnapshot(s, currentTheme),
                s.ServerSettingsBase, server);

            string? theme = null;
            foreach (var (key, value) in pushChanges)
            {
                switch (key)
                {
                    // This cast holds because MergeServer only passes theme values that already
                    // passed IsValidServerValue.
                    case ThemeKey: theme = value!.GetValue<string>(); break;
                    default:
                        var prop = typeof(LocalSettings).GetProperty(key)!;
                        // Converts the JSON value to the property's own type by reflection, for
                        // example a JSON true to a bool property.
                        prop.SetValue(s, JsonSerializer.Deserialize(value, prop.PropertyType));
                        break;
                }
            }
            // The base is replaced even when nothing was pulled, so the next
            // PushServerChangesAsync diffs against this sync.
            s.ServerSettingsBase = newBase;
            Save();
            return theme;
        }
        catch { return null; } // corrupt/racing server data must not block login
    }

    /// <summary>
    /// Does nothing before a user is set or before ApplyServerSettings has stored a base. It sends
    /// only the changed keys and moves the base forward only when the merge call returns true, so a
    /// failed push leaves the same difference to send next time.
    /// </summary>
    public static async Task PushServerChangesAsync(SupabaseService supabase)
    {
        await _serverPushGate.WaitAsync();
        try
        {
            if (_userId == null) return;
            var baseline = Current.ServerSettingsBase;
            if (baseline == null) return;
            var changes = ServerChanges(baseline, ServerSnapshot(Current, App.CurrentTheme));
            if (changes.Count == 0) return;
            if (!await supabase.MergeBrainSettingsAsync(changes)) return;
            // The baseline is the object held by Current, so updating it here changes the stored
            // base that Save then writes.
            foreach (var (key, value) in changes) baseline[key] = value?.DeepClone();
            Save();
        }
        catch { /* already persisted locally; retried on the next push */ }
        finally { _serverPushGate.Release(); }
    }

    public static double LoadChatInputMinHeight() => Current.ChatInputMinHeight;

    /// <summary>
    /// Each setter changes the cache and writes the file at once, or marks a pending write inside a
    /// batch.
    /// </summary>
    public static void SaveChatInputMinHeight(double minHeight)
    {
        Current.ChatInputMinHeight = minHeight;
        Save();
    }

    public static bool LoadDoubleClickToCheck() => Current.DoubleClickToCheck;

    /// <summary>
    /// This key is one of the server-synced settings, so it reaches the server only on the next
    /// PushServerChangesAsync.
    /// </summary>
    public static void SaveDoubleClickToCheck(bool v)
    {
        Current.DoubleClickToCheck = v;
        Save();
    }

    public static int LoadFontScale() => Current.FontScale;

    /// <summary>
    /// No range check here; values above 1 are only clamped on the next load from disk.
    /// </summary>
    public static void SaveFontScale(int v)
    {
        Current.FontScale = v;
        Save();
    }

    public static bool LoadCloseToTray() => Current.CloseToTray;

    public static void SaveCloseToTray(bool v)
    {
        Current.CloseToTray = v;
        Save();
    }

    public static bool LoadAutoLockEnabled() => Current.AutoLockEnabled;

    public static void SaveAutoLockEnabled(bool v)
    {
        Current.AutoLockEnabled = v;
        Save();
    }

    public static int LoadAutoLockMinutes() => Current.AutoLockMinutes;

    public static void SaveAutoLockMinutes(int v)
    {
        Current.AutoLockMinutes = v;
        Save();
    }

    public static bool LoadHideMessageTime() => Current.HideMessageTime;

    public static void SaveHideMessageTime(bool v)
    {
        Current.HideMessageTime = v;
        Save();
    }

    public static bool LoadShowDateWithTime() => Current.ShowDateWithTime;

    public static void SaveShowDateWithTime(bool v)
    {
        Current.ShowDateWithTime = v;
        Save();
    }

    // ─── CC Code ROOM（room ID辞書化後: room IDで引く）───
    public static bool IsClaudeCodeRoom(string roomId)
        => Current.ClaudeCodeRoomMachines.ContainsKey(roomId);

    /// <summary>
    /// Uses a non-short-circuit "|" so all four dictionaries are cleared even after one Remove
    /// returns true; the file is written only if something was removed.
    /// </summary>
    public static void RemoveClaudeCodeRoomDir(string roomId)
    {
        bool changed = Current.ClaudeCodeRoomDirs.Remove(roomId)
                     | Current.ClaudeCodeRoomMachines.Remove(roomId)
                     | Current.ClaudeCodeRoomSessions.Remove(roomId)
                     | Current.ClaudeCodeRoomLaunched.Remove(roomId);
        if (changed) Save();
    }

    public static bool IsOpenCodeRoom(string roomId)
        => Current.OpenCodeRoomMachines.ContainsKey(roomId);

    /// <summary>
    /// The same pattern for OpenCode rooms: every map is cleared, and the file is saved only on a
    /// real removal.
    /// </summary>
    public static void RemoveOpenCodeRoomDir(string roomId)
    {
        bool changed = Current.OpenCodeRoomDirs.Remove(roomId)
                     | Current.OpenCodeRoomMachines.Remove(roomId)
                     | Current.OpenCodeRoomLaunched.Remove(roomId)
                     | Current.OpenCodeRoomSessions.Remove(roomId);
        if (changed) Save();
    }

    /// <summary>
    /// True if the room is registered as either kind of coding-agent room.
    /// </summary>
    public static bool IsCodingAgentRoom(string roomId)
        => IsClaudeCodeRoom(roomId) || IsOpenCodeRoom(roomId);

    // ─── AI-chat ROOM（room ID辞書化後: room IDで引く）───
    public static bool IsAiChatRoom(string roomId)
        => Current.AiChatRoomMachines.ContainsKey(roomId);

    /// <summary>
    /// Unlike the two coding-agent room kinds, LoadLocal does not backfill this machine map from
    /// the directory map, so only a stored machine entry marks an AI chat room.
    /// </summary>
    public static void RemoveAiChatRoomDir(string roomId)
    {
        bool changed = Current.AiChatRoomDirs.Remove(roomId)
                     | Current.AiChatRoomMachines.Remove(roomId)
                     | Current.AiChatRoomSessions.Remove(roomId)
                     | Current.AiChatRoomLaunched.Remove(roomId);
        if (changed) Save();
    }

    // ─── Notepad room ───
    public static bool IsNotepadRoom(string roomId) => Current.NotepadRoomIds.Contains(roomId);

    /// <summary>
    /// Saves on every call, whether or not the id was already present.
    /// </summary>
    public static void SaveNotepadRoom(string roomId)
    {
        Current.NotepadRoomIds.Add(roomId);
        Save();
    }

    public static void RemoveBrowserRoomUrl(string roomId)
    {
        // "|" again ensures both URL maps lose the room before the single save.
        if (Current.BrowserRoomUrls.Remove(roomId) | Current.BrowserRoomLastUrls.Remove(roomId)) Save();
    }

    public static string? LoadPinnedMessageId(string roomId)
    {
        return Current.PinnedMessages.TryGetValue(roomId, out var v) ? v : null;
    }
    /// <summary>
    /// A null or empty message id removes the pin. The file is written even when nothing changed.
    /// </summary>
    public static void SavePinnedMessageId(string roomId, string? messageId)
    {
        if (string.IsNullOrEmpty(messageId)) Current.PinnedMessages.Remove(roomId);
        else Current.PinnedMessages[roomId] = messageId;
        Save();
    }

    public static string? LoadNotificationMonitorDevice() => Current.NotificationMonitorDevice;
    /// <summary>
    /// Runs the one-time copy first, so the first read already sees migrated values. Returns null
    /// if the key does not exist.
    /// </summary>
    private static RegistryKey? OpenOptionsKey()
    {
        CopyMainRegOptionsOnce();
        return Registry.CurrentUser.OpenSubKey(OptionsRegPath);
    }
    /// <summary>
    /// Writable counterpart of OpenOptionsKey; it creates the key if it is missing.
    /// </summary>
    private static RegistryKey? CreateOptionsKey()
    {
        CopyMainRegOptionsOnce();
        return Registry.CurrentUser.CreateSubKey(OptionsRegPath);
    }

    /// <summary>Copies the login options from the old shared registry key into this app's own
    /// key once; the old key is left untouched.</summary>
    private static void CopyMainRegOptionsOnce()
    {
        if (_regOptionsCopied) return;
        try
        {
            using var copiedKey = Registry.CurrentUser.CreateSubKey(OptionsRegPath);
            // The marker value makes the copy one-time across processes, while _regOptionsCopied
            // makes it one-time within this process.
            if (copiedKey.GetValue("MainOptionsCopied") == null)
            {
                using var mainKey = Registry.CurrentUser.OpenSubKey(RegPath);
                if (mainKey != null)
                {
                    foreach (var name in _mainRegOptionNames)
                    {
                        var v = mainKey.GetValue(name);
                        // Only values present in the old key are copied, and each keeps its
                        // original registry value kind.
                        if (v != null) copiedKey.SetValue(name, v, mainKey.GetValueKind(name));
                    }
                }
                // The marker is set even when the old key is absent, so values appearing there
                // later are not copied.
                copiedKey.SetValue("MainOptionsCopied", 1, RegistryValueKind.DWord);
            }
            _regOptionsCopied = true;
        }
        catch { /* 移行失敗時も後続の復元/保存処理を継続 */ }
    }
    /// <summary>
    /// The saved password is copied as its raw protected bytes. It stays under the same Windows
    /// user's registry hive, so it can still be unprotected there.
    /// </summary>
    private static readonly string[] _mainRegOptionNames =
        { "RememberEmail", "LastEmail", "AutoLogin", "AutoLoginEmail", "AutoLoginPwd", "PinOnLogin" };

    /// <summary>
    /// Returns whether the email is remembered, and the last email. A missing key or any error
    /// gives (false, "").
    /// </summary>
    public static (bool, string) LoadEmail()
    {
        try
        {
            using var key = OpenOptionsKey();
            if (key == null) return (false, "");
            bool remember = (key.GetValue("RememberEmail") as int?) == 1;
            string email = key.GetValue("LastEmail") as string ?? "";
            return (remember, email);
        }
        catch
        {
            return (false, "");
        }
    }

    /// <summary>
    /// Turning remember off also deletes the stored email, so LoadEmail then returns an empty
    /// string.
    /// </summary>
    public static void SaveEmail(bool remember, string email)
    {
        try
        {
            using var key = CreateOptionsKey();
            if (key == null) return;
            if (remember)
            {
                key.SetValue("RememberEmail", 1, RegistryValueKind.DWord);
                key.SetValue("LastEmail", email, RegistryValueKind.String);
            }
            else
            {
                key.SetValue("RememberEmail", 0, RegistryValueKind.DWord);
                key.DeleteValue("LastEmail", false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Only a stored 1 enables auto-login; a missing value or an error means off.
    /// </summary>
    public static bool LoadAutoLogin()
    {
        try
        {
            using var key = OpenOptionsKey();
            return (key?.GetValue("AutoLogin") as int?) == 1;
        }
        catch
        {
            return false;
        }
    }

    public static void SaveAutoLogin(bool autoLogin)
    {
        try
        {
            using var key = CreateOptionsKey();
            key?.SetValue("AutoLogin", autoLogin ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    // The password is stored DPAPI-protected for the current Windows user.
    public static void SaveAutoLoginCredentials(string email, string password)
    {
        try
        {
            // The email is stored as plain text. The password bytes are protected with no extra
            // entropy, in current-user scope.
            using var key = CreateOptionsKey();
            if (key == null) return;
            byte[] protectedPwd = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            key.SetValue("AutoLoginEmail", email, RegistryValueKind.String);
            key.SetValue("AutoLoginPwd", protectedPwd, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>
    /// Returns null if either value is missing, the email is empty, or unprotecting fails (for
    /// example under another Windows user), because the exception is caught.
    /// </summary>
    public static (string Email, string Password)? LoadAutoLoginCredentials()
    {
        try
        {
            using var key = OpenOptionsKey();
            if (key == null) return null;
            var email = key.GetValue("AutoLoginEmail") as string;
            var protectedPwd = key.GetValue("AutoLoginPwd") as byte[];
            if (string.IsNullOrEmpty(email) || protectedPwd == null) return null;
            byte[] pwd = ProtectedData.Unprotect(protectedPwd, null, DataProtectionScope.CurrentUser);
            return (email, Encoding.UTF8.GetString(pwd));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes both credential values and tolerates their absence; the AutoLogin flag is left
    /// unchanged.
    /// </summary>
    public static void ClearAutoLoginCredentials()
    {
        try
        {
            using var key = CreateOptionsKey();
            key?.DeleteValue("AutoLoginEmail", false);
            key?.DeleteValue("AutoLoginPwd", false);
        }
        catch { }
    }

    /// <summary>
    /// Defaults to true both when the value is missing and on error; only a stored 0 turns it off.
    /// </summary>
    public static bool LoadPinOnLogin()
    {
        try
        {
            using var key = OpenOptionsKey();
            return (key?.GetValue("PinOnLogin") as int?) != 0;
        }
        catch
        {
            return true;
        }
    }

    public static void SavePinOnLogin(bool v)
    {
        try
        {
            using var key = CreateOptionsKey();
            key?.SetValue("PinOnLogin", v ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Read from the older key, not the options key, and not part of the one-time copy. A missing
    /// value reads as 0.
    /// </summary>
    public static int LoadPinFailCount()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            return (key?.GetValue("PinFailCount") as int?) ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    public static void SavePinFailCount(int count)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("PinFailCount", count, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Zeroes the fail count and stores "0" as the lock-until value in one step, under the older
    /// key.
    /// </summary>
    public static void ResetPinLockout()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("PinFailCount", 0, RegistryValueKind.DWord);
            key?.SetValue("PinLockUntil", "0", RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// An unknown room gets a fresh default state, which is not added to the dictionary.
    /// </summary>
    public static LocalSettings.PopupWindowState LoadPopupWindowState(string roomId)
    {
        return Current.PopupWindows.TryGetValue(roomId, out var state) ? state : new LocalSettings.PopupWindowState();
    }

    /// <summary>
    /// Replaces the room's whole state. Optional arguments fall back to defaults, so a call without
    /// wasOpen clears WasOpen and one without fontSize stores 14.
    /// </summary>
    public static void SavePopupWindowState(string roomId, double x, double y, double w, double h,
        bool wasOpen = false, bool topmost = false, double fontSize = 14d)
    {
        Current.PopupWindows[roomId] = new LocalSettings.PopupWindowState
        {
            X = x, Y = y, Width = w, Height = h, WasOpen = wasOpen, Topmost = topmost, FontSize = fontSize,
        };
        Save();
    }

    /// <summary>
    /// Lists rooms whose popup was open at last save, in dictionary enumeration order.
    /// </summary>
    public static List<string> LoadWasOpenPopupRoomIds()
        => Current.PopupWindows.Where(kv => kv.Value.WasOpen).Select(kv => kv.Key).ToList();

    /// <summary>
    /// Saves only when the room has a stored state; unknown rooms cause no write.
    /// </summary>
    public static void ClearWasOpen(string roomId)
    {
        if (Current.PopupWindows.TryGetValue(roomId, out var state))
        {
            state.WasOpen = false;
            Save();
        }
    }
}
