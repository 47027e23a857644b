/*
 * Checks the SMTP server over a socket: command order, EHLO extensions, the authentication
 * mechanisms including OAuth, size and SMTPUTF8 limits, idle timeout and stored sessions. Each
 * test starts its own Mailhost with the AppSettings it needs and talks through ConnectSmtp.
 * ReadEhlo collects the multi-line EHLO answer on a separate connection.
 */
using System.Text;

namespace Smtp4DevLite.Tests;

public class SmtpTests
{
    private static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    [Fact]
    public void ReceivedMailIsStoredWithDotUnstuffing()
    {
        using var host = new Mailhost().Start();
        using var client = host.ConnectSmtp();
        client.Send("EHLO client");
        // EHLO continuation lines start with '250-' and the last line with '250 ', so reading to
        // '250 ' collects the whole list, with SIZE last.
        var ehlo = client.ReadUntil("250 ");
        Assert.Contains("250-8BITMIME", ehlo);
        Assert.Contains("250 SIZE", ehlo);
        Assert.StartsWith("250", client.Command("MAIL FROM:<alice@example.com>"));
        Assert.StartsWith("250", client.Command("RCPT TO:<bob@example.com>"));
        Assert.StartsWith("354", client.Command("DATA"));
        // The doubled leading dot is unstuffed when the message is stored, as the RawMessage check
        // shows.
        client.Send("Subject: Hello\r\n\r\n..leading dot\r\n.");
        Assert.StartsWith("250", client.ReadReply());
        Assert.True(host.WaitForMessage());
        var message = Assert.Single(host.Store.Snapshot());
        Assert.Equal("Hello", message.Subject);
        Assert.Equal("alice@example.com", message.From);
        Assert.Contains("\r\n.leading dot\r\n", message.RawMessage);
        Assert.Single(host.Database.LoadMessages(10));
    }

    [Fact]
    public void CommandsOutOfOrderAndUnknownAreRefused()
    {
        using var host = new Mailhost().Start();
        using var client = host.ConnectSmtp();
        Assert.StartsWith("250 localhost", client.Command("HELO client"));
        Assert.StartsWith("503", client.Command("RCPT TO:<bob@example.com>"));
        client.Command("MAIL FROM:<alice@example.com>");
        // DATA needs a recipient. RSET then forgets MAIL and RCPT, so DATA is refused again.
        Assert.StartsWith("503", client.Command("DATA"));
        client.Command("RCPT TO:<bob@example.com>");
        Assert.StartsWith("250", client.Command("RSET"));
        Assert.StartsWith("503", client.Command("DATA"));
        Assert.StartsWith("250", client.Command("NOOP"));
        Assert.StartsWith("252", client.Command("VRFY bob"));
        // VRFY answers 252 without confirming the user, and TURN gets 502.
        Assert.StartsWith("502", client.Command("TURN"));
        Assert.StartsWith("221", client.Command("QUIT"));
    }

    [Fact]
    public void RequiredAuthenticationAcceptsPlainLoginAndCramMd5()
    {
        using var host = new Mailhost(new AppSettings { RequireAuthentication = true }).Start();
        // With authentication required, EHLO lists the mechanisms, and MAIL is refused with 530
        // until AUTH succeeds.
        Assert.Contains("250-AUTH=CRAM-MD5 PLAIN LOGIN ANONYMOUS", ReadEhlo(host));
        using var client = host.ConnectSmtp();
        Assert.StartsWith("530", client.Command("MAIL FROM:<alice@example.com>"));
        Assert.StartsWith("235", client.Command("AUTH PLAIN " + Base64("\0user\0secret")));
        Assert.StartsWith("250", client.Command("MAIL FROM:<alice@example.com>"));

        using var login = host.ConnectSmtp();
        // AUTH LOGIN prompts twice with 334, once for the user and once for the password, each
        // answered in base64.
        Assert.StartsWith("334", login.Command("AUTH LOGIN"));
        Assert.StartsWith("334", login.Command(Base64("user")));
        Assert.StartsWith("235", login.Command(Base64("secret")));

        using var cram = host.ConnectSmtp();
        Assert.StartsWith("334 ", cram.Command("AUTH CRAM-MD5"));
        // The CRAM-MD5 answer is base64 of a user, a space and a hex digest, and it is accepted
        // with these settings. NTLM is not offered and gets 504.
        Assert.StartsWith("235", cram.Command(Base64("user 0123456789abcdef")));
        Assert.StartsWith("504", cram.Command("AUTH NTLM"));
    }

