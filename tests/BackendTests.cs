// The app's backend jobs through its own SupabaseService, AuthViewModel and R2UploadService,
// against the running backend stand-in (started by .ci/run, or bash stubs/Backend/run.sh) at the
// URLs in appsettings.json.
using ElneRo.Services;
using ElneRo.ViewModels;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace ElneRo.Tests;

public class BackendTests
{
    /// <summary>
    /// Read once per test class from the appsettings.json beside the test binary; its Supabase and
    /// Upload sections supply the URLs and anon key that the helpers and tests below use.
    /// </summary>
    private static readonly JObject Config =
        JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

    /// <summary>
    /// Each call builds a separate client, and InitializeAsync runs before any other call on it;
    /// the session test shows that a new client also picks up a session saved by an earlier one.
    /// </summary>
    private static async Task<SupabaseService> ServiceAsync()
    {
        var svc = new SupabaseService();
        await svc.InitializeAsync((string)Config["Supabase"]!["Url"]!, (string)Config["Supabase"]!["AnonKey"]!);
        return svc;
    }

    /// <summary>
    /// The GUID makes every address unique, so each test gets a new account with no projects, memos
    /// or stored bytes. The tests read UserId and AccessToken straight away, so the sign-up leaves
    /// this service signed in. The profile test reuses this password with LoginAsync.
    /// </summary>
    private static async Task<SupabaseService> SignedInAsync()
    {
        var svc = await ServiceAsync();
        await svc.SignupAsync($"t{Guid.NewGuid():N}@tests.local", "password123");
        return svc;
    }

    /// <summary>
    /// A memo room needs a project and then a folder inside it, so they are made in that order and
    /// only the room's id is returned.
    /// </summary>
    private static async Task<string> RoomAsync(SupabaseService svc)
    {
        var project = await svc.AddProjectAsync("P");
        var folder = await svc.AddFolderAsync(project.Id, "F");
        return (await svc.AddThreadRoomAsync(project.Id, folder.Id, "Room")).Id;
    }

    /// <summary>Invite codes are handed out by the backend's operators, here straight into its database.</summary>
    private static async Task<string> InviteCodeAsync()
    {
        // Takes the first ten hex digits of a new GUID, so separate runs do not clash on the code.
        var code = Guid.NewGuid().ToString("N")[..10];
        await DbAsync("INSERT INTO invite_codes (code) VALUES (@c)", code);
        return code;
    }

