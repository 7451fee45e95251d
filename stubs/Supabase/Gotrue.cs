/*
 * Replacement for the outside Supabase client library: the Gotrue sign-in client. It calls the
 * backend's /auth/v1 endpoints (sign-up, password sign-in, refresh, sign-out), keeps the returned
 * session, and hands it to the app's session persistence to save, load and destroy.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Gotrue.Interfaces;

namespace Supabase.Gotrue
{
    public class User
    {
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("email")] public string? Email { get; set; }
    }

    public class Session
    {
        [JsonProperty("access_token")] public string? AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string? RefreshToken { get; set; }
        [JsonProperty("expires_in")] public long ExpiresIn { get; set; }
        [JsonProperty("created_at")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        [JsonProperty("user")] public User? User { get; set; }

        public DateTime ExpiresAt() => CreatedAt.AddSeconds(ExpiresIn);
    }

    public class GotrueException(string message, int statusCode) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    public class Client
    {
        private readonly string _authUrl;
        private readonly string _key;
        private readonly IGotrueSessionPersistence<Session>? _persistence;
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public Session? CurrentSession { get; private set; }
        public User? CurrentUser => CurrentSession?.User;

        public Client(string authUrl, string key, IGotrueSessionPersistence<Session>? persistence)
        {
            _authUrl = authUrl;
            _key = key;
            _persistence = persistence;
        }

        internal void LoadSession() => CurrentSession = _persistence?.LoadSession();

        /// <summary>
        /// Swaps the loaded session for a fresh one. One the server refuses is dropped with its saved
        /// copy; an unreachable server leaves it as it is.
        /// </summary>
        internal async Task RefreshLoadedSessionAsync()
        {
            // This refresh happens only once, from InitializeAsync; the library's client with
            // AutoRefreshToken also keeps refreshing the token in the background before it
            // expires, which nothing in this stub does.
            if (CurrentSession is not { AccessToken: { } access, RefreshToken: { } refresh }) return;
            try { await RefreshToken(access, refresh); }
            catch (GotrueException e) when (e.StatusCode is >= 400 and < 500)
            {
                CurrentSession = null;
                _persistence?.DestroySession();
            }
            catch (Exception e) when (e is GotrueException or HttpRequestException or TaskCanceledException) { }
        }

        public Task<Session?> SignUp(string email, string password) =>
            Post("/signup", new JObject { ["email"] = email, ["password"] = password });

        public Task<Session?> SignIn(string email, string password) =>
            Post("/token?grant_type=password", new JObject { ["email"] = email, ["password"] = password });

        public Task<Session?> RefreshToken(string accessToken, string refreshToken) =>
            Post("/token?grant_type=refresh_token", new JObject { ["refresh_token"] = refreshToken }, accessToken);

        /// <summary>The local session is dropped even when the server cannot be reached.</summary>
        public async Task SignOut()
        {
            var token = CurrentSession?.AccessToken;
            CurrentSession = null;
            _persistence?.DestroySession();
            if (token == null) return;
            try { await Send("/logout", new JObject(), token); } catch { }
        }

        private async Task<Session?> Post(string path, JObject body, string? token = null)
        {
            var text = await Send(path, body, token);
            var session = JsonConvert.DeserializeObject<Session>(text);
            if (session?.AccessToken == null) return null;
            session.CreatedAt = DateTime.UtcNow;
            CurrentSession = session;
            _persistence?.SaveSession(session);
            return session;
        }

        private async Task<string> Send(string path, JObject body, string? token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _authUrl + path)
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            req.Headers.Add("apikey", _key);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token ?? _key);
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string message = text;
                try { message = (string?)JObject.Parse(text)["msg"] ?? text; } catch { }
                throw new GotrueException(message, (int)resp.StatusCode);
            }
            return text;
        }
    }
}

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueSessionPersistence<TSession>
    {
        void SaveSession(TSession session);
        void DestroySession();
        TSession? LoadSession();
    }
}
