/*
 * Runs the IMAP server end to end over a real socket: each test starts a Mailhost with IMAP on and
 * passwords enforced, logs in through Login, and compares the exact untagged and tagged lines that
 * come back. Messages arrive through host.Send or IMAP APPEND. Results are cross-checked against
 * host.Store, host.Database and the MessagesDeleted and MessageAppended events. Single-letter tags
 * tie each reply to its command, and ReadUntil collects lines up to the one starting with the
 * given text.
 */
using System.Text;

namespace Smtp4DevLite.Tests;

public class ImapTests
{
    private static Mailhost ImapHost(string? databasePath = null, int maximum = 1000)
    {
        // The 1000-byte MaxMessageSizeBytes is what makes the 2000-byte APPEND below fail with
        // TOOBIG. ImapAcceptAnyCredentials false is what lets the wrong LOGIN in Login be refused.
        var settings = new AppSettings { ImapEnabled = true, ImapAcceptAnyCredentials = false, ImapUserName = "user", MaxMessagesToKeep = maximum, MaxMessageSizeBytes = 1000 };
        settings.SetImapPassword("secret");
        return new Mailhost(settings, databasePath).Start();
    }

    /// <summary>
    /// Returns once the mailbox command's tagged OK has been read, so callers start with nothing
    /// left unread. The password goes as a quoted string, so quoted-string parsing is exercised on
    /// every login.
    /// </summary>
    internal static LineClient Login(Mailhost host, string mailbox = "SELECT INBOX")
    {
        var client = new LineClient(host.Imap.ListeningPort);
        Assert.StartsWith("* OK", client.ReadLine());
        Assert.StartsWith("a NO [AUTHENTICATIONFAILED]", client.Command("a LOGIN user wrong"));
        Assert.StartsWith("b OK", client.Command("b LOGIN user \"secret\""));
        client.Send("c " + mailbox);
        client.ReadUntil("c OK");
        return client;
    }

    [Fact]
    public void MailboxFetchesStoresExpungesAndAppends()
    {
        using var host = ImapHost();
        host.Send("first");
        host.Send("second");
        var deleted = new ManualResetEventSlim();
        ReceivedMessage? appended = null;
        host.Imap.MessagesDeleted += deleted.Set;
        host.Imap.MessageAppended += message => appended = message;
        using var client = Login(host);

        client.Send("d FETCH 1:* (UID FLAGS RFC822.SIZE INTERNALDATE)");
        var listing = client.ReadUntil("d OK");
        // Two untagged FETCH lines plus the tagged OK.
        Assert.Equal(3, listing.Count);
        Assert.Matches(@"^\* 1 FETCH \(UID 1 FLAGS \(\) RFC822\.SIZE \d+ INTERNALDATE ""\d\d-[A-Z][a-z]{2}-\d{4} \d\d:\d\d:\d\d [+-]\d{4}""\)$", listing[0]);

        var header = client.Command("e FETCH 1 BODY[]");
        // The untagged line ends in a literal marker such as {345}. The number after the last '{'
        // is how many raw bytes to read before the closing parenthesis line.
        var size = int.Parse(header.Substring(header.LastIndexOf('{') + 1).TrimEnd('}'));
        Assert.StartsWith("* 1 FETCH (BODY[] {", header);
        Assert.Contains("Subject: first", Encoding.UTF8.GetString(client.ReadBytes(size)));
        Assert.Equal(")", client.ReadLine());
        Assert.StartsWith("e OK", client.ReadLine());
        // BODY[] sets \Seen, which this FETCH now shows. The ReadLine after it drops the tagged
        // OK.
        Assert.Contains(@"\Seen", client.Command("f FETCH 1 (FLAGS)"));
        client.ReadLine();

        Assert.Equal(@"* 2 FETCH (FLAGS (\Deleted) UID 2)", client.Command(@"g STORE 2 +FLAGS (\Deleted)"));
        client.ReadLine();
        Assert.Equal("* 2 EXPUNGE", client.Command("h EXPUNGE"));
        Assert.StartsWith("h OK", client.ReadLine());
        Assert.True(deleted.Wait(5000));
        Assert.Equal("first", Assert.Single(host.Store.Snapshot()).Subject);

        host.Send("arrived while selected");
        var raw = "Subject: appended\r\nFrom: carol@example.com\r\nTo: dave@example.com\r\n\r\nbody\r\n";
        Assert.StartsWith("+ ", client.Command($@"i APPEND INBOX (\Flagged) {{{Encoding.UTF8.GetByteCount(raw)}}}"));
        client.Send(raw);
        // The session had not yet announced 'arrived while selected', so one EXISTS covers both
        // messages: first is 1, arrived is 2, the appended one is 3.
        Assert.Equal("* 3 EXISTS", client.ReadLine());
        Assert.StartsWith("i OK", client.ReadLine());
        Assert.Equal("appended", appended?.Subject);
        Assert.Equal(["dave@example.com"], appended!.Recipients);
        Assert.Equal(3, host.Database.LoadMessages(10).Length);
        client.Send("i2 UID FETCH 2:* (UID)");
        // UID 2 was expunged and is not reused, so 'arrived' has UID 3 and the appended message
        // UID 4.
        Assert.Equal(["* 2 FETCH (UID 3)", "* 3 FETCH (UID 4)", "i2 OK UID FETCH completed"], client.ReadUntil("i2 OK"));
        // An oversized non-synchronizing literal is read and dropped, not taken as commands.
        client.Send("i3 APPEND INBOX {2000+}");
        // 2000 is over the 1000-byte limit set in ImapHost. The + form means no continuation
        // request comes back before the bytes are sent.
        client.Send(new string('x', 2000));
        Assert.StartsWith("i3 NO [TOOBIG]", client.ReadLine());
        Assert.StartsWith("i4 OK", client.Command("i4 CHECK"));
        Assert.Equal("* BYE smtp4devlite IMAP server signing off", client.Command("j LOGOUT"));
    }