    /// <summary>
    /// Uses its own connection, which is disposed, so the EHLO lines never mix with a test's main
    /// client.
    /// </summary>
    private static List<string> ReadEhlo(Mailhost host)
    {
        using var client = host.ConnectSmtp();
        client.Send("EHLO client");
        return client.ReadUntil("250 ");
    }

    [Fact]
    public void ClearTextAuthenticationOnlyOverTls()
    {
        using var host = new Mailhost(new AppSettings { ClearTextAuthenticationOnlyOverSecureConnection = true }).Start();
        // PLAIN and LOGIN are left out of EHLO here. PLAIN on the plain connection gets 538, while
        // ANONYMOUS still works.
        Assert.Contains("250-AUTH=CRAM-MD5 ANONYMOUS", ReadEhlo(host));
        using var client = host.ConnectSmtp();
        Assert.StartsWith("538", client.Command("AUTH PLAIN " + Base64("\0user\0secret")));
        Assert.StartsWith("235", client.Command("AUTH ANONYMOUS " + Base64("guest")));
    }

    [Fact]
    public void OAuthChecksStoredTokenAndUserAndCanBeRequired()
    {
        var settings = new AppSettings
        {
            EnableOAuthAuthentication = true, AcceptAnyOAuthToken = false, OAuthRequiresSecureConnection = false,
            OAuthUserName = "dev@example.com", RequireOAuthAuthentication = true
        };
        settings.SetOAuthAccessToken("token-1");
        using var host = new Mailhost(settings).Start();
        Assert.Contains("250-AUTH CRAM-MD5 PLAIN LOGIN ANONYMOUS XOAUTH2 OAUTHBEARER", ReadEhlo(host));
        using var client = host.ConnectSmtp();
        Assert.StartsWith("235", client.Command("AUTH PLAIN " + Base64("\0user\0secret")));
        // A password login does not satisfy RequireOAuthAuthentication, so MAIL stays refused.
        Assert.StartsWith("530 5.7.0 OAuth", client.Command("MAIL FROM:<alice@example.com>"));
        Assert.StartsWith("334 ", client.Command("AUTH XOAUTH2 " + Base64("user=dev@example.com\u0001auth=Bearer wrong\u0001\u0001")));
        // A rejected XOAUTH2 attempt first gets a 334 challenge, and the client's empty line then
        // draws the 535.
        Assert.StartsWith("535", client.Command(""));
        // The right token under another user fails the same way, so the user name is checked as
        // well as the token.
        Assert.StartsWith("334 ", client.Command("AUTH XOAUTH2 " + Base64("user=other@example.com\u0001auth=Bearer token-1\u0001\u0001")));
        Assert.StartsWith("535", client.Command(""));
        Assert.StartsWith("334 ", client.Command("AUTH OAUTHBEARER"));
        // OAUTHBEARER sent without an initial response takes it on the next line. Its header
        // carries the user after a=.
        Assert.StartsWith("235", client.Command(Base64("n,a=dev@example.com,\u0001auth=Bearer token-1\u0001\u0001")));
        Assert.StartsWith("250", client.Command("MAIL FROM:<alice@example.com>"));
        var session = host.Sessions[^1];
        // The token must not appear anywhere in the session log.
        Assert.DoesNotContain(session.Log, line => line.Contains("token-1") || line.Contains(Base64("n,a=dev")));
    }