    /// <summary>Runs one statement on the backend's database with @c bound to the value.</summary>
    private static async Task<object?> DbAsync(string sql, string value)
    {
        // A new data source is opened and disposed on each call; ELNERO_DB overrides the default
        // local connection string.
        await using var db = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("ELNERO_DB")
            ?? "Host=/tmp/elnero-pg;Port=55432;Username=postgres;Database=elnero");
        await using var cmd = db.CreateCommand(sql);
        cmd.Parameters.AddWithValue("c", value);
        // Gives the first column of the first row, which is how the profile test's SELECT reads
        // the stored name; the UPDATE and DELETE calls are run only for their effect.
        return await cmd.ExecuteScalarAsync();
    }

    [Fact]
    public async Task SignUpNeedsAValidInviteCodeThenLoginRaisesAuthSuccessAndAWrongPasswordShowsTheError()
    {
        var vm = new AuthViewModel(await ServiceAsync(), new KeyStoreService());
        string? signedIn = null;
        // Set only when AuthSuccess fires, so it stays null through the failed attempts and is
        // checked both ways below.
        vm.AuthSuccess += (userId, _) => signedIn = userId;
        vm.IsSignup = true;
        vm.Username = "u" + Guid.NewGuid().ToString("N")[..12];
        // The chained assignment gives ConfirmPassword the same value, so only the invite code can
        // make this first sign-up fail.
        vm.Password = vm.ConfirmPassword = "password123";
        vm.InviteCode = "no-such-code";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("가입 코드가 올바르지 않습니다.", vm.ErrorMessage);

        vm.InviteCode = await InviteCodeAsync();
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("회원가입이 완료되었습니다. 로그인해 주세요.", vm.InfoMessage);
        // A successful sign-up switches the form back to login mode, so the next submits log in
        // with the same username.
        Assert.False(vm.IsSignup);

        vm.Password = "wrong-password";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", vm.ErrorMessage);
        Assert.Null(signedIn);

        vm.Password = "password123";
        await vm.SubmitCommand.ExecuteAsync(null);
        // A correct login clears the earlier error to an empty string, not to null.
        Assert.Equal("", vm.ErrorMessage);
        Assert.NotNull(signedIn);
    }

    [Fact]
    public async Task ASavedSessionIsRefreshedAtStartAndOneTheServerRefusesIsDropped()
    {
        var user = (await SignedInAsync()).UserId;
        // A second service with no sign-up of its own reports the same user, so the saved session
        // is restored at start.
        var restored = await ServiceAsync();
        Assert.Equal(user, restored.UserId);

        // The handler writes the same saved session that a new service reads at start; a stale
        // token pair that the server refuses must leave the service logged out and the saved
        // session removed.
        var handler = new SupabaseSessionHandler();
        handler.SaveSession(new Supabase.Gotrue.Session
        {
            AccessToken = "stale", RefreshToken = "stale", User = new Supabase.Gotrue.User { Id = user },
        });
        Assert.False((await ServiceAsync()).IsLoggedIn);
        Assert.Null(handler.LoadSession());
    }

    [Fact]
    public async Task ProjectsRoundTripAndADeletedProjectMovesToTheTrashUntilRestored()
    {
        var svc = await SignedInAsync();
        await svc.AddProjectAsync("Alpha");
        var beta = await svc.AddProjectAsync("Beta");
        // Deleting sends the project to the trash rather than removing it, so it can still be
        // found by id through LoadTrashAsync.
        await svc.DeleteProjectAsync(beta.Id);

        Assert.Equal(new[] { "Alpha" }, (await svc.LoadProjectsAsync()).Select(p => p.Name));
        Assert.Equal(beta.Id, Assert.Single(await svc.LoadTrashAsync()).Id);

        await svc.RestoreProjectAsync(beta.Id);
        Assert.Equal(new[] { "Alpha", "Beta" }, (await svc.LoadProjectsAsync()).Select(p => p.Name));
        Assert.Empty(await svc.LoadTrashAsync());
    }

    [Fact]
    public async Task AProjectStoredUnderTheSidebarsSeparatorMarkerLoadsAsASeparator()
    {
        var svc = await SignedInAsync();
        // The slice keeps the first 20 characters of the marker and drops its last two
        // underscores; that shortened name is still expected to load as a separator, and the plain
        // project after it as not one.
        await svc.AddProjectAsync("__tellator_separator__"[..20]);
        await svc.AddProjectAsync("Plain");
        Assert.Equal(new[] { true, false }, (await svc.LoadProjectsAsync()).Select(p => p.IsSeparator));
    }

    [Fact]
    public async Task MemosRoundTripAndStorageBytesCountTheirAttachments()
    {
        var svc = await SignedInAsync();
        var room = await RoomAsync(svc);
        await svc.AddMemoAsync(room, "first", hasAttachment: true, attachmentBytes: 1234);
        await svc.AddMemoAsync(room, "second");

        // Order() sorts the contents, so the assertion does not depend on the order the rows come
        // back in.
        Assert.Equal(new[] { "first", "second" }, (await svc.LoadMemoRowsAsync(room)).Select(r => r.Content).Order());
        // Only the first memo declared attachment bytes, so the total is exactly its 1234.
        Assert.Equal(1234, await svc.GetMyStorageBytesAsync());
        // A second new account sees none of these projects, so rows are kept per user.
        Assert.Empty(await (await SignedInAsync()).LoadProjectsAsync());
    }

    [Fact]
    public async Task SearchCacheSyncBringsInNewCheckedAndEditedMemosAndDropsDeletedOnes()
    {
        var svc = await SignedInAsync();
        var room = await RoomAsync(svc);
        // A unique temp file gives each run an empty cache.
        var cache = new LocalSearchCache(Path.Combine(Path.GetTempPath(), "elnero-sync-" + Guid.NewGuid().ToString("N") + ".db"));
        var sync = new SearchCacheSyncService(svc, cache);
        var kept = await svc.AddMemoAsync(room, "kept");
        var gone = await svc.AddMemoAsync(room, "gone");
        // Each SyncAsync below follows exactly one kind of change, so each assertion checks one
        // path: new rows, a delete, a checked flag, then edited content.
        await sync.SyncAsync();
        Assert.Equal(new[] { "gone", "kept" }, cache.All(svc.UserId!).Select(m => m.Content).Order());

        await svc.DeleteMemoAsync(gone.Id);
        await sync.SyncAsync();
        Assert.Equal(kept.Id, Assert.Single(cache.All(svc.UserId!)).Id);

        await svc.SetMemoCheckedAsync(kept.Id, true);
        await sync.SyncAsync();
        Assert.True(Assert.Single(cache.All(svc.UserId!)).Checked);

        await svc.UpdateMemoContentAsync(kept.Id, "edited");
        await sync.SyncAsync();
        Assert.Equal("edited", Assert.Single(cache.All(svc.UserId!)).Content);
    }

    [Fact]
    public async Task AProfileEnsuredRightAfterLoginKeepsTheStoredRow()
    {
        var svc = await SignedInAsync();
        await svc.SavePinKeyAsync("wrapped");
        // The name is set directly in the database so the assertions can tell whether the later
        // ensure call overwrote the stored row.
        await DbAsync("UPDATE profiles SET name = 'Kim' WHERE id = @c", svc.UserId!);
        await svc.LoginAsync(svc.UserEmail!, "password123");
        // What LoadProfileAsync falls back to when its first read fails.
        await svc.EnsureProfileExistsAsync();
        await svc.LoadProfileAsync();
        Assert.True(svc.HasPin());
        // The PIN key saved before login and the name written to the database both survive, so
        // EnsureProfileExistsAsync leaves an existing row as it is.
        Assert.Equal("Kim", await DbAsync("SELECT name FROM profiles WHERE id = @c", svc.UserId!));
    }

    [Fact]
    public async Task SettingsMergedAfterSignUpLoadBack()
    {
        var svc = await SignedInAsync();
        // A user with no settings row yet gets one from the first merge.
        await DbAsync("DELETE FROM user_settings WHERE user_id = @c", svc.UserId!);
        Assert.True(await svc.MergeBrainSettingsAsync(new() { ["theme"] = "dark" }));
        // The second merge adds fontScale without dropping theme, as the two reads below check.
        Assert.True(await svc.MergeBrainSettingsAsync(new() { ["fontScale"] = 1.2 }));
        var loaded = (await svc.LoadBrainSettingsAsync())!;
        Assert.Equal("dark", (string?)loaded["theme"]);
        Assert.Equal(1.2, (double?)loaded["fontScale"]);
    }

    [Fact]
    public async Task MemoChangesReachTheRoomsSubscription()
    {
        var svc = await SignedInAsync();
        var room = await RoomAsync(svc);
        var inserted = new TaskCompletionSource<string>();
        var deleted = new TaskCompletionSource<string>();
        // The three callbacks handle insert, update and delete. TrySetResult keeps only the first
        // result, so any stray event would decide the task.
        await svc.SubscribeMemoChangesAsync(room, r => inserted.TrySetResult(r.Content), _ => { }, id => deleted.TrySetResult(id));
        // A memo in a different room goes in first; if the subscription let it through, its
        // content would settle the insert task and the "live" assertion would fail.
        await svc.AddMemoAsync(await RoomAsync(svc), "other room");

        var memo = await svc.AddMemoAsync(room, "live");
        // The ten-second wait turns a missing event into a timeout failure instead of a hang.
        Assert.Equal("live", await inserted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await svc.DeleteMemoAsync(memo.Id);
        Assert.Equal(memo.Id, await deleted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AttachmentUploadsComeBackAndAreDeletedAndAFullQuotaRefusesTheUpload()
    {
        var svc = await SignedInAsync();
        var room = await RoomAsync(svc);
        // The token is passed as a function, so each upload reads the service's current access
        // token.
        R2UploadService.Configure((string)Config["Upload"]!["ProxyUrl"]!, () => svc.AccessToken);
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.png");
        // 5000 bytes cycling through 0 to 255, so the byte-for-byte compare catches a truncated or
        // altered download.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        await File.WriteAllBytesAsync(path, bytes);

        var (url, size) = await R2UploadService.UploadAsync(path, room, "image/png");
        Assert.Equal(bytes.Length, size);
        Assert.Equal(bytes, (await R2UploadService.DownloadAsync(url, true)).Bytes);
        await R2UploadService.DeleteAsync(url);
        // After the delete, fetching the same URL is expected to fail with an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => R2UploadService.GetBytesAsync(url));

        // Recording a 200 MiB attachment (200 × 1024 × 1024 bytes) for this account fills the
        // quota, so the same small upload that just worked is now refused.
        await svc.AddMemoAsync(room, "big file", hasAttachment: true, attachmentBytes: 200L * 1024 * 1024);
        await Assert.ThrowsAsync<StorageQuotaExceededException>(() => R2UploadService.UploadAsync(path, room, "image/png"));
    }
}