    [Fact]
    public void UidFormsSearchAndSetsFollowTheRules()
    {
        using var host = ImapHost();
        host.Send("one");
        host.Send("two");
        host.Send("three");
        using var client = Login(host);
        // Flag names match without regard to case, so \Seen and \seen become one flag on message
        // 1, as both SEARCH replies show.
        client.Send(@"d STORE 1 FLAGS (\Seen \seen)");
        client.ReadUntil("d OK");
        Assert.Equal("* SEARCH 2 3", client.Command("e SEARCH UNSEEN"));
        client.ReadLine();
        Assert.Equal("* SEARCH 1", client.Command("f SEARCH SEEN"));
        client.ReadLine();
        // The reversed range 3:2 is taken as 2:3, and the results come back in ascending order.
        client.Send("g FETCH 3:2 (UID)");
        Assert.Equal(["* 2 FETCH (UID 2)", "* 3 FETCH (UID 3)", "g OK FETCH completed"], client.ReadUntil("g OK"));
        client.Send("h UID FETCH 2,3:* (FLAGS)");
        // UID FETCH puts UID in each reply ahead of FLAGS, even though UID was not requested.
        Assert.Equal(["* 2 FETCH (UID 2 FLAGS ())", "* 3 FETCH (UID 3 FLAGS ())", "h OK UID FETCH completed"], client.ReadUntil("h OK"));
        // Neither 0 nor x:1 selects any message, so only the tagged OK comes back.
        client.Send("i FETCH 0,x:1 (UID)");
        Assert.Single(client.ReadUntil("i OK"));
        // FLAGS.SILENT suppresses the untagged FETCH, so the tagged OK is the first line. UID
        // SEARCH then answers with UIDs.
        Assert.StartsWith("j OK UID STORE", client.Command(@"j UID STORE 2 FLAGS.SILENT (\Deleted)"));
        Assert.Equal("* SEARCH 2", client.Command("k UID SEARCH DELETED"));
        client.ReadLine();
        // Another session's expunge does not renumber this session's messages through STATUS.
        using (var other = Login(host))
            Assert.Equal("* 2 EXPUNGE", other.Command("a EXPUNGE"));
        // MESSAGES 2 counts the other session's expunge, yet FETCH 3 below still reaches UID 3.
        Assert.StartsWith("* STATUS INBOX (MESSAGES 2 ", client.Command("l STATUS INBOX (MESSAGES)"));
        client.ReadLine();
        Assert.Equal("* 3 FETCH (UID 3)", client.Command("m FETCH 3 (UID)"));
    }

