/*
 * Sends attachments to the upload proxy at Upload.ProxyUrl (appsettings.json), which stores them
 * in object storage: the file goes as the raw request body with its name in X-File-Name and its
 * room in X-Room-Id, signed with the user's access token. The proxy answers the stored object's
 * URL and size, serves GET on that URL and removes it on DELETE; 413 means the storage quota is
 * used up.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElneRo.Services;

/// <summary>The proxy refused the upload because the user's storage quota is used up.</summary>
public class StorageQuotaExceededException() : Exception("storage quota exceeded");

public static class R2UploadService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static string _proxyUrl = "";
    private static Func<string?> _token = () => null;

    public static void Configure(string proxyUrl, Func<string?> token)
    {
        _proxyUrl = proxyUrl;
        _token = token;
    }

    /// <summary>Uploads the file; returns the stored object's URL and the size the proxy stored.</summary>
    public static async Task<(string Url, long Size)> UploadAsync(string filePath, string roomId, string? mime)
    {
        if (string.IsNullOrEmpty(_proxyUrl)) throw new InvalidOperationException("Upload.ProxyUrl is not set");
        await using var file = File.OpenRead(filePath);
        using var req = Request(HttpMethod.Post, _proxyUrl);
        req.Content = new StreamContent(file);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(mime ?? "application/octet-stream");
        req.Headers.Add("X-File-Name", Uri.EscapeDataString(Path.GetFileName(filePath)));
        req.Headers.Add("X-Room-Id", roomId);
        using var resp = await Http.SendAsync(req);
        if (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge) throw new StorageQuotaExceededException();
        resp.EnsureSuccessStatusCode();
        var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
        return ((string)json["url"]!, (long)json["size"]!);
    }

    /// <summary>
    /// Fetches a stored file. The proxy keeps only the original, so even when a thumbnail is
    /// preferred the full file comes back and IsThumb is false.
    /// </summary>
    public static async Task<(byte[] Bytes, bool IsThumb)> DownloadAsync(string url, bool preferThumb) =>
        (await GetBytesAsync(url), false);

    public static async Task<byte[]> GetBytesAsync(string url)
    {
        using var resp = await Http.SendAsync(Request(HttpMethod.Get, url));
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync();
    }

    public static async Task DeleteAsync(string url)
    {
        using var resp = await Http.SendAsync(Request(HttpMethod.Delete, url));
        resp.EnsureSuccessStatusCode();
    }

    private static HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        if (_token() is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }
}
