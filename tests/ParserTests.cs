/*
 * Checks the mail parser, UI text lookup and notification batcher with fixed inputs and no server.
 * MailParser gets raw message text, and its subject, headers, bodies, sender and recipients are
 * compared with exact values. The batcher runs on ManualClock, so time moves only when a test sets
 * Now.
 */
using System.Globalization;
using System.Text;

namespace Smtp4DevLite.Tests;

public class ParserTests
{
    [Fact]
    public void SubjectsDecodeEncodedWordsAndHeadersUnfold()
    {
        var raw = "Subject: =?UTF-8?B?44GT44KT44Gr44Gh44Gv?= and =?ISO-8859-1?Q?caf=E9_au_lait?=\r\n" +
                  "Received: a\r\nReceived: b\r\nX-Long: first\r\n\tsecond\r\n\r\nbody\r\n";
        var message = MailParser.Create("a@example.com", ["b@example.com"], raw);
        Assert.Equal("こんにちは and café au lait", message.Subject);
        // Repeated headers are joined with ', ' and looked up without regard to case. The folded
        // X-Long value unfolds into a single space.
        Assert.Equal("a, b", message.Headers["received"]);
        Assert.Equal("first second", message.Headers["X-Long"]);
        Assert.Equal("(no subject)", MailParser.Create("", [], "X: y\r\n\r\n").Subject);
        // An encoded word with an unknown charset is left as written.
        Assert.Equal("=?bogus?B?AAAA?=", MailParser.Create("", [], "Subject: =?bogus?B?AAAA?=\r\n\r\n").Subject);
        // The folding whitespace between two adjacent encoded words is dropped, so the two parts
        // join with no space.
        Assert.Equal("これは折り返し", MailParser.Create("", [], "Subject: =?utf-8?b?44GT44KM44Gv?=\r\n =?utf-8?b?5oqY44KK6L+U44GX?=\r\n\r\n").Subject);
    }

    [Fact]
    public void HtmlBodyGetsInlineImagesAsDataUris()
    {
        var raw = "Content-Type: multipart/related; boundary=b\r\n\r\n--b\r\nContent-Type: text/html\r\n\r\n" +
                  "<img src=\"cid:logo%40here\"><img src=\"cid:missing\">\r\n--b\r\nContent-Type: image/png\r\n" +
                  "Content-ID: <logo@here>\r\nContent-Transfer-Encoding: base64\r\n\r\niVBORw==\r\n--b--\r\n";
        var bodies = MailParser.ParseBodies(raw);
        // cid:logo%40here is URL-decoded to match Content-ID <logo@here> and replaced by a data
        // URI built from the part's type and base64 text. cid:missing matches no part and stays as
        // it is.
        Assert.Equal("<img src=\"data:image/png;base64,iVBORw==\"><img src=\"cid:missing\">", bodies.Html!.Trim());
        Assert.Null(bodies.Text);
    }

    [Fact]
    public void RawMessagesGiveTheirSenderAndDistinctRecipients()
    {
        var message = MailParser.CreateFromRaw("From: a@example.com\r\nTo: B@example.com, c@example.com\r\nCc: b@example.com\r\n\r\nx\r\n", DateTime.Now);
        Assert.Equal("a@example.com", message.From);
        Assert.Equal(["B@example.com", "c@example.com"], message.Recipients);
    }

    [Fact]
    public void EnglishTextComesFromTheTranslationFileByFormatString()
    {
        Assert.Equal(UiLanguage.Japanese, UiText.ResolveLanguage(UiLanguage.Default, new CultureInfo("ja-JP")));
        // A Chinese setting with a French culture resolves to English, while an explicit Japanese
        // setting wins over en-US.
        Assert.Equal(UiLanguage.English, UiText.ResolveLanguage(UiLanguage.Chinese, new CultureInfo("fr-FR")));
        Assert.Equal(UiLanguage.Japanese, UiText.ResolveLanguage(UiLanguage.Japanese, new CultureInfo("en-US")));
        var size = 1234;
        // The Japanese format string is the lookup key, and the translation is filled with the
        // same argument and format.
        Assert.Equal($"Decoded size: {size:N0} bytes", UiText.Format($"デコード後のサイズ: {size:N0} バイト"));
        Assert.Equal("未翻訳", UiText.Get("未翻訳"));
    }

    [Fact]
    public void NotificationsAreReleasedOncePerWindow()
    {
        var clock = new ManualClock();
        var batcher = new MailNotificationBatcher(() => TimeSpan.FromSeconds(2), clock);
        Assert.Equal(new MailNotificationBatch(1, "a", "x"), batcher.Add("a", "x"));
        Assert.Null(batcher.Add("b", "y"));
        Assert.Null(batcher.Add("c", "z"));
        // TimestampFrequency is 1000, so Now counts milliseconds. At 1500 the 2-second window that
        // opened at 0 has 500 ms left.
        clock.Now = 1500;
        Assert.Equal(500, batcher.NextTickMilliseconds);
        Assert.Null(batcher.Flush());
        clock.Now = 2000;
        // The held b and c are released together as count 2, carrying the latest subject and
        // sender.
        Assert.Equal(new MailNotificationBatch(2, "c", "z"), batcher.Flush());
        clock.Now = 4500;
        // At 4500 the window after the release at 2000 has ended, so d goes out at once.
        Assert.Equal(new MailNotificationBatch(1, "d", "w"), batcher.Add("d", "w"));
        var fallback = new MailNotificationBatcher(() => TimeSpan.Zero, clock);
        fallback.Add("e", "v");
        // A zero duration from the provider falls back to 5 seconds.
        Assert.Equal(TimeSpan.FromSeconds(5), fallback.Duration);
    }

    private sealed class ManualClock : TimeProvider
    {
        public long Now;
        public override long GetTimestamp() => Now;
        public override long TimestampFrequency => 1000;
    }
}