    [Fact]
    public void SizeLimitIsAdvertisedAndEnforced()
    {
        using var host = new Mailhost(new AppSettings { MaxMessageSizeBytes = 100 }).Start();
        Assert.Contains("250 SIZE 100", ReadEhlo(host));
        using var client = host.ConnectSmtp();
        // A declared SIZE over 100 is refused at MAIL. SIZE=50 passes, but the body of more than
        // 200 characters still gets 552 after DATA, and nothing is stored.
        Assert.StartsWith("552", client.Command("MAIL FROM:<alice@example.com> SIZE=1000"));
        client.Command("MAIL FROM:<alice@example.com> SIZE=50");
        client.Command("RCPT TO:<bob@example.com>");
        client.Command("DATA");
        client.Send("Subject: big\r\n\r\n" + new string('x', 200) + "\r\n.");
        Assert.StartsWith("552", client.ReadReply());
        Assert.Empty(host.Store.Snapshot());
    }

    [Fact]
    public void InternationalAddressesAndHeadersNeedSmtpUtf8()
    {
        using var host = new Mailhost().Start();
        using var client = host.ConnectSmtp();
        // Without the SMTPUTF8 parameter, non-ASCII addresses get 553 and a non-ASCII header gets
        // 550 after DATA. Adding SMTPUTF8 to MAIL lets the same mail through.
        Assert.StartsWith("553", client.Command("MAIL FROM:<jürgen@example.com>"));
        Assert.StartsWith("250", client.Command("MAIL FROM:<alice@example.com>"));
        Assert.StartsWith("553", client.Command("RCPT TO:<jürgen@example.com>"));
        client.Command("RCPT TO:<bob@example.com>");
        client.Command("DATA");
        client.Send("Subject: Grüße\r\n\r\nbody\r\n.");
        Assert.StartsWith("550", client.ReadReply());
        Assert.StartsWith("250", client.Command("MAIL FROM:<jürgen@example.com> SMTPUTF8"));
        Assert.StartsWith("250", client.Command("RCPT TO:<bob@example.com>"));
        client.Command("DATA");
        client.Send("Subject: Grüße\r\n\r\nbody\r\n.");
        Assert.StartsWith("250", client.ReadReply());
        Assert.True(host.WaitForMessage());
        Assert.Equal("Grüße", Assert.Single(host.Store.Snapshot()).Subject);

        using var disabled = new Mailhost(new AppSettings { EnableSmtpUtf8 = false }).Start();
        using var other = disabled.ConnectSmtp();
        // With EnableSmtpUtf8 false, the SMTPUTF8 parameter itself is refused with 555.
        Assert.StartsWith("555", other.Command("MAIL FROM:<alice@example.com> SMTPUTF8"));
    }

    [Fact]
    public void IdleClientIsDisconnected()
    {
        using var host = new Mailhost(new AppSettings { ReceiveTimeoutMs = 300 }).Start();
        using var client = host.ConnectSmtp();
        // After 300 ms of silence the connection is closed, which ReadLine reports as
        // EndOfStreamException, and the session log records the receive timeout.
        Assert.Throws<EndOfStreamException>(() => client.ReadLine());
        var session = Assert.Single(host.Sessions);
        Assert.Contains(session.Log, line => line.Contains("receive timeout"));
    }

    [Fact]
    public void SessionsAreListedWithLogAndCanBeDeleted()
    {
        using var host = new Mailhost().Start();
        host.Send("one");
        SmtpSession session = null!;
        // The stored session is polled until it shows one message and the 221 reply in its log.
        Assert.True(SpinWait.SpinUntil(() => (session = host.Database.LoadSessions().SingleOrDefault()!) is { MessageCount: 1 }
            && session.Log.Contains("221 See you later aligator"), 5000));
        Assert.StartsWith("127.0.0.1:", session.Client);
        Assert.False(session.Secure);
        Assert.Contains("MAIL FROM:<alice@example.com>", session.Log);
        // DeleteSession removes the session by its UniqueId.
        host.Database.DeleteSession(session.UniqueId);
        Assert.Empty(host.Database.LoadSessions());
    }
}
