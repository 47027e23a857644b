/*
 * Runs the POP3 server over a socket with a fixed user and password and checks replies line by
 * line, including that deletions take effect only on QUIT. Login reads the greeting and
 * authenticates with USER and PASS.
 */
namespace Smtp4DevLite.Tests;

public class PopTests
{
    private static Mailhost PopHost()
    {
        var settings = new AppSettings { PopEnabled = true, PopAcceptAnyCredentials = false, PopUserName = "user" };
        settings.SetPopPassword("secret");
        return new Mailhost(settings).Start();
    }

    private static LineClient Login(Mailhost host)
    {
        var client = new LineClient(host.Pop.ListeningPort);
        client.ReadLine();
        Assert.StartsWith("+OK", client.Command("USER user"));
        Assert.StartsWith("+OK", client.Command("PASS secret"));
        return client;
    }

    [Fact]
    public void MailboxListsRetrievesAndDeletesOnQuit()
    {
        using var host = PopHost();
        host.Send("first", ".dotted\r\nline two");
        host.Send("second");
        var deleted = new ManualResetEventSlim();
        host.Pop.MessagesDeleted += deleted.Set;
        using var client = Login(host);
        // STAT's size is the summed RawMessage length of both messages.
        var size = host.Store.Snapshot().Sum(message => message.RawMessage.Length);
        Assert.Equal($"+OK 2 {size}", client.Command("STAT"));
        client.Send("LIST");
        // The reply is +OK, one line per message, then the '.' terminator.
        Assert.Equal(4, client.ReadUntil(".").Count);
        client.Send("UIDL");
        Assert.Equal($"1 {host.Store.Snapshot()[0].UniqueId}", client.ReadUntil(".")[1]);
        client.Send("TOP 1 0");
        var top = client.ReadUntil(".");
        Assert.Contains("Subject: first", top);
        // TOP with 0 lines returns the headers and the blank separator line, which sits just
        // before the '.'.
        Assert.Equal("", top[^2]);
        client.Send("RETR 1");
        // A body line that starts with '.' is sent stuffed as '..dotted'.
        Assert.Contains("..dotted", client.ReadUntil("."));
        Assert.StartsWith("+OK", client.Command("DELE 1"));
        Assert.StartsWith("-ERR", client.Command("DELE 1"));
        Assert.StartsWith("-ERR", client.Command("RETR 1"));
        // A message marked by DELE disappears from STAT and RETR at once, but stays in the store
        // until QUIT.
        Assert.StartsWith("+OK 1 ", client.Command("STAT"));
        Assert.StartsWith("+OK", client.Command("NOOP"));
        Assert.StartsWith("+OK", client.Command("QUIT"));
        Assert.True(deleted.Wait(5000));
        Assert.Equal("second", Assert.Single(host.Store.Snapshot()).Subject);
        Assert.Single(host.Database.LoadMessages(10));
    }

    [Fact]
    public void CredentialsAreCheckedAndMailboxCommandsNeedThem()
    {
        using var host = PopHost();
        using (var client = new LineClient(host.Pop.ListeningPort))
        {
            client.ReadLine();
            Assert.StartsWith("-ERR Authentication required", client.Command("STAT"));
            // An unknown user is refused at USER, and PASS without an accepted USER fails too.
            Assert.StartsWith("-ERR", client.Command("USER someone"));
            Assert.StartsWith("-ERR", client.Command("PASS secret"));
            Assert.StartsWith("+OK", client.Command("USER user"));
            Assert.StartsWith("-ERR", client.Command("PASS wrong"));
            // After the wrong PASS the session is still unauthenticated, so LIST fails.
            Assert.StartsWith("-ERR", client.Command("LIST"));
            Assert.StartsWith("-ERR", client.Command("XTND"));
        }

        host.Settings.PopAcceptAnyCredentials = true;
        // The changed setting reaches the server only through Stop followed by Start with the
        // settings.
        host.Pop.Stop();
        host.Pop.Start(host.Settings);
        using var any = new LineClient(host.Pop.ListeningPort);
        any.ReadLine();
        Assert.StartsWith("+OK", any.Command("USER someone"));
        Assert.StartsWith("+OK", any.Command("PASS anything"));
    }

    [Fact]
    public void DeletionsWithoutQuitAreDiscarded()
    {
        using var host = PopHost();
        host.Send("kept");
        using (var client = Login(host))
            Assert.StartsWith("+OK", client.Command("DELE 1"));
        // The first connection closed without QUIT, so the new session still sees one message.
        using var again = Login(host);
        Assert.StartsWith("+OK 1 ", again.Command("STAT"));
        Assert.Single(host.Store.Snapshot());
    }
}
