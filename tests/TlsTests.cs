/*
 * Checks TLS on the SMTP, POP and IMAP servers: STARTTLS and STLS upgrades, implicit TLS where the
 * handshake comes before any greeting, and refusal of plain logins when TLS is required. Each test
 * starts a Mailhost with a different mix of settings and talks to it through LineClient. It checks
 * that the upgrade command is offered before the upgrade and refused after it.
 */
using System.Security.Cryptography.X509Certificates;

namespace Smtp4DevLite.Tests;

public class TlsTests
{
    [Fact]
    public void SmtpPopAndImapSpeakTlsWithTheKeptSelfSignedCertificate()
    {
        // SMTP and POP start in plain text and upgrade on request, while ImapImplicitTls makes
        // IMAP expect the handshake first.
        var settings = new AppSettings { EnableStartTls = true, PopEnabled = true, PopStartTls = true, ImapEnabled = true, ImapImplicitTls = true };
        using var host = new Mailhost(settings).Start();
        using (var smtp = host.ConnectSmtp())
        {
            smtp.Send("EHLO client");
            // ReadUntil("250 ") collects every EHLO line, whereas Command would return only the
            // final one.
            Assert.Contains("250-STARTTLS", smtp.ReadUntil("250 "));
            Assert.StartsWith("220", smtp.Command("STARTTLS"));
            smtp.StartTls();
            smtp.Send("EHLO client");
            // Once the connection is encrypted, STARTTLS is no longer advertised, and a second
            // STARTTLS gets 454.
            Assert.DoesNotContain("250-STARTTLS", smtp.ReadUntil("250 "));
            Assert.StartsWith("454", smtp.Command("STARTTLS"));
        }
        // Session state is updated on a server thread, so the test waits up to 5 seconds for the
        // one session to be marked Secure.
        Assert.True(SpinWait.SpinUntil(() => host.Sessions.Count == 1 && host.Sessions[0].Secure, 5000));

        using (var pop = new LineClient(host.Pop.ListeningPort))
        {
            // Discards the +OK greeting. The CAPA list ends with a lone "." line.
            pop.ReadLine();
            pop.Send("CAPA");
            Assert.Contains("STLS", pop.ReadUntil("."));
            Assert.StartsWith("+OK", pop.Command("STLS"));
            pop.StartTls();
            Assert.StartsWith("-ERR", pop.Command("STLS"));
        }

        // The handshake happens in the constructor, before the greeting is read.
        using (var imap = new LineClient(host.Imap.ListeningPort, tls: true))
            Assert.StartsWith("* OK", imap.ReadLine());

        // The self-signed certificate is kept as a PFX in the data folder. Loading it through the
        // same settings and through an explicit CertificatePath must give the same thumbprint, a
        // private key and subject CN=localhost.
        var kept = Path.Combine(PersistentDataStore.DefaultDirectory, "selfsigned-localhost.pfx");
        Assert.True(File.Exists(kept));
        using var first = CertificateProvider.LoadOrCreate(settings);
        using var fromFile = CertificateProvider.LoadOrCreate(new AppSettings { CertificatePath = kept });
        Assert.Equal(first.Thumbprint, fromFile.Thumbprint);
        Assert.True(first.HasPrivateKey);
        Assert.Equal("CN=localhost", first.Subject);
    }

    [Fact]
    public void ImplicitTlsSmtpAndPopHandshakeBeforeTheGreeting()
    {
        // Implicit TLS satisfies PopRequireTls, so USER is accepted straight away on the encrypted
        // connection.
        using var host = new Mailhost(new AppSettings { ImplicitSsl = true, PopEnabled = true, PopImplicitTls = true, PopRequireTls = true }).Start();
        using (var pop = new LineClient(host.Pop.ListeningPort, tls: true))
        {
            Assert.StartsWith("+OK", pop.ReadLine());
            Assert.StartsWith("+OK", pop.Command("USER test"));
        }
        using var smtp = host.ConnectSmtp(tls: true);
        smtp.Send("EHLO client");
        // A session that is already encrypted does not offer STARTTLS and is recorded as Secure.
        Assert.DoesNotContain("250-STARTTLS", smtp.ReadUntil("250 "));
        Assert.True(Assert.Single(host.Sessions).Secure);
    }

    [Fact]
    public void RequiredTlsRefusesPlainLogins()
    {
        // RequireSecureConnection makes SMTP answer MAIL FROM with 530 while the connection is
        // still plain.
        var settings = new AppSettings { PopEnabled = true, PopRequireTls = true, PopStartTls = true, ImapEnabled = true, ImapRequireTls = true, ImapStartTls = true, RequireSecureConnection = true };
        using var host = new Mailhost(settings).Start();
        using (var smtp = host.ConnectSmtp())
            Assert.StartsWith("530 5.7.0 Secure", smtp.Command("MAIL FROM:<alice@example.com>"));
        using (var pop = new LineClient(host.Pop.ListeningPort))
        {
            pop.ReadLine();
            Assert.StartsWith("-ERR", pop.Command("USER test"));
        }
        using (var imap = new LineClient(host.Imap.ListeningPort))
        {
            imap.ReadLine();
            // IMAP lines have no '-' at index 3, so Command returns only the untagged CAPABILITY
            // line. The tagged "a OK" that follows is read and discarded on the next line.
            Assert.Contains("LOGINDISABLED", imap.Command("a CAPABILITY"));
            imap.ReadLine();
            Assert.StartsWith("b NO [PRIVACYREQUIRED]", imap.Command("b LOGIN test test"));
            Assert.StartsWith("c OK", imap.Command("c STARTTLS"));
            imap.StartTls();
            Assert.StartsWith("d OK", imap.Command("d LOGIN test test"));
        }
        // Requiring TLS with neither STARTTLS nor implicit TLS enabled is rejected when Start is
        // called.
        Assert.Throws<InvalidOperationException>(() => new PopServer(host.Store).Start(new AppSettings { PopEnabled = true, PopRequireTls = true }));
        Assert.Throws<InvalidOperationException>(() => new ImapServer(host.Store).Start(new AppSettings { ImapEnabled = true, ImapRequireTls = true }));
    }
}
