/*
 * Serves the message store to IMAP clients as a single INBOX mailbox. Start copies the settings,
 * loads a certificate when a TLS mode is on, opens the listener and leaves an accept loop running
 * that starts one session task per connection. Stop cancels the token shared by that loop and its
 * sessions, and the loop's cleanup disposes the certificate once the sessions end. Each session
 * keeps its own login, TLS and selection state plus a snapshot array whose positions are the
 * message sequence numbers. UIDs and flags live in dictionaries shared by all sessions under one
 * lock, and a snapshot must pass through EnsureUids before its messages are looked up by UID.
 */
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Smtp4DevLite;

internal sealed class ImapServer
{
    private MessageStore _messages;
    /// <summary>
    /// Guards _uids, _flags and _nextUid, which every session reads and writes; Monitor locks are
    /// reentrant, so AddFlag can call Flags while already holding it.
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>
    /// Maps a store message's UniqueId to its IMAP UID. Entries are added only by EnsureUids and
    /// never changed or removed afterwards, so every session reports the same UID for a message.
    /// </summary>
    private readonly Dictionary<string, uint> _uids = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds the live flag set of each message by UniqueId; Flags hands out the set itself, so
    /// STORE, APPEND and FETCH in different sessions change or read the same object.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _flags = new(StringComparer.Ordinal);
    /// <summary>
    /// UID for the next message that has no stored state; EnsureUids lifts it above every UID it
    /// loads, so a stored UID of 9 makes the next fresh message get at least 10.
    /// </summary>
    private uint _nextUid = 1;
    private CancellationTokenSource? _stop;
    private TcpListener? _listener;

    public ImapServer(MessageStore messages)
    {
        _messages = messages;
    }

    public bool IsListening => _listener is not null;
    /// <summary>
    /// Reads the port from the bound endpoint, which gives the port actually chosen when ImapPort
    /// is 0; yields 0 while not listening.
    /// </summary>
    public int ListeningPort => (_listener?.LocalEndpoint as System.Net.IPEndPoint)?.Port ?? 0;
    /// <summary>
    /// These events are raised from the accept loop and the session tasks.
    /// </summary>
    public event Action? MessagesDeleted;
    public event Action<ReceivedMessage>? MessageAppended;
    public event Action<Exception>? ListenerFailed;

    public void Start(AppSettings settings)
    {
        if (IsListening || !settings.ImapEnabled)
        {
            return;
        }

        // A JSON round trip gives a separate AppSettings instance, so changes made to the caller's
        // object after Start do not reach the accept loop or running sessions.
        var startupSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
            System.Text.Json.JsonSerializer.Serialize(settings))!;
        X509Certificate2? certificate = null;
        // Created before the try block: an unparsable address or invalid port throws here, when
        // there is no certificate or started listener to release.
        var listener = new TcpListener(System.Net.IPAddress.Parse(startupSettings.ImapBindAddress), startupSettings.ImapPort);

        try
        {
            // Requiring TLS with neither implicit TLS nor STARTTLS would leave clients no way to
            // log in, because a session refuses LOGIN and AUTHENTICATE on an unencrypted
            // connection.
            if (startupSettings.ImapRequireTls && !startupSettings.ImapImplicitTls && !startupSettings.ImapStartTls)
            {
                throw new InvalidOperationException(UiText.Get("IMAPの暗号化を必須にする場合はSSL/TLSまたはSTARTTLSを有効にしてください。"));
            }

            if (startupSettings.ImapImplicitTls || startupSettings.ImapStartTls)
            {
                // Loaded for either TLS mode, so NegotiateTlsAsync has a certificate whenever a
                // session can reach it.
                certificate = CertificateProvider.LoadOrCreate(startupSettings);
            }

            listener.Start();
        }
        catch
        {
            // The fields are set only after this block, so on failure IsListening stays false and
            // Start can be called again.
            certificate?.Dispose();
            listener.Stop();
            throw;
        }

