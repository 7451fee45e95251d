/*
 * Stand-in for the hosted backend the app talks to (REST tables, RPC functions, sign-in, realtime
 * change feed) and for its attachment upload proxy, on http://localhost:54321 over PostgreSQL.
 * It is not the real service: a small server doing the same work for runs and tests here.
 * Settings: ELNERO_DB (Npgsql connection string), ELNERO_BACKEND_URL, ELNERO_UPLOADS (folder).
 */
using System.Text.Json.Nodes;
using Backend;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ELNERO_BACKEND_URL") ?? "http://localhost:54321");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var rest = new Rest(Environment.GetEnvironmentVariable("ELNERO_DB")
    ?? "Host=/tmp/elnero-pg;Port=55432;Username=postgres;Database=elnero");
await rest.StartAsync(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
var auth = new Auth(rest);
var realtime = new Realtime(auth);
rest.Changed += realtime.Publish;
var uploads = Environment.GetEnvironmentVariable("ELNERO_UPLOADS") ?? Path.Combine(Path.GetTempPath(), "elnero-uploads");
const long QuotaBytes = 200L * 1024 * 1024;

app.UseWebSockets();

// Errors answer as JSON with the message the clients read ("msg" for sign-in, "message" for REST).
app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (ApiError e) { await Json(ctx, e.Status, new JsonObject { ["msg"] = e.Message, ["message"] = e.Message }); }
});

app.MapPost("/auth/v1/signup", async ctx => await Json(ctx, 200, await auth.SignUpAsync(await Body(ctx))));
app.MapPost("/auth/v1/token", async ctx =>
{
    var body = await Body(ctx);
    // Any grant_type other than refresh_token, including none at all, is taken here as a password
    // sign-in. OAuth 2.0 answers an unknown grant type with an unsupported_grant_type error.
    var session = ctx.Request.Query["grant_type"] == "refresh_token"
        ? auth.Refresh((string?)body?["refresh_token"])
        : await auth.SignInAsync(body);
    await Json(ctx, 200, session);
});
app.MapPost("/auth/v1/logout", ctx =>
{
    auth.SignOut(ctx.Request);
    ctx.Response.StatusCode = 204;
    return Task.CompletedTask;
});
app.MapGet("/auth/v1/user", async ctx =>
{
    var user = auth.UserOf(ctx.Request) ?? throw new ApiError(401, "not signed in");
    await Json(ctx, 200, new JsonObject { ["id"] = user.Id, ["email"] = user.Email });
});

// In this stub only POST reaches functions. PostgREST can also run a function through GET, with
// its arguments in the query string.
app.MapPost("/rest/v1/rpc/{fn}", async (HttpContext ctx, string fn) =>
    await Text(ctx, await rest.CallAsync(fn, (JsonObject?)await Body(ctx) ?? new JsonObject(), Signed(ctx))));
app.MapGet("/rest/v1/{table}", async (HttpContext ctx, string table) =>
    await Text(ctx, await rest.SelectAsync(table, ctx.Request.Query, auth.UserOf(ctx.Request)?.Id)));
// Inserts answer 200 with the written rows whatever Prefer says. PostgREST answers 201 and returns
// the rows only when Prefer asks for return=representation.
app.MapPost("/rest/v1/{table}", async (HttpContext ctx, string table) =>
{
    var prefer = ctx.Request.Headers["Prefer"].ToString();
    await Text(ctx, await rest.InsertAsync(table, await Body(ctx),
        prefer.Contains("resolution=merge-duplicates"), Signed(ctx), prefer.Contains("resolution=ignore-duplicates")));
});
app.MapMethods("/rest/v1/{table}", ["PATCH"], async (HttpContext ctx, string table) =>
    await Text(ctx, await rest.UpdateAsync(table, ctx.Request.Query,
        (JsonObject?)await Body(ctx) ?? throw new ApiError(400, "body must be an object"), Signed(ctx))));
app.MapDelete("/rest/v1/{table}", async (HttpContext ctx, string table) =>
    await Text(ctx, await rest.DeleteAsync(table, ctx.Request.Query, Signed(ctx))));

app.Map("/realtime/v1/websocket", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await realtime.ServeAsync(await ctx.WebSockets.AcceptWebSocketAsync());
});

// Upload proxy: the raw file in the body, its name in X-File-Name and room in X-Room-Id; answers
// the stored file's URL and size.
app.MapPost("/upload", async ctx =>
{
    var user = Signed(ctx);
    var size = ctx.Request.ContentLength ?? 0;
    if (await rest.StorageBytesAsync(user) + size > QuotaBytes)
        throw new ApiError(413, "storage quota exceeded");
    var room = new string(ctx.Request.Headers["X-Room-Id"].ToString().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
    var name = room + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Headers["X-File-Name"].ToString())));
    Directory.CreateDirectory(Path.Combine(uploads, user));
    await using (var file = File.Create(Path.Combine(uploads, user, name)))
        await ctx.Request.Body.CopyToAsync(file);
    var stored = new FileInfo(Path.Combine(uploads, user, name)).Length;
    await Json(ctx, 200, new JsonObject
    {
        ["url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/upload/{user}/{name}",
        ["size"] = stored,
    });
});
app.MapGet("/upload/{user}/{name}", (string user, string name) =>
{
    var path = Path.Combine(uploads, Path.GetFileName(user), Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});
app.MapDelete("/upload/{user}/{name}", (HttpContext ctx, string user, string name) =>
{
    if (Signed(ctx) != user) throw new ApiError(403, "not your file");
    File.Delete(Path.Combine(uploads, Path.GetFileName(user), Path.GetFileName(name)));
    return Results.NoContent();
});

app.Run();

string Signed(HttpContext ctx) => auth.UserOf(ctx.Request)?.Id ?? throw new ApiError(401, "not signed in");

static async Task<JsonNode?> Body(HttpContext ctx)
{
    using var reader = new StreamReader(ctx.Request.Body);
    var text = await reader.ReadToEndAsync();
    try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
    catch (System.Text.Json.JsonException) { throw new ApiError(400, "body is not JSON"); }
}

static Task Json(HttpContext ctx, int status, JsonNode node)
{
    ctx.Response.StatusCode = status;
    return Text(ctx, node.ToJsonString());
}

static async Task Text(HttpContext ctx, string json)
{
    ctx.Response.ContentType = "application/json";
    await ctx.Response.WriteAsync(json);
}

namespace Backend
{
    /// <summary>An answer other than 200, with the message the client shows.</summary>
    public class ApiError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }
}
