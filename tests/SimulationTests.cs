/*
 * Checks the SMTP fault simulation. Simulate builds settings that inject a 451 reply with a
 * two-line message at one stage. Each test confirms which command gets the fault, what the reply
 * looks like and whether the message is dropped.
 */
namespace Smtp4DevLite.Tests;

public class SimulationTests
{
    private static AppSettings Simulate(SmtpSimulationStage stage, SmtpSimulationMode mode = SmtpSimulationMode.Error4xx) => new()
    {
        EnableSmtpErrorSimulation = true, SmtpSimulationStage = stage, SmtpSimulationMode = mode,
        SmtpSimulationResponseCode = 451, SmtpSimulationResponseMessage = "4.3.0 Try later\r\nInjected"
    };

    [Fact]
    public void OnceModeFaultsOnlyTheFirstMatchingRecipient()
    {
        var settings = Simulate(SmtpSimulationStage.RcptTo, SmtpSimulationMode.Once);
        settings.SmtpSimulationRecipientContains = "BOB";
        using var host = new Mailhost(settings).Start();
        using var client = host.ConnectSmtp();
        client.Command("MAIL FROM:<alice@example.com>");
        Assert.StartsWith("250", client.Command("RCPT TO:<carol@example.com>"));
        Assert.Equal("451 4.3.0 Try later  Injected", client.Command("RCPT TO:<bob@example.com>"));
        Assert.StartsWith("250", client.Command("RCPT TO:<bob@example.com>"));
        Assert.Contains(host.Sessions[0].Log, line => line.StartsWith("[SMTP fault simulation] RcptTo: 451"));
    }

    [Fact]
    public void EveryStageTheServerChecksCanFault()
    {
        // Each stage gets a fresh host and the same five commands. Commands after the fault may
        // fail with other codes, but exactly one reply starts with 451.
        foreach (var stage in new[] { SmtpSimulationStage.Helo, SmtpSimulationStage.Authentication, SmtpSimulationStage.MailFrom, SmtpSimulationStage.DataStart })
        {
            using var host = new Mailhost(Simulate(stage)).Start();
            using var client = host.ConnectSmtp();
            var replies = new[] { "EHLO client", "AUTH PLAIN AHVzZXIAcGFzcw==", "MAIL FROM:<alice@example.com>", "RCPT TO:<bob@example.com>", "DATA" }
                .Select(client.Command).ToList();
            Assert.Single(replies, reply => reply.StartsWith("451 "));
        }
    }

    [Fact]
    public void ConnectionStageCanDisconnectAfterADelay()
    {
        var settings = Simulate(SmtpSimulationStage.Connection);
        settings.SmtpSimulationDisconnect = true;
        settings.SmtpSimulationDelayMs = 200;
        using var host = new Mailhost(settings).Start();
        using var client = new LineClient(host.Settings.Port);
        var started = DateTime.UtcNow;
        // With the Connection stage and disconnect set, the connection closes after the 200 ms
        // delay before any greeting is read. The elapsed check allows 50 ms of slack.
        Assert.Throws<EndOfStreamException>(() => client.ReadLine());
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(150));
    }

    [Fact]
    public void DataEndFaultUsesTheSubjectFilterAndDropsTheMessage()
    {
        var settings = Simulate(SmtpSimulationStage.DataEnd);
        settings.SmtpSimulationSubjectContains = "fail";
        settings.SmtpSimulationResponseCode = 999;
        using var host = new Mailhost(settings).Start();
        using var client = host.ConnectSmtp();
        foreach (var subject in new[] { "please FAIL", "pass" })
        {
            client.Command("MAIL FROM:<alice@example.com>");
            client.Command("RCPT TO:<bob@example.com>");
            client.Command("DATA");
            client.Send($"Subject: {subject}\r\n\r\nbody\r\n.");
            // 'please FAIL' matches the filter regardless of case, and the configured code 999
            // goes out as 599. Only 'pass' from the same connection is stored.
            Assert.StartsWith(subject == "pass" ? "250" : "599", client.ReadReply());
        }
        Assert.True(host.WaitForMessage());
        Assert.Equal("pass", Assert.Single(host.Store.Snapshot()).Subject);
    }
}
