/*
 * Checks for a newer release and installs it. The release manifest is a JSON object
 * { "version", "url", "notes", "urgent", "sha256" } at Update.ManifestUrl in appsettings.json;
 * without that setting no update is ever offered. The installer is downloaded to the temp folder,
 * checked against the manifest's SHA-256, started, and the app exits so it can be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElneRo.Services;

public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static string CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    private static string ManifestUrl()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("Update", out var u) && u.TryGetProperty("ManifestUrl", out var m)
                ? m.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>The newer release the manifest offers, or null when there is none or it cannot be read.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = ManifestUrl();
        if (url.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            var r = doc.RootElement;
            string Str(string name) => r.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            var version = Str("version").TrimStart('v');
            if (!Version.TryParse(version, out var offered) || !Version.TryParse(CurrentVersion, out var current)
                || offered <= current) return null;
            return new UpdateInfo(version, Str("url"), Str("notes"),
                r.TryGetProperty("urgent", out var urgent) && urgent.ValueKind == JsonValueKind.True,
                Sha256: Str("sha256"));
        }
        catch { return null; }
    }

    /// <summary>Downloads the installer with progress 0..1, checks its hash, starts it and exits the app.</summary>
    public static async Task DownloadAndRelaunchAsync(UpdateInfo info, IProgress<double> progress)
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.Url).LocalPath));
        using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(file);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((double)done / total);
            }
        }
        if (info.Sha256.Length > 0)
        {
            await using var f = File.OpenRead(file);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(f)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("update checksum mismatch");
        }
        progress.Report(1);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }
}
