/*
 * Serves the stored messages to mail clients over POP3 on a TCP listener. Start copies the
 * settings, checks the TLS options, loads a certificate when TLS is offered and starts listening;
 * a background accept loop then runs one HandleAsync task per connection until Stop cancels it.
 * Each session waits for the single mailbox lock, takes a snapshot of the messages and works on
 * numbered positions in it. Deletions are only marked during a session and are applied to the
 * store when an authenticated client sends QUIT, which raises MessagesDeleted; an unexpected
 * accept failure stops the loop and raises ListenerFailed.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Smtp4DevLite;

// Exposes the received messages through a POP3 mailbox.
internal sealed class PopServer
{
    /// <summary>
    /// Source of each session's snapshot and target of the removals made on QUIT.
    /// </summary>
    private MessageStore _messages;

    /// <summary>
    /// Raised from the session task, after an authenticated QUIT has removed at least one message.
    /// </summary>
    public event Action? MessagesDeleted;
    /// <summary>
    /// Raised from the accept loop when accepting fails for a reason other than cancellation; if
    /// the failing listener is still the current one, Stop has already cleared it.
    /// </summary>
    public event Action<Exception>? ListenerFailed;

    // One POP3 session holds the mailbox at a time.
    private readonly SemaphoreSlim _mailboxLock = new(1, 1);
    /// <summary>
    /// Set together by Start and cleared together by Stop; IsListening depends only on _listener.
    /// </summary>
    private CancellationTokenSource? _stop;
    private TcpListener? _listener;

    public PopServer(MessageStore messages)
    {
        _messages = messages;
    }

    public bool IsListening => _listener is not null;
    /// <summary>
    /// Reports the port actually bound, which differs from PopPort when that is 0 and the system
    /// picks one; it is 0 while stopped.
    /// </summary>
    public int ListeningPort =>
        (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

    /// <summary>
    /// Does nothing if already listening or POP is disabled. Requiring TLS with neither implicit
    /// TLS nor STLS enabled is rejected before binding. Any failure disposes the certificate and
    /// stops the listener before rethrowing, so the server stays not listening. The accept loop is
    /// started without awaiting, so its errors reach callers only through ListenerFailed.
    /// </summary>
    public void Start(AppSettings settings)
    {
        if (IsListening || !settings.PopEnabled) return;
        // This listener owns an independent configuration copy. A change while
        // it is starting must not race with the UI thread or a later session.
        var config = JsonSerializer.Deserialize<AppSettings>(
            JsonSerializer.Serialize(settings))!;
        // Each listener owns its own certificate; SslStream must not be
        // handed a certificate another session may dispose mid-handshake.
        X509Certificate2? certificate = null;
        // An invalid bind address throws here, before the try, while there is nothing yet to clean
        // up.
        var listener = new TcpListener(
            IPAddress.Parse(config.PopBindAddress), config.PopPort);
        try
        {
            if (config.PopRequireTls && !config.PopImplicitTls && !config.PopStartTls)
                throw new InvalidOperationException(UiText.Get("POPの暗号化を必須にする場合はSSL/TLSまたはSTLSを有効にしてください。"));
            if (config.PopImplicitTls || config.PopStartTls)
                certificate = CertificateProvider.LoadOrCreate(config);
            listener.Start();
        }
        catch
        {
            certificate?.Dispose();
            listener.Stop();
            throw;
        }
        // Each start gets its own token source, passed to its own loop, which disposes it; a loop
        // from an earlier start can finish shutting down with its source while a newer one runs.
        var stop = new CancellationTokenSource();
        _stop = stop;
        _listener = listener;
        _ = AcceptAsync(listener, config, certificate, stop);
    }

    /// <summary>
    /// Cancels the accept loop and stops the socket, then forgets both so Start may run again at
    /// once. The loop's finally waits for open sessions and disposes the certificate and token
    /// source afterwards, so Stop returns before sessions end.
    /// </summary>
    public void Stop()
    {
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
        _stop = null;
    }

    /// <summary>
    /// Accepts clients until cancelled, pruning finished session tasks on each accept so the list
    /// does not grow without bound. Cancellation by Stop exits quietly. Any other exception calls
    /// Stop only if this loop's listener is still the current one, so a failing old loop cannot
    /// stop a newer start. The finally cancels the sessions and waits for all of them before
    /// disposing the shared certificate.
    /// </summary>
    private async Task AcceptAsync(TcpListener listener,
        AppSettings settings, X509Certificate2? certificate, CancellationTokenSource stop)
    {
        var sessions = new List<Task>();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token)
                    .ConfigureAwait(false);
                sessions.RemoveAll(task => task.IsCompleted);
                sessions.Add(HandleAsync(client, settings, certificate, stop.Token));
            }
        }
        catch when (stop.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(_listener, listener))
                Stop();
            ListenerFailed?.Invoke(exception);
        }
        finally
        {
            stop.Cancel();
            listener.Stop();
            await Task.WhenAll(sessions).ConfigureAwait(false);
            certificate?.Dispose();
            stop.Dispose();
        }
    }

    /// <summary>
    /// Runs one POP3 session. The client is disposed when the method ends, and the mailbox lock is
    /// released only if it was acquired, so cancellation while waiting does not release a count it
    /// never took. Any exception, including timeouts and cancellation, is written to the log window
    /// and ends the session without applying deletions.
    /// </summary>
    private async Task HandleAsync(TcpClient client, AppSettings settings,
        X509Certificate2? certificate, CancellationToken stop)
    {
        using var ownedClient = client;
        var acquired = false;
        try
        {
            await _mailboxLock.WaitAsync(stop);
            acquired = true;
            // Message numbers are positions in this snapshot: number n is snapshot[n - 1], and
            // deleted holds the zero-based positions marked by DELE.
            var snapshot = _messages.Snapshot();
            var deleted = new HashSet<int>();
            var userAccepted = false;
            var userName = "";
            var authenticated = false;
            client.ReceiveTimeout = 10 * 60 * 1000;
            client.SendTimeout = 30 * 1000;
            Stream stream = client.GetStream();
            // secure starts true only for implicit TLS, which is negotiated before the greeting; a
            // successful STLS sets it later.
            var secure = settings.PopImplicitTls;

            // Replaces the shared stream with the TLS wrapper, so later Send and ReadCommand calls
            // go through TLS. The handshake must finish within 30 seconds and is also cancelled
            // when the server stops.
            async Task StartTls()
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                stream = ssl;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate
                }, timeout.Token);
                secure = true;
            }

            // Appends CRLF and writes the UTF-8 bytes; a write taking over 30 seconds is cancelled
            // and ends the session.
            async Task Send(string value)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                await stream.WriteAsync(
                    Encoding.UTF8.GetBytes($"{value}\r\n"), timeout.Token);
            }

            // Reads one byte at a time, so no bytes past the CRLF are consumed, which leaves the
            // client's TLS handshake unread when STLS switches the stream right after a line.
            // Returns the line without CRLF, or null at end of stream. A 513th byte that does not
            // complete a CRLF gets an error reply and null, which ends the session. Waiting over
            // 10 minutes for a line throws.
            async Task<string?> ReadCommand()
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                var bytes = new List<byte>();
                var buffer = new byte[1];
                while (await stream.ReadAsync(buffer, timeout.Token) != 0)
                {
                    bytes.Add(buffer[0]);
                    if (bytes.Count >= 2 && bytes[^2] == '\r' && bytes[^1] == '\n')
                        return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 2);
                    if (bytes.Count > 512) { await Send("-ERR Command too long"); return null; }
                }
                return null;
            }

            // Sends the message line by line, doubling a leading dot as POP3 requires and ending
            // with a lone dot. With bodyLines set for TOP, headers and the first empty line are
            // always sent, then at most bodyLines further lines; bodyLines 2 sends the headers,
            // the blank separator and two body lines.
            async Task SendMessage(ReceivedMessage message, int? bodyLines)
            {
                using var reader = new StringReader(WireText(message));
                var inBody = false;
                var sentBody = 0;
                while (reader.ReadLine() is { } text)
                {
                    if (inBody && bodyLines.HasValue && sentBody++ >= bodyLines.Value)
                        break;
                    await Send(text.StartsWith('.') ? "." + text : text);
                    if (text.Length == 0)
                        inBody = true;
                }
                await Send(".");
            }

            // Maps the marked positions back to message ids and removes them in one call, raising
            // MessagesDeleted only when something was marked.
            void Apply()
            {
                if (deleted.Count == 0)
                    return;
                _messages.Remove(deleted.Select(index => snapshot[index].UniqueId).ToArray());
                MessagesDeleted?.Invoke();
            }

            if (settings.PopImplicitTls)
                await StartTls();
            await Send("+OK smtp4devlite POP3 server ready");
            // Ends when the client disconnects or sends an overlong line.
            while (await ReadCommand() is { } line)
            {
                // Splits at the first space only, so "TOP 3 10" gives command TOP and argument "3
                // 10". Command names are case-insensitive.
                var parts = line.Split(' ', 2);
                var command = parts[0].ToUpperInvariant();
                var argument = parts.Length > 1 ? parts[1] : "";
                // Mailbox commands are refused until PASS succeeds; CAPA, STLS, USER, PASS, QUIT
                // and NOOP work before login.
                if (!authenticated && command is "STAT" or "LIST" or "UIDL"
                    or "TOP" or "RETR" or "DELE")
                {
                    await Send("-ERR Authentication required");
                    continue;
                }
                switch (command)
                {
                    case "CAPA":
                        await Send("+OK Capability list follows");
                        await Send("USER");
                        await Send("UIDL");
                        await Send("TOP");
                        // STLS is advertised only before TLS is active, when it is enabled and a
                        // certificate was loaded; the same three conditions gate the STLS command.
                        if (!secure && settings.PopStartTls && certificate is not null)
                            await Send("STLS");
                        await Send(".");
                        break;
                    case "STLS":
                        if (secure || !settings.PopStartTls || certificate is null)
                            await Send("-ERR Unsupported command");
                        else
                        {
                            // The OK reply goes out in clear text, then the same connection is
                            // upgraded.
                            await Send("+OK Begin TLS negotiation");
                            await StartTls();
                        }
                        break;
                    case "USER":
                        // When TLS is required, USER and PASS over an unencrypted connection get
                        // the same reply as an unknown command.
                        if (settings.PopRequireTls && !secure)
                            await Send("-ERR Unsupported command");
                        else
                        {
                            // A new USER resets login, so PASS must follow an accepted USER. With
                            // PopAcceptAnyCredentials any name is accepted here; otherwise it must
                            // equal PopUserName exactly, case included.
                            authenticated = false;
                            userName = argument;
                            userAccepted = settings.PopAcceptAnyCredentials || string.Equals(argument, settings.PopUserName, StringComparison.Ordinal);
                            await Send(userAccepted
                                ? "+OK User accepted" : "-ERR Authentication failed");
                        }
                        break;
                    case "PASS":
                        if (settings.PopRequireTls && !secure)
                            await Send("-ERR Unsupported command");
                        else
                        {
                            // The final check uses the remembered name with MatchesPopCredentials;
                            // a failed PASS leaves authenticated false.
                            authenticated = userAccepted && settings.MatchesPopCredentials(
                                userName, argument);
                            await Send(authenticated
                                ? "+OK Mailbox ready" : "-ERR Authentication failed");
                        }
                        break;
                    case "QUIT":
                        // Marked deletions reach the store only on QUIT after login; a disconnect
                        // or an unauthenticated QUIT discards them.
                        if (authenticated)
                            Apply();
                        await Send("+OK Bye");
                        return;
                    case "STAT":
                        // Counts only unmarked messages and sums their sizes as long, so the total
                        // of many large messages cannot overflow an int.
                        var remaining = snapshot.Where((_, i) => !deleted.Contains(i)).ToArray();
                        await Send($"+OK {remaining.Length} {remaining.Sum(message => (long)Size(message))}");
                        break;
                    case "LIST":
                    case "UIDL":
                        await Send("+OK Listing follows");
                        // Numbers stay snapshot positions, so marked messages leave gaps instead
                        // of renumbering; after DELE 2 the list shows 1 and 3.
                        for (var i = 0; i < snapshot.Length; i++)
                            if (!deleted.Contains(i))
                                await Send($"{i + 1} {Value(snapshot[i], command)}");
                        await Send(".");
                        break;
                    case "TOP":
                        var topArguments = argument.Split(' ', 2);
                        // TOP needs exactly two decimal numbers; NumberStyles.None rejects signs
                        // and spaces. Malformed, out-of-range and marked numbers all get the same
                        // error.
                        if (topArguments.Length != 2 || !int.TryParse(topArguments[0],
                                NumberStyles.None, CultureInfo.InvariantCulture, out var topIndex)
                            || !int.TryParse(topArguments[1], NumberStyles.None,
                                CultureInfo.InvariantCulture, out var bodyLines)
                            || topIndex < 1 || topIndex > snapshot.Length
                            || deleted.Contains(topIndex - 1) || bodyLines < 0)
                            await Send("-ERR No such message");
                        else
                        {
                            await Send("+OK Message follows");
                            await SendMessage(snapshot[topIndex - 1], bodyLines);
                        }
                        break;
                    case "RETR":
                        if (!int.TryParse(argument, NumberStyles.None,
                                CultureInfo.InvariantCulture, out var retrIndex)
                            || retrIndex < 1 || retrIndex > snapshot.Length
                            || deleted.Contains(retrIndex - 1))
                            await Send("-ERR No such message");
                        else
                        {
                            await Send("+OK Message follows");
                            await SendMessage(snapshot[retrIndex - 1], null);
                        }
                        break;
                    case "DELE":
                        // deleted.Add returns false for a position already marked, so a repeated
                        // DELE of the same number is answered as no such message.
                        if (!int.TryParse(argument, NumberStyles.None,
                                CultureInfo.InvariantCulture, out var index)
                            || index < 1 || index > snapshot.Length || !deleted.Add(index - 1))
                            await Send("-ERR No such message");
                        else
                            await Send("+OK Marked for deletion");
                        break;
                    case "NOOP":
                        await Send("+OK");
                        break;
                    default:
                        await Send("-ERR Unsupported command");
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            // Errors end only this session; the accept loop keeps running.
            LogWindow.Write(exception.Message);
        }
        finally
        {
            if (acquired)
                _mailboxLock.Release();
        }
    }

    /// <summary>
    /// Normalizes every line ending to CRLF and makes sure the text ends with one, so RETR output
    /// and the sizes from LIST and STAT come from the same text.
    /// </summary>
    private static string WireText(ReceivedMessage message)
    {
        var text = message.RawMessage.ReplaceLineEndings("\r\n");
        return text.EndsWith("\r\n", StringComparison.Ordinal) ? text : text + "\r\n";
    }

    /// <summary>
    /// Size in octets is the UTF-8 byte count of the normalized text; "Hi" with no line ending
    /// counts as 4 bytes with its added CRLF.
    /// </summary>
    private static int Size(ReceivedMessage message) =>
        Encoding.UTF8.GetByteCount(WireText(message));

    private static string Value(ReceivedMessage message, string command) =>
        command == "UIDL"
            ? message.UniqueId
            : Size(message).ToString(CultureInfo.InvariantCulture);
}
