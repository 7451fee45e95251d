/*
 * Stand-in for the hosted backend's sign-in service: sign-up and password sign-in over the
 * auth_users table (PBKDF2-hashed passwords), with access and refresh tokens kept in memory, so a
 * restart of the stand-in asks every client to sign in again.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend;

public record AuthUser(string Id, string Email);

public class Auth(Rest rest)
{
    private readonly ConcurrentDictionary<string, AuthUser> _access = new();
    private readonly ConcurrentDictionary<string, AuthUser> _refresh = new();

    public AuthUser? UserOf(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? UserOfToken(header[7..]) : null;
    }

    public AuthUser? UserOfToken(string? token) => token != null && _access.TryGetValue(token, out var u) ? u : null;

    public async Task<JsonObject> SignUpAsync(JsonNode? body)
    {
        var (email, password) = Credentials(body);
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt));
        var id = await rest.CreateUserAsync(email, hash) ?? throw new ApiError(422, "User already registered");
        return Issue(new AuthUser(id, email));
    }

    public async Task<JsonObject> SignInAsync(JsonNode? body)
    {
        var (email, password) = Credentials(body);
        var found = await rest.FindUserAsync(email);
        if (found is not var (id, stored) || stored.Split(':') is not [var salt, var hash]
            || !CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(salt)), Convert.FromBase64String(hash)))
            throw new ApiError(400, "Invalid login credentials");
        return Issue(new AuthUser(id, email));
    }

    public JsonObject Refresh(string? refreshToken) =>
        refreshToken != null && _refresh.TryRemove(refreshToken, out var user)
            ? Issue(user)
            : throw new ApiError(400, "Invalid Refresh Token");

    public void SignOut(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        if (header.Length > 7) _access.TryRemove(header[7..], out _);
    }

    private JsonObject Issue(AuthUser user)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _access[access] = user;
        _refresh[refresh] = user;
        // In OAuth 2.0, expires_in is the access token's lifetime in seconds. This stub always
        // reports 3600 but never expires a token, which stays valid until sign-out or a restart.
        return new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "bearer", ["expires_in"] = 3600,
            ["user"] = new JsonObject { ["id"] = user.Id, ["email"] = user.Email },
        };
    }

    private static (string Email, string Password) Credentials(JsonNode? body) =>
        ((string?)body?["email"] is { Length: > 0 } email && (string?)body["password"] is { Length: > 0 } password)
            ? (email.Trim().ToLowerInvariant(), password)
            : throw new ApiError(400, "email and password are required");

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
