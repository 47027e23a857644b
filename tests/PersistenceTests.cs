/*
 * Checks that messages and SMTP sessions saved by PersistentDataStore outlive the host, and that
 * MessageStore's limit, removals and clearing reach the database.
 */
namespace Smtp4DevLite.Tests;

public class PersistenceTests
{
    [Fact]
    public void MessagesAndSessionsSurviveARestartWithinTheRetentionLimit()
    {
        var database = TestEnvironment.DatabasePath();
        using (var host = new Mailhost(new AppSettings { MaxMessagesToKeep = 2 }, database).Start())
        {
            host.Send("one");
            host.Send("two");
            host.Send("three");
            Assert.Equal(["two", "three"], host.Store.Snapshot().Select(message => message.Subject));
            // The stored sessions are polled until all three, with one message each, are in the
            // database.
            Assert.True(SpinWait.SpinUntil(() => host.Database.LoadSessions().Sum(session => session.MessageCount) == 3, 5000));
        }
        var reopened = new PersistentDataStore(database);
        var store = new MessageStore(reopened, 5);
        Assert.Equal(["two", "three"], store.Snapshot().Select(message => message.Subject));
        Assert.Equal(3, reopened.LoadSessions().Length);
        // Opening a MessageStore with maximum 1 trims the database as well, as the next line
        // shows.
        Assert.Equal("three", Assert.Single(new MessageStore(reopened, 1).Snapshot()).Subject);
        Assert.Equal("three", Assert.Single(reopened.LoadMessages(10)).Subject);
    }

    [Fact]
    public void StoreRemoveClearAndLoweredMaximumReachTheDatabase()
    {
        var database = new PersistentDataStore(TestEnvironment.DatabasePath());
        var store = new MessageStore(database, 0);
        store.Add(MailParser.Create("a@example.com", ["b@example.com"], "Subject: one\r\n\r\nx\r\n"));
        store.Add(MailParser.Create("a@example.com", ["b@example.com"], "Subject: two\r\n\r\nx\r\n"));
        // With a maximum of 0, the newest message is still kept.
        Assert.Equal("two", Assert.Single(database.LoadMessages(10)).Subject);
        store.SetMaximum(3);
        var three = MailParser.Create("a@example.com", ["b@example.com"], "Subject: three\r\n\r\nx\r\n");
        store.Add(three);
        // Removing the same id twice deletes it once and leaves 'two' alone.
        store.Remove([three.UniqueId, three.UniqueId]);
        Assert.Equal("two", Assert.Single(database.LoadMessages(10)).Subject);
        store.Clear();
        Assert.Empty(database.LoadMessages(10));
    }
}
