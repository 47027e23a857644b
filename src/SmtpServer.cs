/*
 * Accepts TCP connections, optionally wraps them in TLS, and runs one SMTP dialogue per connection
 * on its own task, raising events as sessions start, change and deliver messages. Start creates
 * the listener and fires off AcceptLoopAsync, which hands each client to HandleClientAsync
 * together with one shared settings object and one shared SmtpErrorSimulator. Each session keeps
 * its own transaction state (authentication, sender, recipients, SMTPUTF8 flag) and resets it
 * after a delivered message, RSET, STARTTLS or a rejected DATA. At every SMTP stage a configured
 * fault can either replace the normal reply or close the connection. Stop cancels the shared token
 * and tears the listener and certificate down.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Smtp4DevLite;

/// <summary>
/// Receives mail over SMTP and reports each session and message it captures.
/// </summary>
internal sealed class SmtpServer : IAsyncDisposable
{
    /// <summary>
    /// Non-null exactly while listening; IsListening reads it, and the accept loop dereferences it.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// One token for the listener and every session; cancelling it in Stop ends the accept loop and
    /// all open sessions together.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Loaded in Start only when implicit TLS or STARTTLS is enabled; EnableTlsAsync throws when it
    /// is null.
    /// </summary>
    private X509Certificate2? _serverCertificate;
    public bool IsListening => _listener is not null;

    /// <summary>
    /// Raised from a session task after DATA has completed and the DataEnd fault check has passed,
    /// so handlers run off the caller's thread.
    /// </summary>
    public event Action<ReceivedMessage, SmtpSession>? MessageReceived;
    public event Action<SmtpSession>? SessionStarted;
    public event Action<SmtpSession>? SessionUpdated;
    /// <summary>
    /// Raised once when the accept loop fails with anything other than cancellation or disposal,
    /// after the server has already stopped itself.
    /// </summary>
    public event Action<Exception>? ListenerFailed;
    /// <summary>
    /// Receives the full exception text, while the session log only gets the exception message.
    /// </summary>
    public event Action<string>? DiagnosticMessage;

    /// <summary>
    /// Starts listening for SMTP connections.
    /// </summary>
    /// <param name="settings">The application settings to use.</param>
    public void Start(AppSettings settings)
    {
        // Start is a no-op while already listening, so settings changes need Stop then Start to
        // take effect.
        if (IsListening) return;
        // Any certificate left from an earlier run is released before a new one is loaded.
        _serverCertificate?.Dispose();
        _serverCertificate = settings.ImplicitSsl || settings.EnableStartTls
            ? CertificateProvider.LoadOrCreate(settings) : null;
        _cts = new CancellationTokenSource();
        // IPAddress.Parse throws a FormatException on an invalid bind address, and listener.Start
        // throws if the port cannot be bound; both propagate to the caller.
        var listener = new TcpListener(IPAddress.Parse(settings.BindAddress), settings.Port);
        listener.Start();
        _listener = listener;
        // The loop is not awaited. A new simulator per Start means the Once mode fires again after
        // a restart, but only once across all sessions of one run.
        _ = AcceptLoopAsync(settings, new SmtpErrorSimulator(settings), _cts.Token);
    }

    /// <summary>
    /// Stops listening and releases the server resources.
    /// </summary>
    public void Stop()
    {
        // Cancelling before stopping the listener lets the pending accept end as a cancellation,
        // which the loop swallows instead of reporting.
        _cts?.Cancel();
        // Every step null-checks or nulls its field, so calling Stop twice, or from both
        // DisposeAsync and the loop's error path, is harmless.
        _listener?.Stop();
        _listener = null;
        _cts?.Dispose();
        _cts = null;
        _serverCertificate?.Dispose();
        _serverCertificate = null;
    }

    /// <summary>
    /// Accepts connections until the token is cancelled and handles each on its own task.
    /// </summary>
    /// <param name="settings">The application settings to use.</param>
    /// <param name="simulator">The simulator.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    private async Task AcceptLoopAsync(AppSettings settings, SmtpErrorSimulator simulator,
        CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends either by this check or by the accept throwing once the token is
            // cancelled or the listener is stopped.
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Sessions are not awaited, so one slow client never blocks accepting the next;
                // each session catches its own exceptions.
                _ = HandleClientAsync(client, settings, simulator, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            // Stop runs before ListenerFailed so that IsListening already reads false inside the
            // handler.
            Stop();
            ListenerFailed?.Invoke(ex);
        }
    }

    /// <summary>
    /// Runs one SMTP session from the greeting to QUIT, a disconnect or a timeout.
    /// </summary>
    /// <param name="client">The client.</param>
    /// <param name="settings">The application settings to use.</param>
    /// <param name="simulator">The simulator.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    private async Task HandleClientAsync(TcpClient client, AppSettings settings, SmtpErrorSimulator simulator,
        CancellationToken cancellationToken)
    {
        // Disposes the TcpClient when the session ends, whichever way it exits.
        using var _ = client;
        // The remote endpoint becomes the session's display name, with a localized fallback when
        // it is unavailable.
        var session = new SmtpSession { Client = client.Client.RemoteEndPoint?.ToString() ?? UiText.Get("不明") };
        Stream stream = client.GetStream();
        StreamReader? reader = null;
        StreamWriter? writer = null;
        try
        {
            // With implicit TLS the handshake happens before any SMTP text, so the greeting is
            // already encrypted and the session starts as secure.
            if (settings.ImplicitSsl)
            {
                stream = await EnableTlsAsync(stream, cancellationToken);
                session.Secure = true;
            }

            // Raised after the implicit-TLS handshake, so a failed handshake never produces
            // SessionStarted.
            SessionStarted?.Invoke(session);
            // UTF-8 without a BOM keeps the writer from emitting a byte-order mark. leaveOpen lets
            // STARTTLS dispose these wrappers without closing the underlying stream.
            reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                NewLine = "\r\n", AutoFlush = true
            };
            // Per-session transaction state. MAIL, RCPT, DATA, RSET and STARTTLS read and reset
            // it.
            bool authenticated = false;
            string authenticationMechanism = string.Empty;
            string sender = string.Empty;
            var recipients = new List<string>();
            bool smtpUtf8Requested = false;
            // A Connection-stage fault ends the session whether it replied or disconnected, so the
            // 220 greeting is never sent.
            if (await SimulateErrorAsync(SmtpSimulationStage.Connection) != SmtpSimulationResult.None)
                return;
            await SendAsync("220 " + settings.DomainName + " smtp4dev ready");

            // The local functions capture the reader and writer variables rather than their
            // values, so after STARTTLS they use the new TLS-backed wrappers. A read slower than
            // ReceiveTimeoutMs throws TimeoutException.
            async Task<string?> ReadLineWithTimeoutAsync() =>
                await reader.ReadLineAsync(cancellationToken).AsTask()
                    .WaitAsync(TimeSpan.FromMilliseconds(settings.ReceiveTimeoutMs), cancellationToken);

            // Every reply is logged before it is written; AutoFlush sends each line at once with
            // CRLF.
            async Task SendAsync(string text)
            {
                session.Log.Add(text);
                await writer.WriteLineAsync(text);
            }

            // Returns None when no fault applies. Replied means the fault line was sent instead of
            // the normal reply and the caller skips its own handling. Disconnected means nothing
            // was sent and the caller must return.
            async Task<SmtpSimulationResult> SimulateErrorAsync(
                SmtpSimulationStage stage, SmtpSimulationContext context = default)
            {
                if (!simulator.ShouldTrigger(stage, context))
                    return SmtpSimulationResult.None;
                // Delay is clamped to 0–300000 ms and the code to 400–599, so a configured 250
                // becomes 400 and the reply always signals an error.
                int delay = Math.Clamp(settings.SmtpSimulationDelayMs, 0, 300000);
                int responseCode = Math.Clamp(settings.SmtpSimulationResponseCode, 400, 599);
                string responseMessage = SanitizeResponse(settings.SmtpSimulationResponseMessage);
                // The log entry states what the fault will do and adds the delay when there is
                // one.
                string responseSummary = settings.SmtpSimulationDisconnect
                    ? UiText.Get("接続切断")
                    : $"{responseCode} {responseMessage}";
                session.Log.Add(UiText.Format(
                    $"[SMTPエラーシミュレーション] {stage}: {responseSummary}") +
                    (delay > 0 ? UiText.Format($"（{delay}ミリ秒遅延）") : string.Empty));
                SessionUpdated?.Invoke(session);
                if (delay > 0)
                    await Task.Delay(delay, cancellationToken);
                // A disconnect fault sends no reply; the caller's return lets the finally block
                // close the stream.
                if (settings.SmtpSimulationDisconnect)
                {
                    session.Log.Add(UiText.Get("[SMTPエラーシミュレーション] 接続を切断しました。"));
                    return SmtpSimulationResult.Disconnected;
                }
                await SendAsync($"{responseCode} {responseMessage}");
                return SmtpSimulationResult.Replied;
            }

            // Builds the EHLO reply from the settings. With 8BITMIME and a 1000-byte limit the
            // lines are "250-Nice to meet you.", "250-8BITMIME", "250 SIZE 1000".
            async Task SendExtendedHelloAsync()
            {
                var extensions = new List<string>();
                if (settings.Enable8BitMime) extensions.Add("8BITMIME");
                if (settings.EnableSmtpUtf8) extensions.Add("SMTPUTF8");
                // STARTTLS is only offered while the connection is still plain.
                if (settings.EnableStartTls && !session.Secure) extensions.Add("STARTTLS");
                var mechanisms = new List<string>();
                if (settings.EnableAuthentication)
                {
                    mechanisms.Add("CRAM-MD5");
                    // CRAM-MD5 and ANONYMOUS are always listed when authentication is on. PLAIN
                    // and LOGIN are dropped on a plain connection when clear text needs TLS.
                    if (!settings.ClearTextAuthenticationOnlyOverSecureConnection || session.Secure)
                        mechanisms.AddRange(["PLAIN", "LOGIN"]);
                    mechanisms.Add("ANONYMOUS");
                }
                if (settings.EnableOAuthAuthentication &&
                    (!settings.OAuthRequiresSecureConnection || session.Secure))
                    mechanisms.AddRange(["XOAUTH2", "OAUTHBEARER"]);
                if (mechanisms.Count > 0)
                {
                    // The mechanism list is advertised in both the "AUTH=" and the "AUTH " forms.
                    string authorizedMechanisms = string.Join(' ', mechanisms);
                    extensions.Add("AUTH=" + authorizedMechanisms);
                    extensions.Add("AUTH " + authorizedMechanisms);
                }
                // SIZE carries the limit only when one is set; otherwise it is advertised bare.
                if (settings.EnableSizeExtension)
                    extensions.Add(settings.MaxMessageSizeBytes > 0
                        ? $"SIZE {settings.MaxMessageSizeBytes}" : "SIZE");
                // With no extensions the reply is a single final line instead of a multiline
                // block.
                if (extensions.Count == 0)
                {
                    await SendAsync("250 Nice to meet you.");
                    return;
                }
                await SendAsync("250-Nice to meet you.");
                // In a multiline reply every line but the last uses "250-", and the last uses "250
                // " to mark the end.
                for (int index = 0; index < extensions.Count; index++)
                    await SendAsync($"250{(index == extensions.Count - 1 ? ' ' : '-')}{extensions[index]}");
            }

            // Command loop. Each branch either breaks to read the next command or returns to end
            // the session.
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line = await ReadLineWithTimeoutAsync();
                // A null line means the client closed its side; leaving the loop lets the finally
                // block clean up.
                if (line is null) break;
                int space = line.IndexOf(' ');
                // Commands are matched in upper case, so "mail FROM:<a@b>" gives cmd "MAIL" and
                // arg "FROM:<a@b>".
                string cmd = (space < 0 ? line : line[..space]).ToUpperInvariant();
                string arg = space < 0 ? string.Empty : line[(space + 1)..].Trim();
                // For OAuth the raw line carries the bearer token, so the log keeps only "AUTH"
                // and the mechanism name followed by a fixed placeholder.
                bool oauthPayload = cmd == "AUTH" &&
                    (arg.StartsWith("XOAUTH2", StringComparison.OrdinalIgnoreCase) ||
                    arg.StartsWith("OAUTHBEARER", StringComparison.OrdinalIgnoreCase));
                session.Log.Add(oauthPayload
                    ? UiText.Format($"AUTH {arg.Split(' ', 2)[0]} [OAuth認証情報]")
                    : line);

                switch (cmd)
                {
                // EHLO and HELO share the Helo fault stage.
                case "EHLO":
                    SmtpSimulationResult ehloResult = await SimulateErrorAsync(SmtpSimulationStage.Helo);
                    if (ehloResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (ehloResult != SmtpSimulationResult.None)
                        break;
                    await SendExtendedHelloAsync();
                    break;
                case "HELO":
                    SmtpSimulationResult heloResult = await SimulateErrorAsync(SmtpSimulationStage.Helo);
                    if (heloResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (heloResult != SmtpSimulationResult.None)
                        break;
                    await SendAsync("250 " + settings.DomainName);
                    break;
                // Per the STARTTLS rules, the server discards the session state after the
                // handshake and the client must greet again.
                case "STARTTLS":
                    // STARTTLS is refused when it is disabled or the connection is already
                    // encrypted, including under implicit TLS.
                    if (!settings.EnableStartTls || session.Secure)
                    {
                        await SendAsync("454 4.7.0 TLS not available");
                        break;
                    }
                    await SendAsync("220 2.0.0 Ready to start TLS");
                    // Disposing the wrappers drops anything already buffered from the plain
                    // stream; the underlying stream stays open because of leaveOpen.
                    reader.Dispose();
                    writer.Dispose();
                    // The TLS stream replaces the variable, so later I/O and the final dispose in
                    // finally both use it.
                    stream = await EnableTlsAsync(stream, cancellationToken);
                    session.Secure = true;
                    authenticated = false;
                    authenticationMechanism = string.Empty;
                    sender = string.Empty;
                    recipients.Clear();
                    smtpUtf8Requested = false;
                    // New wrappers over the TLS stream. The positional true is leaveOpen, matching
                    // the first pair.
                    reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true);
                    writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true)
                    {
                        NewLine = "\r\n", AutoFlush = true
                    };
                    SessionUpdated?.Invoke(session);
                    break;
                // Check order: fault stage, then mechanism enabled (502), then TLS for OAuth
                // (538), then TLS for PLAIN or LOGIN (538), then the exchange itself.
                case "AUTH":
                    SmtpSimulationResult authResult = await SimulateErrorAsync(SmtpSimulationStage.Authentication);
                    if (authResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (authResult != SmtpSimulationResult.None)
                        break;
                    // "PLAIN dGVzdA==" gives mechanism PLAIN and an initial response in split[1].
                    // A bare "AUTH" gives an empty mechanism and, further down, a 504.
                    string[] split = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    string mechanism = split.Length > 0 ? split[0].ToUpperInvariant() : string.Empty;
                    bool isOAuthMechanism = mechanism is "XOAUTH2" or "OAUTHBEARER";
                    if ((isOAuthMechanism && !settings.EnableOAuthAuthentication) ||
                        (!isOAuthMechanism && !settings.EnableAuthentication))
                    {
                        await SendAsync("502 5.5.1 Authentication disabled");
                        break;
                    }
                    if (isOAuthMechanism && settings.OAuthRequiresSecureConnection && !session.Secure)
                    {
                        await SendAsync("538 5.7.11 Encryption required for OAuth authentication");
                        break;
                    }
                    if ((mechanism == "PLAIN" || mechanism == "LOGIN") &&
                        settings.ClearTextAuthenticationOnlyOverSecureConnection && !session.Secure)
                    {
                        await SendAsync("538 5.7.11 Encryption required for authentication");
                        break;
                    }
                    // OAuth takes the initial response from the AUTH line, or otherwise asks for
                    // it with an empty 334 and logs only a placeholder for it.
                    if (isOAuthMechanism)
                    {
                        string initialResponse = split.Length == 2 ? split[1] : string.Empty;
                        if (string.IsNullOrEmpty(initialResponse))
                        {
                            await SendAsync("334 ");
                            initialResponse = await ReadLineWithTimeoutAsync() ?? string.Empty;
                            session.Log.Add(UiText.Get("[OAuth認証情報]"));
                        }
                        // On failure the server sends a base64 error challenge, reads and discards
                        // the client's one-line answer, and only then replies 535.
                        if (!TryValidateOAuth(initialResponse, settings, out string oauthUser))
                        {
                            await SendAsync("334 eyJzdGF0dXMiOiI0MDEiLCJzY2hlbWVzIjoiYmVhcmVyIn0=");
                            await ReadLineWithTimeoutAsync();
                            session.Log.Add(UiText.Get("[OAuthエラー応答]"));
                            await SendAsync("535 5.7.8 OAuth credentials invalid");
                            break;
                        }
                        // A successful OAuth login records the mechanism, which MAIL checks when
                        // OAuth is required.
                        authenticated = true;
                        authenticationMechanism = mechanism;
                        session.Log.Add(UiText.Format($"OAuth認証成功: {oauthUser}"));
                        await SendAsync("235 2.7.0 Authentication successful");
                        break;
                    }
                    if (mechanism == "CRAM-MD5")
                    {
                        // The challenge joins the process id, a random number and the domain, then
                        // is sent base64-encoded.
                        string challenge =
                            $"{Environment.ProcessId}.{RandomNumberGenerator.GetInt32(int.MaxValue)}@{settings.DomainName}";
                        await SendAsync("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes(challenge)));
                        string? response = await ReadLineWithTimeoutAsync();
                        // A client that disconnects during the exchange ends the session instead
                        // of being marked as authenticated.
                        if (response is null) return;
                        session.Log.Add(response);
                    }
                    else if (mechanism == "LOGIN")
                    {
                        // LOGIN sends two fixed base64 prompts and reads one line after each.
                        await SendAsync("334 VXNlcm5hbWU6");
                        string? username = await ReadLineWithTimeoutAsync();
                        if (username is null) return;
                        session.Log.Add(username);
                        await SendAsync("334 UGFzc3dvcmQ6");
                        string? password = await ReadLineWithTimeoutAsync();
                        if (password is null) return;
                        session.Log.Add(password);
                    }
                    else if (mechanism == "PLAIN" && split.Length < 2)
                    {
                        // PLAIN and ANONYMOUS prompt only when no initial response came with AUTH;
                        // with one, they go straight to the success reply.
                        await SendAsync("334 ");
                        string? response = await ReadLineWithTimeoutAsync();
                        if (response is null) return;
                        session.Log.Add(response);
                    }
                    else if (mechanism == "ANONYMOUS" && split.Length < 2)
                    {
                        await SendAsync("334 ");
                        string? response = await ReadLineWithTimeoutAsync();
                        if (response is null) return;
                        session.Log.Add(response);
                    }
                    else if (mechanism is not ("PLAIN" or "ANONYMOUS" or "CRAM-MD5" or "LOGIN"))
                    {
                        // Any other mechanism name, including an empty one, is rejected with 504
                        // and the session stays unauthenticated.
                        await SendAsync("504 5.5.4 Unsupported authentication mechanism");
                        break;
                    }
                    // Every supported non-OAuth mechanism that got this far ends here with the
                    // session marked authenticated.
                    authenticated = true;
                    authenticationMechanism = mechanism;
                    await SendAsync("235 Authenticated OK");
                    break;
                // Check order: fault stage, then TLS required, then authentication, then
                // OAuth-only, then the SMTPUTF8 parameter, then a non-ASCII address, then the
                // declared size. Only after all pass is the sender stored.
                case "MAIL":
                    // The fault filter sees the address from MAIL FROM even though it is not yet
                    // accepted.
                    string candidateSender = ExtractAddress(arg);
                    var mailContext = new SmtpSimulationContext(candidateSender, "", "");
                    SmtpSimulationResult mailResult = await SimulateErrorAsync(SmtpSimulationStage.MailFrom, mailContext);
                    if (mailResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (mailResult != SmtpSimulationResult.None)
                        break;
                    if (settings.RequireSecureConnection && !session.Secure)
                    {
                        await SendAsync("530 5.7.0 Secure connection required");
                        break;
                    }
                    if (settings.RequireAuthentication && !authenticated)
                    {
                        await SendAsync("530 5.7.0 Authentication required");
                        break;
                    }
                    // Reads the mechanism of the last successful AUTH, so any non-OAuth login
                    // fails this check.
                    bool oauthMechanism = authenticationMechanism is "XOAUTH2" or "OAUTHBEARER";
                    if (settings.RequireOAuthAuthentication && !oauthMechanism)
                    {
                        await SendAsync("530 5.7.0 OAuth authentication required");
                        break;
                    }
                    // An internationalized sender needs the SMTPUTF8 parameter, and that parameter
                    // is only accepted while SMTPUTF8 is enabled.
                    bool hasSmtpUtf8 = HasMailParameter(arg, "SMTPUTF8");
                    if (hasSmtpUtf8 && !settings.EnableSmtpUtf8)
                    {
                        await SendAsync("555 5.5.4 SMTPUTF8 parameter not recognized");
                        break;
                    }
                    if (ContainsNonAscii(candidateSender) && !hasSmtpUtf8)
                    {
                        await SendAsync("553 5.6.7 SMTPUTF8 is required for internationalized address");
                        break;
                    }
                    // A declared SIZE is compared only when a limit is set, so "SIZE=2048" against
                    // a limit of 1024 is refused with 552.
                    if (settings.MaxMessageSizeBytes > 0 && TryGetDeclaredSize(arg, out long declaredSize)
                        && declaredSize > settings.MaxMessageSizeBytes)
                    {
                        await SendAsync("552 5.3.4 Message size exceeds fixed maximum message size");
                        break;
                    }
                    // Accepting a new sender starts a new transaction and drops recipients from
                    // any earlier one.
                    sender = candidateSender;
                    smtpUtf8Requested = hasSmtpUtf8;
                    recipients.Clear();
                    await SendAsync("250 Okey dokey");
                    break;
                case "RCPT":
                    // An empty sender means no MAIL FROM has been accepted in the current
                    // transaction.
                    if (sender.Length == 0)
                    {
                        await SendAsync("503 5.5.1 Need MAIL FROM first");
                        break;
                    }
                    string candidateRecipient = ExtractAddress(arg);
                    // The SMTPUTF8 flag comes from the accepted MAIL FROM, so it cannot be turned
                    // on per recipient.
                    if (ContainsNonAscii(candidateRecipient) && !smtpUtf8Requested)
                    {
                        await SendAsync("553 5.6.7 SMTPUTF8 is required for internationalized address");
                        break;
                    }
                    // The fault check runs after validation; a fault leaves this recipient out
                    // while earlier ones stay.
                    var recipientContext = new SmtpSimulationContext(sender, candidateRecipient, "");
                    SmtpSimulationResult recipientResult =
                        await SimulateErrorAsync(SmtpSimulationStage.RcptTo, recipientContext);
                    if (recipientResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (recipientResult != SmtpSimulationResult.None)
                        break;
                    recipients.Add(candidateRecipient);
                    await SendAsync("250 2.1.5 Recipient accepted");
                    break;
                case "DATA":
                    if (recipients.Count == 0)
                    {
                        await SendAsync("503 5.5.1 Need RCPT TO first");
                        break;
                    }
                    // Recipients are joined with ", ", so a recipient filter matches when any one
                    // address contains it.
                    var dataContext = new SmtpSimulationContext(sender, string.Join(", ", recipients), "");
                    SmtpSimulationResult dataStartResult =
                        await SimulateErrorAsync(SmtpSimulationStage.DataStart, dataContext);
                    if (dataStartResult == SmtpSimulationResult.Disconnected)
                        return;
                    if (dataStartResult != SmtpSimulationResult.None)
                        break;
                    // Body reading follows the SMTP rules: lines are read until a lone ".", and
                    // one leading dot is removed from stuffed lines.
                    await SendAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    // Once set, later lines are still read up to the final dot, so the client
                    // stays in step, but they are no longer stored.
                    bool tooLarge = false;
                    while (true)
                    {
                        string? dataLine = await ReadLineWithTimeoutAsync();
                        // A connection closed before the terminating dot line delivers nothing.
                        if (dataLine is null) return;
                        session.Log.Add(dataLine);
                        // The terminating dot line is logged but not stored in the message.
                        if (dataLine == ".") break;
                        // Dot-stuffing: "..foo" is stored as ".foo".
                        if (dataLine.StartsWith("..", StringComparison.Ordinal)) dataLine = dataLine[1..];
                        if (!tooLarge) data.Append(dataLine).Append("\r\n");
                        // The size counts UTF-8 bytes of the stored text, CRLFs included, so with
                        // a limit of 10 a body "abcd" then "efgh" (12 bytes) is too large.
                        if (settings.MaxMessageSizeBytes > 0 &&
                            Encoding.UTF8.GetByteCount(data.ToString()) > settings.MaxMessageSizeBytes)
                            tooLarge = true;
                    }
                    if (tooLarge)
                    {
                        await SendAsync("552 5.3.4 Message size exceeds fixed maximum message size");
                        break;
                    }
                    // Non-ASCII in the header block without SMTPUTF8 rejects the message and
                    // resets the transaction.
                    if (ContainsNonAsciiHeaders(data.ToString()) && !smtpUtf8Requested)
                    {
                        sender = string.Empty;
                        recipients.Clear();
                        smtpUtf8Requested = false;
                        await SendAsync("550 5.6.7 SMTPUTF8 is required for internationalized headers");
                        break;
                    }
                    // The message is parsed before the DataEnd fault check so that the subject
                    // filter can see it.
                    var message = MailParser.Create(sender, recipients, data.ToString());
                    var dataEndContext = new SmtpSimulationContext(
                        sender, string.Join(", ", recipients), message.Subject);
                    SmtpSimulationResult dataEndResult = await SimulateErrorAsync(
                        SmtpSimulationStage.DataEnd, dataEndContext);
                    // Any DataEnd fault discards the message without raising MessageReceived and
                    // resets the transaction first, so the same transaction cannot be retried.
                    if (dataEndResult != SmtpSimulationResult.None)
                    {
                        sender = string.Empty;
                        recipients.Clear();
                        smtpUtf8Requested = false;
                        if (dataEndResult == SmtpSimulationResult.Disconnected)
                            return;
                        break;
                    }
                    // The count goes up before the events are raised, so handlers see the new
                    // total.
                    session.MessageCount++;
                    MessageReceived?.Invoke(message, session);
                    SessionUpdated?.Invoke(session);
                    sender = string.Empty;
                    recipients.Clear();
                    smtpUtf8Requested = false;
                    await SendAsync("250 Mail accepted");
                    break;
                // RSET clears the transaction but keeps authentication and TLS state.
                case "RSET":
                    sender = string.Empty;
                    recipients.Clear();
                    smtpUtf8Requested = false;
                    await SendAsync("250 2.0.0 OK");
                    break;
                case "NOOP": await SendAsync("250 2.0.0 OK"); break;
                case "VRFY": await SendAsync("252 2.0.0 Cannot verify, but will accept"); break;
                // Returning after the reply ends the loop and lets the finally block close the
                // connection.
                case "QUIT": await SendAsync("221 See you later aligator"); return;
                // Unknown commands leave the session and its transaction unchanged.
                default: await SendAsync("502 5.5.2 Command not implemented"); break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException)
        {
            // A read that timed out is logged to the session and reported as a diagnostic before
            // the connection closes.
            session.Log.Add(UiText.Get("受信タイムアウトにより接続を終了しました。"));
            DiagnosticMessage?.Invoke(UiText.Get("受信タイムアウトにより接続を終了しました。"));
        }
        catch (IOException ex)
        {
            // The session log gets only the exception message, while the diagnostic gets the full
            // exception.
            session.Log.Add(UiText.Format($"接続終了: {ex.Message}"));
            DiagnosticMessage?.Invoke(UiText.Format($"接続終了: {ex}"));
        }
        catch (Exception ex)
        {
            session.Log.Add(UiText.Format($"エラー: {ex.Message}"));
            DiagnosticMessage?.Invoke(UiText.Format($"エラー: {ex}"));
        }
        finally
        {
            // Runs on every exit. The wrappers leave the stream open, so the stream is disposed on
            // its own, and a TLS stream also closes the socket stream it wraps.
            reader?.Dispose();
            writer?.Dispose();
            stream.Dispose();
            // Always raised last so listeners see the final log, even for sessions that never
            // raised SessionStarted.
            SessionUpdated?.Invoke(session);
        }
    }

    /// <summary>
    /// Runs the server side of a TLS handshake over the stream.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The encrypted stream.</returns>
    private async Task<SslStream> EnableTlsAsync(Stream stream, CancellationToken token)
    {
        // Without a loaded certificate this throws, and the session's general catch logs it and
        // closes the connection.
        X509Certificate2 certificate = _serverCertificate ?? throw new InvalidOperationException(
            UiText.Get("SSL/TLS証明書が利用できません。"));
        // leaveInnerStreamOpen false makes disposing the TLS stream also dispose the socket stream
        // it wraps.
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        // SslProtocols.None leaves the protocol choice to the operating system's defaults, and no
        // client certificate is requested.
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            EnabledSslProtocols = SslProtocols.None,
            ClientCertificateRequired = false
        }, token).ConfigureAwait(false);
        return ssl;
    }

    /// <summary>
    /// Attempts to get the size declared by the SIZE parameter of MAIL FROM.
    /// </summary>
    /// <param name="value">The MAIL FROM argument.</param>
    /// <param name="size">The declared size.</param>
    /// <returns>true if the operation succeeds; otherwise, false.</returns>
    private static bool TryGetDeclaredSize(string value, out long size)
    {
        size = 0;
        // Searches the whole argument, ignoring case, so the address part is not separated from
        // the parameters here.
        int index = value.IndexOf("SIZE=", StringComparison.OrdinalIgnoreCase);
        // For "FROM:<a@b> SIZE=2048 BODY=8BITMIME" the text after "SIZE=" splits to "2048". An
        // empty remainder gives null, which TryParse rejects, so the method returns false.
        return index >= 0 && long.TryParse(value[(index + 5)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            out size);
    }

    /// <summary>
    /// Determines whether the MAIL FROM argument carries the named parameter after the address.
    /// </summary>
    /// <param name="value">The MAIL FROM argument.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <returns>true if the condition is present; otherwise, false.</returns>
    private static bool HasMailParameter(string value, string parameterName)
    {
        // Parameters start after the closing '>', or after the first space when the address has no
        // angle brackets.
        int closing = value.IndexOf('>');
        int start = closing >= 0 ? closing + 1 : value.IndexOf(' ');
        // For "FROM:<a@b> SMTPUTF8" the start is the space after '>', and the text after it yields
        // the match. Nothing after the start means no parameters.
        return start >= 0 && start < value.Length - 1 && value[(start + 1)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(parameter => parameter.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Determines whether the value holds a character outside ASCII.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>true if it does; otherwise, false.</returns>
    private static bool ContainsNonAscii(string value) => value.Any(character => character > 127);

    /// <summary>
    /// Determines whether the message's header block holds a character outside ASCII.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>true if it does; otherwise, false.</returns>
    private static bool ContainsNonAsciiHeaders(string message)
    {
        // The header block ends at the first blank line. A message without one is checked as a
        // whole.
        int headerEnd = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return ContainsNonAscii(headerEnd >= 0 ? message[..headerEnd] : message);
    }

    /// <summary>
    /// Turns the configured text into a single response line.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>The text on one line, or a default text when it is blank.</returns>
    private static string SanitizeResponse(string value)
    {
        // CR and LF become spaces so a configured message cannot break the reply into extra
        // protocol lines.
        string sanitized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A blank message falls back to a fixed default text.
        return sanitized.Length == 0 ? "Simulated SMTP error" : sanitized;
    }

    /// <summary>
    /// Attempts to validate an XOAUTH2 or OAUTHBEARER initial response.
    /// </summary>
    /// <param name="base64Payload">The base64 payload.</param>
    /// <param name="settings">The application settings to use.</param>
    /// <param name="userName">The user name.</param>
    /// <returns>true if the operation succeeds; otherwise, false.</returns>
    private static bool TryValidateOAuth(string base64Payload, AppSettings settings,
        out string userName)
    {
        userName = string.Empty;
        try
        {
            // Invalid base64 throws FormatException, which the catch below turns into a failed
            // login.
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(base64Payload));
            // Fields are separated by the ^A (0x01) byte used by both the XOAUTH2 and OAUTHBEARER
            // formats. A later user field replaces an earlier one.
            foreach (string field in decoded.Split('\u0001', StringSplitOptions.RemoveEmptyEntries))
            {
                if (field.StartsWith("user=", StringComparison.OrdinalIgnoreCase))
                {
                    userName = field["user=".Length..];
                }
                else if (field.StartsWith("n,a=", StringComparison.OrdinalIgnoreCase))
                {
                    // OAUTHBEARER's GS2 header "n,a=alice@x," yields "alice@x" once the trailing
                    // comma is trimmed.
                    userName = field["n,a=".Length..].TrimEnd(',');
                }
            }
            // Only the first field starting with "auth=Bearer " is used, and the token is
            // everything after that prefix.
            string? authField = decoded.Split('\u0001', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(field => field.StartsWith(
                    "auth=Bearer ", StringComparison.OrdinalIgnoreCase));
            if (authField is null) return false;
            string token = authField["auth=Bearer ".Length..];
            if (string.IsNullOrEmpty(token)) return false;
            // A non-empty token is enough when any token is accepted; the user name is then not
            // checked.
            if (settings.AcceptAnyOAuthToken) return true;
            // A configured user name must match the one found in the payload, ignoring case. With
            // no user field found, the name stays empty and fails this check.
            if (!string.IsNullOrEmpty(settings.OAuthUserName) &&
                !string.Equals(settings.OAuthUserName, userName, StringComparison.OrdinalIgnoreCase))
                return false;
            // The settings decide whether the token itself matches.
            return settings.MatchesOAuthAccessToken(token);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Turns "FROM:&lt;a@b&gt; SIZE=10" into "a@b" by taking the text after the colon, cutting it
    /// at the first space and stripping the angle brackets.
    /// </summary>
    private static string ExtractAddress(string value)
    {
        // TrimStart allows a space after the colon, as in "FROM: <a@b>".
        int colon = value.IndexOf(':');
        if (colon >= 0) value = value[(colon + 1)..].TrimStart();
        int space = value.IndexOf(' ');
        if (space >= 0) value = value[..space];
        // Trim only strips brackets at the ends, so "<>" becomes an empty string.
        return value.Trim().Trim('<', '>');
    }

    /// <summary>
    /// Disposal only calls Stop, which is synchronous, so an already-completed task is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }
}
