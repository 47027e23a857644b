/*
 * Exercises the update check and the installer download against a minimal HTTP server on loopback.
 * Its address is handed to UpdateService through the SMTP4DEVLITE_UPDATE_URL environment variable.
 * The feed JSON names a version and an installer path relative to the feed. The tests check which
 * versions are offered and that the installer arrives byte for byte, with progress reaching 100.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Smtp4DevLite.Tests;

public class UpdateTests
{
    /// <summary>Serves the release feed and the installer over HTTP on 127.0.0.1 and points the program's feed address at it.</summary>
    private static TcpListener ServeFeed(string version, byte[] installer)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        Environment.SetEnvironmentVariable("SMTP4DEVLITE_UPDATE_URL", prefix + "feed/release.json");
        // Serves one request per connection: it reads the request line, skips headers up to the
        // blank line, and answers with Connection: close. Stopping the listener makes
        // AcceptTcpClient throw SocketException, which ends the loop.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    using var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var path = reader.ReadLine()!.Split(' ')[1];
                    while (reader.ReadLine() is { Length: > 0 }) { }
                    // Any path other than the feed gets the installer bytes, so the relative url
                    // "setup-1.2.0.exe" resolves to /feed/setup-1.2.0.exe.
                    var body = path == "/feed/release.json"
                        ? Encoding.UTF8.GetBytes($"{{\"version\": \"{version}\", \"url\": \"setup-{version}.exe\"}}")
                        : installer;
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public async Task NewerVersionIsOfferedAndItsInstallerDownloaded()
    {
        // 200000 bytes cycling through 0 to 255, so a lost or reordered chunk would change the
        // downloaded content.
        var installer = Enumerable.Range(0, 200000).Select(index => (byte)index).ToArray();
        var feed = ServeFeed("1.2.0", installer);
        using var client = UpdateService.CreateClient();
        var service = new UpdateService(client);
        var current = typeof(UpdateService).Assembly.GetName().Version;
        // Pins the assembly version the checks compare against. The feed offers the newer 1.2.0
        // here, and 1.0.6 in the second test.
        Assert.Equal(new Version(1, 0, 6, 0), current);
        var release = await service.CheckAsync(true, current, CancellationToken.None);
        Assert.Equal(new Version(1, 2, 0), release!.Version);
        Assert.EndsWith("/feed/setup-1.2.0.exe", release.InstallerUrl.AbsoluteUri);
        // With false as the first argument no release is returned, and a null current version also
        // yields null.
        Assert.Null(await service.CheckAsync(false, current, CancellationToken.None));
        Assert.Null(await service.CheckAsync(true, null, CancellationToken.None));
        var reported = new List<int>();
        // SynchronousProgress records each value on the reporting thread, unlike Progress<T>,
        // which may post to a SynchronizationContext. That is why the last recorded value can be
        // checked right after the await.
        var path = await service.DownloadAsync(release, new SynchronousProgress(reported.Add), CancellationToken.None);
        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(100, reported[^1]);
        File.Delete(path);
        feed.Stop();
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        var feed = ServeFeed("1.0.6", []);
        using var client = UpdateService.CreateClient();
        // A feed version equal to the running version gives null, meaning no update is offered.
        Assert.Null(await new UpdateService(client).CheckAsync(true, new Version(1, 0, 6, 0), CancellationToken.None));
        feed.Stop();
    }

    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
