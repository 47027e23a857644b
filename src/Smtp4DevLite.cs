/*
 * Builds message records from raw mail text, tracks per-connection session details, and coalesces
 * new-mail notifications. Create and CreateFromRaw decode the subject and recipients up front, but
 * a ReceivedMessage's Headers, Bodies and Body reparse RawMessage through MailParser on every
 * access. ParseBodies relies on MimeKit and turns inline cid images into data URIs, while
 * ParseHeaders unfolds header lines by hand. MailNotificationBatcher shares one window timestamp
 * and pending count between Add, which callers invoke per arrival, and Flush, which callers invoke
 * on a timer after NextTickMilliseconds.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Smtp4DevLite;

internal sealed record ReceivedMessage(DateTime ReceivedAt, string From, IReadOnlyList<string> Recipients, string Subject, string RawMessage)
{
    public string UniqueId { get; init; } = Guid.NewGuid().ToString("N");
    public string ToDisplay => string.Join(", ", Recipients);
    /// <summary>
    /// Nothing is cached, so each read parses the raw text again.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers => MailParser.ParseHeaders(RawMessage);
    public MessageBodies Bodies => MailParser.ParseBodies(RawMessage);
    /// <summary>
    /// Prefers the plain-text body, then the HTML body with inlined images, then an empty string.
    /// </summary>
    public string Body => Bodies.Text ?? Bodies.Html ?? string.Empty;
}

internal sealed class SmtpSession
{
    public string UniqueId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime StartedAt { get; init; } = DateTime.Now;
    public string Client { get; init; } = string.Empty;
    public List<string> Log { get; } = new();
    public bool Secure { get; set; }
    public int MessageCount { get; set; }
}

internal static partial class MailParser
{
    /// <summary>
    /// Registers the code-page encodings so that Encoding.GetEncoding in DecodeHeader can resolve
    /// non-Unicode charsets named in encoded words.
    /// </summary>
    static MailParser() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static MessageBodies ParseBodies(string raw)
    {
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));
            using var message = MimeMessage.Load(stream);
            var html = message.HtmlBody;
            if (html is not null)
            {
                // Keys are Content-ID values as MimeKit reports them; TryAdd keeps the first part
                // when two parts share an id.
                var images = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var part in message.BodyParts.OfType<MimePart>())
                    if (!part.IsAttachment && !string.IsNullOrEmpty(part.ContentId) && part.Content is not null
                        && part.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase))
                    {
                        using var image = new MemoryStream();
                        part.Content.DecodeTo(image);
                        images.TryAdd(part.ContentId, $"data:{part.ContentType.MimeType};base64,{Convert.ToBase64String(image.ToArray())}");
                    }
                // References may be HTML-entity encoded and percent-encoded, so both are undone
                // before lookup; for example cid:logo%40host matches id logo@host. Unknown ids are
                // left as written.
                html = CidReferenceRegex().Replace(html, match => images.TryGetValue(Uri.UnescapeDataString(WebUtility.HtmlDecode(match.Groups[1].Value)), out var dataUri) ? dataUri : match.Value);
            }

            return new MessageBodies(message.TextBody, html);
        }
        catch (Exception exception) when (exception is FormatException or IOException)
            { return new MessageBodies(UiText.Get("本文を解析できませんでした。「詳細」の元のメッセージを確認してください。"), null); }
    }

    public static ReceivedMessage Create(string from, IReadOnlyList<string> recipients, string raw)
        => Create(from, recipients, raw, DateTime.Now);

    public static ReceivedMessage Create(string from, IReadOnlyList<string> recipients, string raw, DateTime receivedAt)
    {
        // The Subject lookup is case-insensitive and folded lines are already joined; a message
        // without Subject gets a placeholder text.
        var decodedSubject = ParseHeaders(raw).TryGetValue("Subject", out var subject) ? DecodeHeader(subject) : UiText.Get("(件名なし)");
        // Recipients are copied so later changes to the caller's list do not reach the record.
        return new(receivedAt, from, recipients.ToArray(), decodedSubject, raw);
    }

    public static ReceivedMessage CreateFromRaw(string raw, DateTime receivedAt)
    {
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));
            using var message = MimeMessage.Load(stream);
            // The Sender header wins, then the first From mailbox, else an empty string.
            var sender = message.Sender?.Address ?? message.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
            // To, Cc and Bcc are merged and deduplicated ignoring case, keeping the first
            // spelling.
            var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(mailbox => mailbox.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return Create(sender, recipients, raw, receivedAt);
        }
        catch (Exception exception) when (exception is FormatException or IOException)
            { return Create(string.Empty, [], raw, receivedAt); }
    }

    public static IReadOnlyDictionary<string, string> ParseHeaders(string raw)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The header block ends at the first blank line; without one the whole text is treated as
        // headers. Only CRLF line endings are recognized.
        var end = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var header = end >= 0 ? raw[..end] : raw;
        string? currentName = null;
        foreach (var rawLine in header.Split("\r\n"))
        {
            // Continuation lines join the previous header with one space; indented lines before
            // any header are dropped.
            if ((rawLine.StartsWith(' ') || rawLine.StartsWith('\t')) && currentName is not null)
            {
                headers[currentName] += " " + rawLine.Trim();
                continue;
            }

            var separator = rawLine.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped.
            if (separator <= 0)
                continue;

            currentName = rawLine[..separator].Trim();
            var value = rawLine[(separator + 1)..].Trim();
            // Repeated headers such as several Received lines are joined with ", " under one key.
            headers[currentName] = headers.TryGetValue(currentName, out var previous) ? previous + ", " + value : value;
        }

        return headers;
    }

    /// <summary>
    /// Captures the id after cid: up to whitespace, a quote, an angle bracket or a closing
    /// parenthesis.
    /// </summary>
    [GeneratedRegex(@"cid:([^\s""'<>\)]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CidReferenceRegex();

    /// <summary>
    /// Matches an encoded word charset, B or Q, text; whitespace after it is consumed only when
    /// another encoded word follows, so adjacent words decode without a gap between them.
    /// </summary>
    [GeneratedRegex(@"=\?([^?]+)\?([bqBQ])\?([^?]+)\?=(?:\s+(?==\?[^?]+\?[bqBQ]\?[^?]+\?=))?")]
    private static partial Regex EncodedWordRegex();

    private static byte[] DecodeQuotedPrintable(string value)
    {
        using var output = new MemoryStream();
        for (var i = 0; i < value.Length; i++)
        {
            // An equals sign needs two more characters: =CRLF is a soft line break and is dropped,
            // and a hex pair becomes one byte, so =C3=A9 yields bytes C3 and A9.
            if (value[i] == '=' && i + 2 < value.Length)
            {
                if (value[i + 1] == '\r' && value[i + 2] == '\n') { i += 2; continue; }
                if (byte.TryParse(value.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var b)) { output.WriteByte(b); i += 2; continue; }
            }
            // Other characters are written as their low eight bits.
            output.WriteByte((byte)value[i]);
        }
        return output.ToArray();
    }

    private static string DecodeHeader(string value) => EncodedWordRegex().Replace(value, match =>
    {
        try
        {
            var charset = Encoding.GetEncoding(match.Groups[1].Value);
            // In Q encoding an underscore stands for a space, so it is replaced before hex
            // decoding.
            var data = match.Groups[2].Value.Equals("B", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(match.Groups[3].Value)
                : DecodeQuotedPrintable(match.Groups[3].Value.Replace('_', ' '));
            return charset.GetString(data);
        }
        catch { return match.Value; }
    });
}

internal sealed record MessageBodies(string? Text, string? Html);

internal sealed record MailNotificationBatch(long Count, string Subject, string From);

/// <summary>Coalesces rapid arrivals into one notification per window. The first arrival is returned immediately;
/// later arrivals update a pending summary that is released once the window has elapsed.</summary>
internal sealed class MailNotificationBatcher(Func<TimeSpan> readDuration, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Null means no window is open; otherwise a timestamp from the clock.
    /// </summary>
    private long? _windowStarted;
    private long _pendingCount;
    private string _latestSubject = "", _latestFrom = "";

    internal TimeSpan Duration { get; private set; }

    /// <summary>
    /// Milliseconds until the window ends, rounded up and at least 1 so a timer never gets zero or
    /// a negative delay; with Duration 5 s and 3.2 s elapsed it gives 1800.
    /// </summary>
    internal int? NextTickMilliseconds =>
        _windowStarted is { } started
            ? (int)Math.Clamp(Math.Ceiling((Duration - _clock.GetElapsedTime(started)).TotalMilliseconds), 1, int.MaxValue)
            : null;

    internal MailNotificationBatch? Add(string subject, string from)
    {
        // An expired window with nothing pending is closed, so this arrival is reported at once as
        // a new first.
        if (_windowStarted is { } started && _pendingCount == 0 && _clock.GetElapsedTime(started) >= Duration)
            Reset();
        if (_windowStarted is null)
        {
            StartWindow();
            return new(1, subject, from);
        }

        // Later arrivals only count up and keep the newest subject and sender; Flush releases them
        // if the window has already run out.
        _pendingCount++;
        _latestSubject = subject;
        _latestFrom = from;
        return Flush();
    }

    internal MailNotificationBatch? Flush()
    {
        if (_windowStarted is not { } started || _clock.GetElapsedTime(started) < Duration)
            return null;
        if (_pendingCount == 0)
        {
            Reset();
            return null;
        }

        // Releasing a batch opens a fresh window at once, so arrivals right after it are still
        // coalesced.
        var batch = new MailNotificationBatch(_pendingCount, _latestSubject, _latestFrom);
        _pendingCount = 0;
        _latestSubject = _latestFrom = "";
        StartWindow();
        return batch;
    }

    internal void Reset() { _windowStarted = null; _pendingCount = 0; _latestSubject = _latestFrom = ""; }
    private void StartWindow()
    {
        // The duration is read again at each window start; zero or negative values fall back to 5
        // seconds.
        Duration = readDuration();
        if (Duration <= TimeSpan.Zero) Duration = TimeSpan.FromSeconds(5);
        _windowStarted = _clock.GetTimestamp();
    }
}