        var stop = new CancellationTokenSource();
        _stop = stop;
        _listener = listener;
        // Not awaited; the loop reports its own failures through ListenerFailed and does all
        // cleanup itself.
        _ = AcceptAsync(listener, startupSettings, certificate, stop);
    }

    public void Stop()
    {
        // Returns without waiting: sessions end and the certificate is disposed later, in the
        // accept loop's finally block.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
        _stop = null;
    }

    private async Task AcceptAsync(TcpListener listener, AppSettings settings, X509Certificate2? certificate, CancellationTokenSource stop)
    {
        var sessions = new List<Task>();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
                // Drops finished sessions on each accept so the list holds only live sessions for
                // the WhenAll below.
                sessions.RemoveAll(task => task.IsCompleted);
                sessions.Add(HandleAsync(client, settings, certificate, stop.Token));
            }
        }
        catch (Exception) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Stop runs only while the fields still refer to this listener, so a newer listener
            // from a later Start is left running.
            if (ReferenceEquals(_listener, listener))
            {
                Stop();
            }
            ListenerFailed?.Invoke(exception);
        }
        finally
        {
            // Cancelling also fires each session's registration that disposes its client, which
            // makes pending reads fail so the sessions finish and WhenAll can complete.
            stop.Cancel();
            listener.Stop();
            // Waits for the sessions before disposing the certificate, because a session may still
            // be negotiating TLS with it. A faulted session does not keep them from being disposed.
            try
            {
                await Task.WhenAll(sessions).ConfigureAwait(false);
            }
            finally
            {
                certificate?.Dispose();
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs one connection. The locals below hold the session's state and are captured by the local
    /// functions after the main loop, which read and change them as commands arrive.
    /// </summary>
    private async Task HandleAsync(TcpClient client, AppSettings settings, X509Certificate2? certificate, CancellationToken stop)
    {
        // Replaced by the network stream and, after a TLS handshake, by the SslStream wrapping it;
        // every read and write goes through this variable.
        Stream stream = Stream.Null;
        var secure = false;
        var authenticated = false;
        var selected = false;
        var readOnly = false;
        // The session's view of the mailbox, where index + 1 is the message sequence number. It is
        // replaced only by SELECT, NOOP, APPEND, EXPUNGE, CLOSE and UNSELECT, so numbers stay
        // stable between those commands.
        ReceivedMessage[] snapshot = [];
        using (client)
        {
            stream = client.GetStream();
            // Disposing the client on server stop breaks a read that is blocked waiting for the
            // next command.
            using (var cancelClient = stop.Register(client.Dispose))
            {
                try
                {
                    if (settings.ImapImplicitTls)
                    {
                        // With implicit TLS the handshake comes before the greeting, so the
                        // greeting is already encrypted.
                        await NegotiateTlsAsync().ConfigureAwait(false);
                    }

                    await SendLineAsync("* OK smtp4devlite IMAP4rev1 ready").ConfigureAwait(false);
                    while (!stop.IsCancellationRequested)
                    {
                        var line = await ReadCommandLineAsync().ConfigureAwait(false);
                        // Null comes from end of stream or an over-long line; either ends the
                        // session.
                        if (line is null)
                        {
                            return;
                        }

                        // The reply is untagged because the tag may be what failed to parse.
                        if (!TryParseCommand(line, out var tag, out var command, out var argument))
                        {
                            await SendLineAsync("* BAD Invalid command").ConfigureAwait(false);
                            continue;
                        }

                        await HandleCommandAsync(tag, command, argument).ConfigureAwait(false);
                        // Checked after HandleCommandAsync has sent BYE and the tagged OK.
                        if (command == "LOGOUT")
                        {
                            return;
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException
                    or ObjectDisposedException or System.Security.Authentication.AuthenticationException or TimeoutException)
                {
                }
                finally
                {
                    // Disposes whichever stream is current, so an SslStream made for a handshake,
                    // even a failed one, is closed too; it owns the network stream beneath it.
                    await stream.DisposeAsync();
                }
            }
        }

        // Dispatches one command. CAPABILITY, NOOP and LOGOUT work in any state; before login only
        // STARTTLS, LOGIN and AUTHENTICATE get through; commands acting on messages also need a
        // selected mailbox, and a command matching no branch gets the final BAD.
        async Task HandleCommandAsync(string tag, string command, string argument)
        {
            if (command == "CAPABILITY")
            {
                await SendLineAsync("* CAPABILITY " + Capabilities(settings, secure, authenticated)).ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "CAPABILITY completed").ConfigureAwait(false);
                return;
            }
            if (command == "NOOP")
            {
                if (selected)
                {
                    // NOOP refreshes the snapshot and reports only the new count; messages removed
                    // by other sessions get no EXPUNGE lines here.
                    snapshot = _messages.Snapshot();
                    EnsureUids(snapshot);
                    await SendLineAsync($"* {snapshot.Length} EXISTS").ConfigureAwait(false);
                }
                await SendTaggedOkAsync(tag, "NOOP completed").ConfigureAwait(false);
                return;
            }
            if (command == "LOGOUT")
            {
                await SendLineAsync("* BYE smtp4devlite IMAP server signing off").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "LOGOUT completed").ConfigureAwait(false);
                return;
            }
            if (!authenticated)
            {
                // The tagged OK goes out in plain text and the handshake then starts on the same
                // stream; because commands are read one byte at a time, no handshake bytes have
                // been consumed yet. Login state is unchanged by the upgrade.
                if (command == "STARTTLS" && settings.ImapStartTls && !secure)
                {
                    await SendTaggedOkAsync(tag, "Begin TLS negotiation now").ConfigureAwait(false);
                    await NegotiateTlsAsync().ConfigureAwait(false);
                    return;
                }
                // With TLS required, every other command before login, LOGIN included, is refused
                // until the connection is secure.
                if (settings.ImapRequireTls && !secure)
                {
                    await SendTaggedNoAsync(tag, "[PRIVACYREQUIRED] TLS required").ConfigureAwait(false);
                    return;
                }
                if (command == "LOGIN")
                {
                    var args = ParseArguments(argument);
                    // Exactly two arguments after quote handling are needed; for example "a b" c
                    // parses to a b and c.
                    if (args.Count != 2 || !settings.MatchesImapCredentials(args[0], args[1]))
                    {
                        await SendTaggedNoAsync(tag, "[AUTHENTICATIONFAILED] Invalid credentials").ConfigureAwait(false);
                        return;
                    }
                    authenticated = true;
                    await SendTaggedOkAsync(tag, "[CAPABILITY " + Capabilities(settings, secure, true) + "] LOGIN completed").ConfigureAwait(false);
                    return;
                }
                // Only the form with the mechanism name alone is taken; an initial response on the
                // same line makes the argument differ from PLAIN and ends at the NO below.
                if (command == "AUTHENTICATE" && argument.Equals("PLAIN", StringComparison.OrdinalIgnoreCase))
                {
                    await SendLineAsync("+").ConfigureAwait(false);
                    // The client's base64 response comes as a bare line with no tag, read with the
                    // same line reader and length limit.
                    var value = await ReadCommandLineAsync().ConfigureAwait(false);
                    if (value is null || !ValidatePlain(value, settings))
                    {
                        await SendTaggedNoAsync(tag, "[AUTHENTICATIONFAILED] Invalid credentials").ConfigureAwait(false);
                        return;
                    }
                    authenticated = true;
                    await SendTaggedOkAsync(tag, "AUTHENTICATE completed").ConfigureAwait(false);
                    return;
                }
                await SendTaggedNoAsync(tag, "Authenticate with LOGIN or AUTHENTICATE first").ConfigureAwait(false);
                return;
            }
            if (command == "ID")
            {
                // Version.ToString(3) yields major.minor.build.
                var version = typeof(ImapServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.6";
                await SendLineAsync("* ID (\"name\" \"smtp4devlite\" \"version\" \"" + version + "\")").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "ID completed").ConfigureAwait(false);
                return;
            }
            if (command == "NAMESPACE")
            {
                await SendLineAsync("* NAMESPACE ((\"\" \"/\")) NIL NIL").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "NAMESPACE completed").ConfigureAwait(false);
                return;
            }
            if (command == "LIST" || command == "LSUB")
            {
                // Every LIST or LSUB gets the one INBOX line, whatever reference or pattern was
                // given.
                await SendLineAsync("* " + command + " (\\HasNoChildren) \"/\" \"INBOX\"").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, command + " completed").ConfigureAwait(false);
                return;
            }
            if (command == "SUBSCRIBE" || command == "UNSUBSCRIBE")
            {
                // Acknowledged without keeping any subscription state.
                await SendTaggedOkAsync(tag, command + " completed").ConfigureAwait(false);
                return;
            }
            if (command == "APPEND")
            {
                // APPEND needs only a login, not a selected mailbox.
                await AppendAsync(tag, argument).ConfigureAwait(false);
                return;
            }
            if (command == "STATUS")
            {
                // A separate snapshot, so a selected session keeps its message numbers, which change
                // only with EXPUNGE responses.
                var current = _messages.Snapshot();
                EnsureUids(current);
                var unseen = current.Count(message => !Flags(message).Contains(@"\Seen"));
                await SendLineAsync($"* STATUS INBOX (MESSAGES {current.Length} UNSEEN {unseen} UIDNEXT {NextUid()} UIDVALIDITY 1)").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "STATUS completed").ConfigureAwait(false);
                return;
            }
            if (command == "SELECT" || command == "EXAMINE")
            {
                // Accepts INBOX in any case, quoted or not; any other name leaves the previous
                // selection as it was.
                if (!IsInbox(argument))
                {
                    await SendTaggedNoAsync(tag, "[NONEXISTENT] Mailbox does not exist").ConfigureAwait(false);
                    return;
                }
                selected = true;
                readOnly = command == "EXAMINE";
                snapshot = _messages.Snapshot();
                EnsureUids(snapshot);
                await SendLineAsync(@"* FLAGS (\Answered \Flagged \Deleted \Seen \Draft)").ConfigureAwait(false);
                // The permanent flags are the three that STORE and APPEND keep; other flags are
                // dropped.
                await SendLineAsync(@"* OK [PERMANENTFLAGS (\Deleted \Seen \Flagged)] Limited flags permitted").ConfigureAwait(false);
                await SendLineAsync($"* {snapshot.Length} EXISTS").ConfigureAwait(false);
                await SendLineAsync("* 0 RECENT").ConfigureAwait(false);
                await SendLineAsync("* OK [UIDVALIDITY 1] UIDs valid").ConfigureAwait(false);
                // Read after EnsureUids, so it is above the UID of every message in this snapshot.
                await SendLineAsync($"* OK [UIDNEXT {NextUid()}] Predicted next UID").ConfigureAwait(false);
                await SendTaggedOkAsync(tag, readOnly ? "[READ-ONLY] EXAMINE completed" : "[READ-WRITE] SELECT completed").ConfigureAwait(false);
                return;
            }
            if (command == "UNSELECT" && selected)
            {
                selected = false;
                snapshot = [];
                await SendTaggedOkAsync(tag, "UNSELECT completed").ConfigureAwait(false);
                return;
            }
            if (command == "CLOSE" && selected)
            {
                if (!readOnly)
                {
                    // CLOSE removes \Deleted messages without sending EXPUNGE lines; on a mailbox
                    // opened with EXAMINE nothing is removed.
                    await ExpungeAsync(false).ConfigureAwait(false);
                }
                selected = false;
                snapshot = [];
                await SendTaggedOkAsync(tag, "CLOSE completed").ConfigureAwait(false);
                return;
            }
            if (command == "CHECK" && selected)
            {
                await SendTaggedOkAsync(tag, "CHECK completed").ConfigureAwait(false);
                return;
            }
            // On a mailbox opened with EXAMINE, EXPUNGE and STORE skip their branches and end at
            // the BAD reply.
            if (command == "EXPUNGE" && selected && !readOnly)
            {
                await ExpungeAsync(true).ConfigureAwait(false);
                await SendTaggedOkAsync(tag, "EXPUNGE completed").ConfigureAwait(false);
                return;
            }
            if (command == "FETCH" && selected)
            {
                await FetchAsync(tag, argument, false).ConfigureAwait(false);
                return;
            }
            if (command == "STORE" && selected && !readOnly)
            {
                await StoreAsync(tag, argument, false).ConfigureAwait(false);
                return;
            }
            if (command == "SEARCH" && selected)
            {
                await SearchAsync(tag, argument, false).ConfigureAwait(false);
                return;
            }
            if (command == "UID" && selected)
            {
                await HandleUidAsync(tag, argument).ConfigureAwait(false);
                return;
            }
            await SendLineAsync(tag + " BAD Command not supported or invalid in this state").ConfigureAwait(false);
        }

        // Splits off the UID subcommand, so fetch 1:* (FLAGS) gives FETCH and 1:* (FLAGS), and
        // reuses the sequence-number handlers with byUid set so sets match UIDs and SEARCH reports
        // UIDs.
        async Task HandleUidAsync(string tag, string argument)
        {
            var space = argument.IndexOf(' ');
            var subcommand = (space < 0 ? argument : argument[..space]).ToUpperInvariant();
            var subargument = space < 0 ? "" : argument[(space + 1)..];
            if (subcommand == "FETCH")
            {
                await FetchAsync(tag, subargument, true).ConfigureAwait(false);
            }
            else if (subcommand == "STORE" && !readOnly)
            {
                await StoreAsync(tag, subargument, true).ConfigureAwait(false);
            }
            else if (subcommand == "SEARCH")
            {
                await SearchAsync(tag, subargument, true).ConfigureAwait(false);
            }
            else
            {
                await SendLineAsync(tag + " BAD Unsupported UID command").ConfigureAwait(false);
            }
        }

        async Task AppendAsync(string tag, string argument)
        {
            // Accepts INBOX, an optional parenthesised flag list, an optional quoted date and a
            // literal size at the end of the line; the + form marks a literal the client sends
            // without waiting. Example: INBOX (\Seen) {120} gives flags \Seen and size 120.
            var match = Regex.Match(argument, """
                ^(?:INBOX|"INBOX")(?:\s+\((?<flags>[^)]*)\))?(?:\s+"(?<date>[^"]*)")?\s+\{(?<size>\d+)(?<plus>\+)?\}$
                """, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // NumberStyles.None rejects signs and spaces; a digit run too long for a long fails
            // here and gets BAD.
            if (!match.Success || !long.TryParse(match.Groups["size"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            {
                await SendLineAsync(tag + " BAD Invalid APPEND command").ConfigureAwait(false);
                return;
            }
            var nonSynchronizing = match.Groups["plus"].Success;
            // Above int.MaxValue the bytes could not fit in one array; a configured limit of 0 or
            // less turns that check off. With a limit of 1000, {1500} is too large.
            var tooLarge = length > int.MaxValue || settings.MaxMessageSizeBytes > 0 && length > settings.MaxMessageSizeBytes;
            if (!nonSynchronizing)
            {
                await SendLineAsync("+ Ready for literal data").ConfigureAwait(false);
            }
            // An oversized literal is still read but not kept, so the next command line starts
            // right after it; a non-synchronizing one arrives without waiting for any reply.
            var data = await ReadLiteralAsync(length, !tooLarge).ConfigureAwait(false);
            if (data is null)
            {
                return;
            }
            if (tooLarge)
            {
                await SendTaggedNoAsync(tag, "[TOOBIG] Message exceeds the configured size limit").ConfigureAwait(false);
                return;
            }
            // Decoded as UTF-8 and given CRLF line endings before parsing.
            var raw = Encoding.UTF8.GetString(data).ReplaceLineEndings("\r\n");
            var date = DateTime.Now;
            // Without a date, or with one not in the expected pattern, the message gets the
            // current local time.
            if (match.Groups["date"].Success
                && DateTimeOffset.TryParseExact(match.Groups["date"].Value, "dd-MMM-yyyy HH:mm:ss zzz",
                    CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            {
                date = parsed.LocalDateTime;
            }
            var message = MailParser.CreateFromRaw(raw, date);
            _messages.Add(message);
            // Runs before the flags are added: EnsureUids sets a message's flag set when it first
            // gives it a UID, which would replace flags added earlier.
            EnsureUids(new[] { message });
            foreach (Match flagMatch in Regex.Matches(match.Groups["flags"].Value, @"\\[A-Za-z]+"))
            {
                // Flag names match in any case and are stored in the spelling STORE and SEARCH
                // look for; any other flag is dropped.
                var flag = flagMatch.Value.Equals(@"\Seen", StringComparison.OrdinalIgnoreCase) ? @"\Seen"
                    : flagMatch.Value.Equals(@"\Deleted", StringComparison.OrdinalIgnoreCase) ? @"\Deleted"
                    : flagMatch.Value.Equals(@"\Flagged", StringComparison.OrdinalIgnoreCase) ? @"\Flagged" : null;
                if (flag is not null)
                {
                    AddFlag(message, flag);
                }
            }
            // Only a session with a mailbox selected gets the new EXISTS count.
            if (selected)
            {
                snapshot = _messages.Snapshot();
                EnsureUids(snapshot);
                await SendLineAsync($"* {snapshot.Length} EXISTS").ConfigureAwait(false);
            }
            // Raised on the session's task before the tagged OK is sent.
            MessageAppended?.Invoke(message);
            await SendTaggedOkAsync(tag, "APPEND completed").ConfigureAwait(false);
        }

        // Removes each message of this session's snapshot flagged \Deleted. Each EXPUNGE line uses
        // the sequence number as it stands after earlier removals: with five messages and the
        // second and fourth deleted, the lines are 2 and then 3 (index 3, plus 1, minus one
        // earlier removal).
        async Task ExpungeAsync(bool report)
        {
            var deleted = snapshot.Where(message => Flags(message).Contains(@"\Deleted")).ToArray();
            var offset = 0;
            foreach (var message in deleted)
            {
                var index = Array.IndexOf(snapshot, message);
                if (report)
                {
                    await SendLineAsync($"* {index + 1 - offset++} EXPUNGE").ConfigureAwait(false);
                }
            }
            // The store, the shared flag sets and listeners are touched only when something was
            // deleted; the UIDs stay in _uids.
            if (deleted.Length != 0)
            {
                _messages.Remove(deleted.Select(message => message.UniqueId));
                lock (_stateLock)
                {
                    foreach (var message in deleted)
                    {
                        _flags.Remove(message.UniqueId);
                    }
                }
                MessagesDeleted?.Invoke();
            }
            // Reloaded even when nothing was deleted, which also takes in messages added since the
            // last snapshot.
            snapshot = _messages.Snapshot();
            EnsureUids(snapshot);
        }

        // Splits the argument at the first space into the set and the item list, so 1:3 (FLAGS
        // UID) gives 1:3 and (FLAGS UID); each matching message gets its own untagged reply before
        // the tagged OK.
        async Task FetchAsync(string tag, string argument, bool byUid)
        {
            var space = argument.IndexOf(' ');
            if (space < 0)
            {
                await SendLineAsync(tag + " BAD Invalid FETCH").ConfigureAwait(false);
                return;
            }
            var set = argument[..space];
            var requested = argument[(space + 1)..].Trim();
            // ResolveSet yields snapshot indexes in snapshot order, not in the order the set lists
            // them.
            foreach (var index in ResolveSet(set, snapshot, byUid))
            {
                // A UID FETCH reply always carries the UID (RFC 3501, 6.4.8).
                await FetchItemAsync(index, byUid ? "UID " + requested : requested).ConfigureAwait(false);
            }
            await SendTaggedOkAsync(tag, (byUid ? "UID " : "") + "FETCH completed").ConfigureAwait(false);
        }

        // Builds one FETCH reply. Items are found by substring search in the requested text, so
        // their order in the reply is fixed by this method, not by the request.
        async Task FetchItemAsync(int index, string requested)
        {
            var message = snapshot[index];
            var items = new List<string>();
            if (requested.Contains("UID", StringComparison.OrdinalIgnoreCase))
            {
                items.Add($"UID {Uid(message)}");
            }
            if (requested.Contains("FLAGS", StringComparison.OrdinalIgnoreCase))
            {
                // The set is shared with other sessions' STORE, so it is read under the lock.
                lock (_stateLock)
                {
                    items.Add("FLAGS (" + string.Join(' ', Flags(message)) + ")");
                }
            }
            if (requested.Contains("RFC822.SIZE", StringComparison.OrdinalIgnoreCase))
            {
                // Measured on the same bytes a full body fetch sends.
                items.Add($"RFC822.SIZE {MessageBytes(message).Length}");
            }
            if (requested.Contains("INTERNALDATE", StringComparison.OrdinalIgnoreCase))
            {
                // IMAP's zone is +hhmm, so the colon that "zzz" writes at position 24 is dropped.
                items.Add("INTERNALDATE \"" + message.ReceivedAt.ToString("dd-MMM-yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture).Remove(24, 1) + "\"");
            }
            // Finds the first body item: BODY[...], BODY.PEEK[...] or RFC822[...] with its
            // section, or a bare RFC822 not followed by .SIZE. Only that first item is answered;
            // without one the reply is a single line.
            var bodyMatch = Regex.Match(requested, @"(?:BODY(?:\.PEEK)?|RFC822)\[(.*?)\]|\bRFC822\b(?!\.SIZE)", RegexOptions.IgnoreCase);
            if (!bodyMatch.Success)
            {
                await SendLineAsync($"* {index + 1} FETCH ({string.Join(' ', items)})").ConfigureAwait(false);
                return;
            }
            // A bare RFC822 has no section group, so it gets the whole message.
            var section = bodyMatch.Groups[1].Success ? bodyMatch.Groups[1].Value : "";
            var bytes = SectionBytes(message, section);
            // Reading a body sets \Seen unless PEEK appears anywhere in the request.
            if (!requested.Contains("PEEK", StringComparison.OrdinalIgnoreCase))
            {
                AddFlag(message, @"\Seen");
            }
            // The item is named RFC822 for a bare RFC822 request and BODY[section] otherwise, so
            // BODY.PEEK[TEXT] is answered as BODY[TEXT].
            var item = bodyMatch.Value.StartsWith("RFC822", StringComparison.OrdinalIgnoreCase) && !bodyMatch.Value.Contains('[') ? "RFC822" : $"BODY[{section}]";
            // The literal length is the byte count of the encoded section and goes in the header
            // line; the bytes follow, then the closing parenthesis and line ending.
            await SendBytesAsync(Encoding.UTF8.GetBytes($"* {index + 1} FETCH ({string.Join(' ', items)}{(items.Count > 0 ? " " : "")}{item} {{{bytes.Length}}}\r\n")).ConfigureAwait(false);
            await SendBytesAsync(bytes).ConfigureAwait(false);
            await SendBytesAsync(Encoding.ASCII.GetBytes(")\r\n")).ConfigureAwait(false);
        }

        // Parses set, action and flag list, as in 2:4 +FLAGS.SILENT (\Deleted). FLAGS replaces the
        // set, +FLAGS adds, -FLAGS removes, and .SILENT suppresses the untagged FETCH replies.
        async Task StoreAsync(string tag, string argument, bool byUid)
        {
            var parts = argument.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                await SendLineAsync(tag + " BAD Invalid STORE").ConfigureAwait(false);
                return;
            }
            var command = parts[1].ToUpperInvariant();
            var silent = command.EndsWith(".SILENT", StringComparison.Ordinal);
            var add = command.StartsWith('+');
            var remove = command.StartsWith('-');
            // Only \Seen, \Deleted and \Flagged in exactly that case are kept; with none left,
            // FLAGS still clears the set while +FLAGS and -FLAGS change nothing.
            var requested = Regex.Matches(parts[2], @"\\[A-Za-z]+").Select(match => match.Value)
                .Where(flag => flag is @"\Seen" or @"\Deleted" or @"\Flagged").ToArray();
            foreach (var index in ResolveSet(parts[0], snapshot, byUid))
            {
                var message = snapshot[index];
                var flags = Flags(message);
                // Changed under the shared lock because other sessions may read or change the same
                // set.
                lock (_stateLock)
                {
                    if (!add && !remove)
                    {
                        flags.Clear();
                    }
                    foreach (var flag in requested)
                    {
                        if (remove)
                        {
                            flags.Remove(flag);
                        }
                        else
                        {
                            flags.Add(flag);
                        }
                    }
                    // The whole set is saved to the store after each message, so the stored state
                    // follows every STORE.
                    _messages.SaveImapFlags(snapshot[index].UniqueId, flags);
                }
                if (!silent)
                {
                    // The reply carries the UID for both STORE and UID STORE.
                    await SendLineAsync($"* {index + 1} FETCH (FLAGS ({string.Join(' ', flags)}) UID {Uid(snapshot[index])})").ConfigureAwait(false);
                }
            }
            await SendTaggedOkAsync(tag, (byUid ? "UID " : "") + "STORE completed").ConfigureAwait(false);
        }

        // Only the keywords SEEN, UNSEEN, DELETED and UNDELETED filter, found by substring in the
        // upper-cased argument; other criteria do not narrow the result, so ALL returns every
        // message. UNSEEN UNDELETED keeps messages having neither \Seen nor \Deleted.
        async Task SearchAsync(string tag, string argument, bool byUid)
        {
            var upper = argument.ToUpperInvariant();
            var results = new List<string>();
            for (var index = 0; index < snapshot.Length; index++)
            {
                var flags = Flags(snapshot[index]);
                if (upper.Contains("UNSEEN") && flags.Contains(@"\Seen"))
                {
                    continue;
                }
                // SEEN is also a substring of UNSEEN, so the extra check stops UNSEEN from also
                // demanding \Seen.
                if (upper.Contains("SEEN") && !upper.Contains("UNSEEN") && !flags.Contains(@"\Seen"))
                {
                    continue;
                }
                // The same holds for DELETED inside UNDELETED.
                if (upper.Contains("DELETED") && !upper.Contains("UNDELETED") && !flags.Contains(@"\Deleted"))
                {
                    continue;
                }
                if (upper.Contains("UNDELETED") && flags.Contains(@"\Deleted"))
                {
                    continue;
                }
                // Reports UIDs for UID SEARCH and sequence numbers (index + 1) otherwise; checked
                // throws instead of wrapping past uint.MaxValue.
                results.Add((byUid ? Uid(snapshot[index]) : checked((uint)index + 1)).ToString(CultureInfo.InvariantCulture));
            }
            // An empty result is sent as a bare * SEARCH line.
            await SendLineAsync("* SEARCH" + (results.Count > 0 ? " " + string.Join(' ', results) : "")).ConfigureAwait(false);
            await SendTaggedOkAsync(tag, (byUid ? "UID " : "") + "SEARCH completed").ConfigureAwait(false);
        }

        // Wraps the current stream in an SslStream as the server and marks the session secure only
        // once the handshake succeeds.
        async Task NegotiateTlsAsync()
        {
            var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
            // Assigned before the handshake so the finally block in HandleAsync disposes the
            // SslStream even when the handshake fails.
            stream = ssl;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // A handshake not finished within 30 seconds, or a server stop, is cancelled, and the
            // resulting exception ends the session.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate
            }, timeout.Token).ConfigureAwait(false);
            secure = true;
        }

        // Reads one line ending in CRLF and returns it without the CRLF. A client silent for 30
        // minutes, or a server stop, cancels the read and the session ends.
        async Task<string?> ReadCommandLineAsync()
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(TimeSpan.FromMinutes(30));
            var bytes = new List<byte>();
            // One byte per read so nothing past the line is consumed: APPEND literal data or a TLS
            // handshake may follow right after it on the same stream.
            var buffer = new byte[1];
            while (await stream.ReadAsync(buffer, timeout.Token) != 0)
            {
                bytes.Add(buffer[0]);
                if (bytes.Count >= 2 && bytes[^2] == '\r' && bytes[^1] == '\n')
                {
                    return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 2);
                }
                // More than 8192 bytes without a line end gets BAD, and the null result then
                // closes the session.
                if (bytes.Count > 8192)
                {
                    await SendLineAsync("* BAD Command too long").ConfigureAwait(false);
                    return null;
                }
            }
            return null;
        }

        // Reads a literal of exactly length bytes plus the CRLF ending the command line after it.
        // With keep false the bytes are discarded and an empty array marks success; null means the
        // stream ended or the two trailing bytes were not CRLF, and the caller then sends no
        // tagged reply.
        async Task<byte[]?> ReadLiteralAsync(long length, bool keep)
        {
            // The cast holds because a kept literal was already checked to be at most
            // int.MaxValue.
            var result = keep ? new byte[(int)length] : null;
            var buffer = new byte[8192];
            var remaining = length;
            var offset = 0;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // Five minutes for the whole literal, not for each read.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            while (remaining > 0)
            {
                // At most one buffer per read and never past the literal, so the bytes after it
                // stay in the stream.
                var wanted = (int)Math.Min(buffer.Length, remaining);
                var read = await stream.ReadAsync(buffer.AsMemory(0, wanted), timeout.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }
                if (result is not null)
                {
                    Buffer.BlockCopy(buffer, 0, result, offset, read);
                }
                offset += read;
                remaining -= read;
            }
            var ending = new byte[2];
            var endingRead = 0;
            while (endingRead < ending.Length)
            {
                var read = await stream.ReadAsync(ending.AsMemory(endingRead), timeout.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }
                endingRead += read;
            }
            return ending[0] == '\r' && ending[1] == '\n' ? result ?? [] : null;
        }

        async Task SendLineAsync(string value) => await SendBytesAsync(Encoding.UTF8.GetBytes(value + "\r\n")).ConfigureAwait(false);
        async Task SendTaggedOkAsync(string tag, string value) => await SendLineAsync(tag + " OK " + value).ConfigureAwait(false);
        async Task SendTaggedNoAsync(string tag, string value) => await SendLineAsync(tag + " NO " + value).ConfigureAwait(false);

        // Each write gets its own 30-second limit, linked to the server stop.
        async Task SendBytesAsync(byte[] value)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await stream.WriteAsync(value, timeout.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gives a UID and flag set to each message in the snapshot that has none yet. State saved in
    /// the store is taken over; other messages get _nextUid. Messages already known are left as
    /// they are, so repeated calls keep UIDs stable.
    /// </summary>
    private void EnsureUids(IEnumerable<ReceivedMessage> snapshot)
    {
        lock (_stateLock)
        {
            var storedStates = new Dictionary<string, (uint Uid, string[] Flags)?>(StringComparer.Ordinal);
            foreach (var message in snapshot)
            {
                if (!_uids.ContainsKey(message.UniqueId))
                {
                    // Stored state is read only for unknown messages; a null result means the
                    // store holds nothing for that message.
                    storedStates[message.UniqueId] = _messages.LoadImapState(message.UniqueId);
                }
            }
            // Messages with stored state are taken first, so a UID handed out to one without it
            // cannot equal a stored UID still to be loaded.
            foreach (var message in snapshot.OrderBy(message =>
                storedStates.TryGetValue(message.UniqueId, out var state) && state is null))
            {
                // Known messages have no entry in storedStates, so they must be skipped before the
                // lookup below.
                if (!_uids.ContainsKey(message.UniqueId))
                {
                    var stored = storedStates[message.UniqueId];
                    // Example: with _nextUid at 7, a stored message with UID 7 and a new one, the
                    // ordering handles the stored message first and raises _nextUid to 8, so the
                    // new message gets 8 rather than a second 7.
                    var uid = stored?.Uid ?? _nextUid;
                    _uids[message.UniqueId] = uid;
                    _flags[message.UniqueId] = stored is null
                        ? []
                        : new HashSet<string>(stored.Value.Flags, StringComparer.Ordinal);
                    // Raises _nextUid past the UID just given but stops at uint.MaxValue instead
                    // of wrapping to 0.
                    _nextUid = Math.Max(_nextUid, uid == uint.MaxValue ? uint.MaxValue : uid + 1);
                }
            }
        }
    }

    /// <summary>
    /// Needs EnsureUids to have covered the message; otherwise the dictionary lookup throws
    /// KeyNotFoundException.
    /// </summary>
    private uint Uid(ReceivedMessage message)
    {
        lock (_stateLock)
        {
            return _uids[message.UniqueId];
        }
    }

    private uint NextUid()
    {
        lock (_stateLock)
        {
            return _nextUid;
        }
    }

    /// <summary>
    /// Returns the live set and creates an empty one for an unknown message; the set is shared
    /// between sessions, which is why STORE and FETCH work on it under _stateLock.
    /// </summary>
    private HashSet<string> Flags(ReceivedMessage message)
    {
        lock (_stateLock)
        {
            if (!_flags.TryGetValue(message.UniqueId, out var flags))
            {
                _flags[message.UniqueId] = flags = [];
            }
            return flags;
        }
    }

    /// <summary>
    /// Adds one flag and saves the full set to the store; used for flags given to APPEND and for
    /// \Seen on a body fetch.
    /// </summary>
    private void AddFlag(ReceivedMessage message, string flag)
    {
        lock (_stateLock)
        {
            var flags = Flags(message);
            flags.Add(flag);
            _messages.SaveImapFlags(message.UniqueId, flags);
        }
    }

    /// <summary>
    /// Turns a set such as 3:1,5,* into snapshot indexes, with bounds read as UIDs when byUid is
    /// set and as sequence numbers otherwise. With five messages, 3:1,* gives ranges 1 to 3 and 5
    /// to 5, yielding indexes 0, 1, 2 and 4. Runs lazily as the caller iterates.
    /// </summary>
    private IEnumerable<int> ResolveSet(string set, ReceivedMessage[] snapshot, bool byUid)
    {
        // * stands for the highest UID in the snapshot, or for the message count with sequence
        // numbers; with an empty snapshot it is 0.
        var maximum = byUid && snapshot.Length > 0
            ? snapshot.Max(message => Uid(message))
            : (uint)snapshot.Length;
        var ranges = new List<(uint Start, uint End)>();
        foreach (var part in set.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split(':', 2);
            var start = ParseSetNumber(bounds[0], maximum);
            var end = bounds.Length == 2 ? ParseSetNumber(bounds[1], maximum) : start;
            // Reversed ranges such as 4:2 are swapped.
            if (start > end)
            {
                (start, end) = (end, start);
            }
            // A range whose lower bound is 0, including any part that is not a number, is left
            // out.
            if (start > 0)
            {
                ranges.Add((start, end));
            }
        }
        for (var index = 0; index < snapshot.Length; index++)
        {
            var id = byUid ? Uid(snapshot[index]) : (uint)index + 1;
            if (ranges.Any(range => id >= range.Start && id <= range.End))
            {
                yield return index;
            }
        }
    }

    private static uint ParseSetNumber(string value, uint maximum)
    {
        return value == "*" ? maximum : uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    /// <summary>
    /// Normalises line endings to CRLF and ends the message with exactly one CRLF, so RFC822.SIZE
    /// and a full body fetch agree.
    /// </summary>
    private static byte[] MessageBytes(ReceivedMessage message)
    {
        return Encoding.UTF8.GetBytes(message.RawMessage.ReplaceLineEndings("\r\n").TrimEnd('\r', '\n') + "\r\n");
    }

    /// <summary>
    /// Picks a section of the message text. Any section containing HEADER returns the header block
    /// plus a blank line; TEXT returns what follows the first blank line, or nothing without one;
    /// any other section, empty included, returns the whole message. For Subject: x, a blank line
    /// and Hi, HEADER gives the first line and a blank line and TEXT gives Hi with its CRLF.
    /// </summary>
    private static byte[] SectionBytes(ReceivedMessage message, string section)
    {
        var text = Encoding.UTF8.GetString(MessageBytes(message));
        var separator = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (section.Contains("HEADER", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetBytes((separator >= 0 ? text[..separator] : text.TrimEnd()) + "\r\n\r\n");
        }
        if (section.Equals("TEXT", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetBytes(separator >= 0 ? text[(separator + 4)..] : "");
        }
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Decodes the PLAIN response and checks the last two NUL-separated fields as user name and
    /// password; the first field is not checked. Bad base64 counts as a failed login. Example: NUL
    /// user NUL pass splits into an empty field, user and pass.
    /// </summary>
    private static bool ValidatePlain(string base64, AppSettings settings)
    {
        try
        {
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Split('\0');
            return parts.Length >= 3 && settings.MatchesImapCredentials(parts[^2], parts[^1]);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits a line into tag, upper-cased command and trimmed argument; a1 uid fetch 1 (FLAGS)
    /// gives a1, UID and fetch 1 (FLAGS). A line with no space, or starting with one, has no tag
    /// and fails.
    /// </summary>
    private static bool TryParseCommand(string line, out string tag, out string command, out string argument)
    {
        tag = command = argument = "";
        var first = line.IndexOf(' ');
        if (first <= 0)
        {
            return false;
        }
        tag = line[..first];
        // Extra spaces between tag and command are skipped.
        var rest = line[(first + 1)..].TrimStart();
        var second = rest.IndexOf(' ');
        command = (second < 0 ? rest : rest[..second]).ToUpperInvariant();
        argument = second < 0 ? "" : rest[(second + 1)..].Trim();
        return command.Length > 0;
    }

    /// <summary>
    /// Splits LOGIN arguments on whitespace, taking a double-quoted string as one argument even
    /// when it holds spaces.
    /// </summary>
    private static List<string> ParseArguments(string value)
    {
        var result = new List<string>();
        var index = 0;
        while (index < value.Length)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index]))
            {
                index++;
            }
            if (index >= value.Length)
            {
                break;
            }
            var quoted = value[index] == '"';
            if (quoted)
            {
                index++;
            }
            var builder = new StringBuilder();
            while (index < value.Length)
            {
                var character = value[index++];
                // Inside quotes a backslash adds the next character as is, so an escaped quote
                // ends up in the value instead of ending the string.
                if (quoted && character == '\\' && index < value.Length)
                {
                    builder.Append(value[index++]);
                    continue;
                }
                if (quoted ? character == '"' : char.IsWhiteSpace(character))
                {
                    break;
                }
                builder.Append(character);
            }
            result.Add(builder.ToString());
        }
        return result;
    }

    /// <summary>
    /// Builds the capability list for the current state; login mechanisms, STARTTLS and
    /// LOGINDISABLED appear only before login. Example: TLS required, STARTTLS enabled and a plain
    /// connection give IMAP4rev1 LITERAL+ NAMESPACE ID STARTTLS LOGINDISABLED.
    /// </summary>
    private static string Capabilities(AppSettings settings, bool secure, bool authenticated)
    {
        var list = new List<string> { "IMAP4rev1", "LITERAL+", "NAMESPACE", "ID" };
        if (!authenticated && (!settings.ImapRequireTls || secure))
        {
            list.Add("AUTH=PLAIN");
        }
        if (!authenticated && settings.ImapStartTls && !secure)
        {
            list.Add("STARTTLS");
        }
        if (!authenticated && settings.ImapRequireTls && !secure)
        {
            list.Add("LOGINDISABLED");
        }
        return string.Join(' ', list);
    }

    /// <summary>
    /// Trims whitespace and then quotes, so INBOX, inbox and "Inbox" all match.
    /// </summary>
    private static bool IsInbox(string value) => value.Trim().Trim('"').Equals("INBOX", StringComparison.OrdinalIgnoreCase);
}