    [Fact]
    public void StatesCommandsAndAuthenticatePlainFollowTheProtocol()
    {
        using var host = ImapHost();
        host.Send("one");
        using var client = new LineClient(host.Imap.ListeningPort);
        client.ReadLine();
        Assert.StartsWith("a NO", client.Command("a SELECT INBOX"));
        Assert.Equal("+", client.Command("b AUTHENTICATE PLAIN"));
        // The PLAIN response is base64 of an empty authorization identity, the user and the
        // password, separated by NULs.
        Assert.StartsWith("b OK", client.Command(Convert.ToBase64String(Encoding.UTF8.GetBytes("\0user\0secret"))));
        Assert.Equal("* ID (\"name\" \"smtp4devlite\" \"version\" \"1.0.6\")", client.Command("c ID NIL"));
        client.ReadLine();
        Assert.Equal("* LIST (\\HasNoChildren) \"/\" \"INBOX\"", client.Command("d LIST \"\" *"));
        client.ReadLine();
        // STATUS works without a selected mailbox: one unseen message holds UID 1, so UIDNEXT is
        // 2.
        Assert.StartsWith("* STATUS INBOX (MESSAGES 1 UNSEEN 1 UIDNEXT 2", client.Command("e STATUS INBOX (MESSAGES)"));
        client.ReadLine();
        Assert.StartsWith("f NO [NONEXISTENT]", client.Command("f SELECT Archive"));
        Assert.StartsWith("g BAD", client.Command("g FETCH 1 (FLAGS)"));
        client.Send("h EXAMINE INBOX");
        // EXAMINE sends untagged data first, and its last line is the READ-ONLY tagged OK. The
        // STORE that follows in this state gets BAD.
        Assert.StartsWith("h OK [READ-ONLY]", client.ReadUntil("h ")[^1]);
        Assert.StartsWith("i BAD", client.Command(@"i STORE 1 +FLAGS (\Deleted)"));
        // The refusal comes straight after the command line, so the 3 literal bytes are never
        // sent.
        Assert.StartsWith("j BAD", client.Command("j APPEND Archive {3}"));
        Assert.StartsWith("k OK", client.Command("k UNSELECT"));
        client.Send("l SELECT INBOX");
        client.ReadUntil("l OK");
        client.Send(@"m STORE 1 +FLAGS.SILENT (\Deleted)");
        Assert.StartsWith("m OK", client.ReadLine());
        // CLOSE silently expunges the message marked \Deleted, which empties the shared store.
        Assert.StartsWith("n OK", client.Command("n CLOSE"));
        Assert.Empty(host.Store.Snapshot());
    }

    [Fact]
    public void UidsAndFlagsSurviveARestart()
    {
        var database = TestEnvironment.DatabasePath();
        using (var host = ImapHost(database))
        {
            host.Send("one");
            host.Send("two");
            using var client = Login(host);
            client.Send(@"d STORE 2 +FLAGS (\Flagged)");
            client.ReadUntil("d OK");
        }
        // The new host opens the same database path, so it reads back the UIDs and flags written
        // by the first host.
        using var restarted = ImapHost(database);
        restarted.Send("three");
        using var again = Login(restarted);
        again.Send("d FETCH 1:* (UID FLAGS)");
        // Take(3) skips the tagged OK. UIDs 1 and 2 come back with \Flagged kept on 2, and 'three'
        // continues at UID 3.
        Assert.Equal(["* 1 FETCH (UID 1 FLAGS ())", @"* 2 FETCH (UID 2 FLAGS (\Flagged))", "* 3 FETCH (UID 3 FLAGS ())"], again.ReadUntil("d OK").Take(3));

        // A message whose row the database no longer holds gets a UID of its own, not the stored
        // UID of a message after it.
        Assert.StartsWith("e OK", again.Command("e UNSELECT"));
        // With no mailbox selected, 'four', the appended 'x' and 'six' all arrive without this
        // session seeing them.
        restarted.Send("four");
        Assert.StartsWith("+ ", again.Command("f APPEND INBOX {3}"));
        again.Send("x\r\n");
        Assert.StartsWith("f OK", again.ReadLine());
        restarted.Send("six");
        // Only the database row for 'four' is deleted; the store still lists it, so it keeps
        // fourth place in the sequence.
        restarted.Database.DeleteMessages([restarted.Store.Snapshot().Single(message => message.Subject == "four").UniqueId]);
        again.Send("g SELECT INBOX");
        again.ReadUntil("g OK");
        again.Send("h FETCH 4:* (UID)");
        // Traced: the APPEND took UID 5 and 'six' took UID 6, so 'four', whose row is gone, gets
        // UID 7 while staying at sequence 4.
        Assert.Equal(["* 4 FETCH (UID 7)", "* 5 FETCH (UID 5)", "* 6 FETCH (UID 6)"], again.ReadUntil("h OK").Take(3));
    }
}
