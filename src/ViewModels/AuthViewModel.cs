/*
 * Backs the sign-in and sign-up form. Submit clears both messages, sets IsLoading, sends the
 * request to DoSignup or DoLogin depending on IsSignup, and turns any thrown exception into a
 * Korean message through FriendlyError. FakeEmail maps a plain username to an email address before
 * it reaches SupabaseService. Signup checks the input locally, verifies the invite code with the
 * server, creates the account, and derives and stores a password-based key. It then logs out,
 * clears that key and the auto-login data, and switches the form to login mode with the username
 * filled in. The remembered-email and auto-login settings are read from SettingsService when the
 * view model is built.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Services;

namespace ElneRo.ViewModels;

public partial class AuthViewModel : ObservableObject
{
    private readonly SupabaseService _supabase;
    private readonly KeyStoreService _keyStore;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string _inviteCode = "";
    [ObservableProperty] private bool _isSignup;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _infoMessage = "";
    [ObservableProperty] private bool _rememberEmail;
    [ObservableProperty] private bool _autoLogin;
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private bool _isAutoLoginRetrying;

    public event Action<string, byte[]>? AuthSuccess;
    public event Action? RetryAutoLoginRequested;

    [RelayCommand]
    private void RetryAutoLogin() => RetryAutoLoginRequested?.Invoke();

    private const string EmailDomain = "tellator.local";
    private const string LegacyEmailDomain = "talkremind.local";

    public AuthViewModel(SupabaseService supabase, KeyStoreService keyStore)
    {
        _supabase = supabase;
        _keyStore = keyStore;
        // Restores the remembered-email flag and the saved username so the form opens already
        // filled in.
        var (remember, email) = SettingsService.LoadEmail();
        RememberEmail = remember;
        Username = email;
        AutoLogin = SettingsService.LoadAutoLogin();
    }

    private static string FakeEmail(string username)
    {
        var u = username.Trim();
        if (u.Contains('@')) return u; // leave full emails as-is
        return u.ToLowerInvariant().Replace(" ", "_") + $"@{EmailDomain}";
    }

    [RelayCommand]
    private async Task Submit()
    {
        ErrorMessage = "";
        InfoMessage = "";
        IsLoading = true;
        try
        {
            if (IsSignup)
                await DoSignup();
            else
                await DoLogin();
        }
        catch (Exception ex)
        {
            ErrorMessage = FriendlyError(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DoSignup()
    {
        if (string.IsNullOrWhiteSpace(Username))
            throw new Exception("아이디를 입력해주세요.");
        // Length counts UTF-16 characters, so a 7-character password is rejected and an
        // 8-character one passes.
        if (Password.Length < 8)
            throw new Exception("비밀번호는 8자 이상이어야 합니다.");
        if (Password != ConfirmPassword)
            throw new Exception("비밀번호가 일치하지 않습니다.");
        if (string.IsNullOrWhiteSpace(InviteCode))
            throw new Exception("가입 코드를 입력해주세요.");

        // The invite code is checked with the server before any account is created, so a bad code
        // fails without a signup call.
        var codeOk = await _supabase.ValidateInviteCodeAsync(InviteCode);
        if (!codeOk)
            throw new Exception("가입 코드가 올바르지 않습니다.");

        var signedUpUsername = Username.Trim();
        var email = FakeEmail(signedUpUsername);

        var session = await _supabase.SignupAsync(email, Password);
        // A null session and a session without a user are both reported as a failed signup.
        if (session?.User is null)
            throw new Exception("회원가입에 실패했습니다.");

        // The key depends on both the password and the server-assigned user Id, so it can only be
        // derived after signup returns the user.
        var key = CryptoService.DeriveKey(Password, session.User.Id);
        _keyStore.StoreKey(key, session.User.Id);
        // A failure to record the invite code is ignored, because the account already exists and
        // signup is still reported as complete.
        try { await _supabase.SaveInviteCodeAsync(InviteCode); } catch { }

        // 가입 직후 바로 로그인하지 않고, 아이디 입력 칸에 채워 로그인 탭으로 전환
        SettingsService.SaveEmail(RememberEmail, signedUpUsername);
        // Signup ends logged out: auto-login is turned off, saved credentials are cleared, the
        // session is closed and the stored key is dropped, so the user must go through a normal
        // login next.
        SettingsService.SaveAutoLogin(false);
        SettingsService.ClearAutoLoginCredentials();
        await _supabase.LogoutAsync();
        _keyStore.ClearKey();

        Password = "";
        ConfirmPassword = "";
        Username = signedUpUsername;
        AutoLogin = false;
        // Setting IsSignup to false moves the form to login mode, and the success notice is
        // written last so it is the message left on screen.
        IsSignup = false;
        ErrorMessage = "";
        InfoMessage = "회원가입이 완료되었습니다. 로그인해 주세요.";
    }

    private async Task DoLogin()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
            throw new Exception("아이디와 비밀번호를 입력해주세요.");

        var email = FakeEmail(Username);
        Supabase.Gotrue.Session? session;
        try { session = await _supabase.LoginAsync(email, Password); }
        catch when (!Username.Contains('@'))
        {
            // Accounts made under the earlier domain still sign in with their plain username.
            email = email.Replace($"@{EmailDomain}", $"@{LegacyEmailDomain}");
            session = await _supabase.LoginAsync(email, Password);
        }
        if (session?.User is null)
            throw new Exception("로그인에 실패했습니다.");

        // The same derivation as signup; a key that does not match the one this device stored
        // for the user would leave the memos unreadable, so the login stops there.
        var userId = session.User.Id;
        var key = CryptoService.DeriveKey(Password, userId);
        if (!_keyStore.VerifyKey(key, userId))
        {
            await _supabase.LogoutAsync();
            throw new Exception("로그인 비밀번호로 만든 키가 저장된 키와 다릅니다.");
        }
        _keyStore.StoreKey(key, userId);

        SettingsService.SaveEmail(RememberEmail, Username.Trim());
        SettingsService.SaveAutoLogin(AutoLogin);
        if (AutoLogin) SettingsService.SaveAutoLoginCredentials(email, Password);
        else SettingsService.ClearAutoLoginCredentials();

        Password = "";
        AuthSuccess?.Invoke(userId, key);
    }

    [RelayCommand]
    private void ToggleMode()
    {
        // Only the signup-only fields are reset, so Username and Password carry over between
        // modes.
        IsSignup = !IsSignup;
        ErrorMessage = "";
        InfoMessage = "";
        ConfirmPassword = "";
        InviteCode = "";
    }

    private static string FriendlyError(Exception ex)
    {
        var raw = ex.Message ?? "";
        var msg = raw.ToLowerInvariant();

        // Checks run from top to bottom and the first match wins. The credential phrases are
        // tested before the "invalid email" check because "invalid email or password" also
        // contains "invalid email".
        if (msg.Contains("invalid login credentials")
            || msg.Contains("invalid email or password")
            || msg.Contains("invalid credentials"))
            return "아이디 또는 비밀번호가 올바르지 않습니다.";

        if (msg.Contains("email not confirmed"))
            return "이메일 인증이 완료되지 않았습니다. 메일함을 확인해주세요.";

        if (msg.Contains("user already registered")
            || msg.Contains("already been registered")
            || msg.Contains("duplicate"))
            return "이미 가입된 이메일입니다.";

        if (msg.Contains("password should be")
            || msg.Contains("password is too short")
            || msg.Contains("weak password"))
            return "비밀번호가 너무 짧거나 약합니다. 8자 이상으로 설정해주세요.";

        if (msg.Contains("invalid email") || msg.Contains("unable to validate email"))
            return "올바른 이메일 형식이 아닙니다.";

        if (msg.Contains("rate limit")
            || msg.Contains("for security purposes")
            || msg.Contains("too many requests"))
            return "요청이 너무 많습니다. 잠시 후 다시 시도해주세요.";

        // HttpRequestException and TaskCanceledException are mapped to the network message
        // whatever their text says.
        if (msg.Contains("network")
            || msg.Contains("timeout")
            || msg.Contains("unable to connect")
            || msg.Contains("name or service not known")
            || ex is HttpRequestException
            || ex is TaskCanceledException)
            return "네트워크 연결을 확인해주세요.";

        // The validation messages thrown by this view model start with these syllables, so they
        // pass through unchanged. For example, "비밀번호가 일치하지 않습니다." starts with "비".
        if (raw.StartsWith("아") || raw.StartsWith("이") || raw.StartsWith("비")
            || raw.StartsWith("회") || raw.StartsWith("로") || raw.StartsWith("네")
            || raw.StartsWith("요") || raw.StartsWith("올") || raw.StartsWith("잠")
            || raw.StartsWith("가"))
            return raw;

        // Any other message, such as an unrecognised server error in English, is replaced with a
        // generic retry message.
        return "로그인 중 문제가 발생했습니다. 다시 시도해주세요.";
    }
}
