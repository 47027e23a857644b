using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Smtp4DevLite;

/// <summary>A newer version offered by the release feed, and where its installer is.</summary>
internal sealed record UpdateRelease(Version Version, Uri InstallerUrl);

/// <summary>
/// Asks the release feed for a newer version and downloads its installer. The feed is a JSON
/// document <c>{"version": "1.2.0", "url": "&lt;installer address&gt;"}</c>; the environment variable
/// SMTP4DEVLITE_UPDATE_URL replaces its address.
/// </summary>
internal sealed class UpdateService(HttpClient client)
{
    public const string DefaultFeedUrl = "https://devtools.example/smtp4devlite/release.json";

    public static Uri FeedUrl => new(Environment.GetEnvironmentVariable("SMTP4DEVLITE_UPDATE_URL") is { Length: > 0 } url
        ? url : DefaultFeedUrl);

    public static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("smtp4devlite",
            typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.6"));
        return client;
    }

    /// <summary>Null when checking is off, the current version is unknown or the feed holds no newer version.</summary>
    public async Task<UpdateRelease?> CheckAsync(bool checkForUpdates, Version? current, CancellationToken token)
    {
        if (!checkForUpdates || current is null)
            return null;
        var feedUrl = FeedUrl;
        using var response = await client.GetAsync(feedUrl, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var feed = JsonSerializer.Deserialize<ReleaseFeed>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
            ?? throw new InvalidDataException(UiText.Get("リリース情報が空です。"));
        var version = Version.Parse(feed.Version);
        // A relative installer address is taken from the feed's own address.
        return version > current ? new UpdateRelease(version, new Uri(feedUrl, feed.Url)) : null;
    }

    /// <summary>Downloads the installer into the temporary folder, reporting percent done, and returns its path.</summary>
    public async Task<string> DownloadAsync(UpdateRelease release, IProgress<int> progress, CancellationToken token)
    {
        using var response = await client.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var name = Path.GetFileName(release.InstallerUrl.LocalPath);
        var path = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : $"smtp4devlite-{release.Version}-setup.exe");
        var total = response.Content.Headers.ContentLength;
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
            received += read;
            if (total > 0)
                progress.Report((int)(received * 100 / total.Value));
        }
        return path;
    }

    private sealed class ReleaseFeed
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;
    }
}
