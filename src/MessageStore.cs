/*
 * Keeps received messages in an in-memory list in arrival order, oldest first, capped at a maximum
 * of at least one. Every add, delete, clear and cap change is mirrored to the optional persistent
 * store under the same lock, so the list and the store change in step. Snapshot hands out a copy
 * that callers can read without locking. The IMAP state calls pass straight to the store,
 * returning null or doing nothing when there is no store.
 */
namespace Smtp4DevLite;

internal sealed class MessageStore
{
    private readonly PersistentDataStore? _database;
    private readonly object _sync = new();
    private readonly List<ReceivedMessage> _messages = new();
    private int _maximum;

    public MessageStore(PersistentDataStore? database = null, int maximum = int.MaxValue)
    {
        _database = database;
        // A maximum of zero or less becomes 1.
        _maximum = Math.Max(1, maximum);
        if(database is not null)
        {
            _messages.AddRange(database.LoadMessages(_maximum));
        }
    }

    public void Add(ReceivedMessage message)
    {
        lock(_sync)
        {
            _messages.Add(message);
            // Trimming drops entries from the front, which holds the oldest. With a cap of 3 and
            // three messages stored, adding a fourth removes index 0.
            while(_messages.Count > _maximum)
            {
                _messages.RemoveAt(0);
            }
            _database?.SaveMessage(message, _maximum);
        }
    }

    public ReceivedMessage[] Snapshot()
    {
        lock(_sync)
        {
            return _messages.ToArray();
        }
    }

    public void Remove(IEnumerable<string> ids)
    {
        // Built before taking the lock. Duplicate ids collapse, and matching is ordinal, so an id
        // that differs only in case does not match.
        var deleted = ids.ToHashSet(StringComparer.Ordinal);
        lock(_sync)
        {
            _messages.RemoveAll(message => deleted.Contains(message.UniqueId));
            _database?.DeleteMessages(deleted);
        }
    }

    public void Clear()
    {
        lock(_sync)
        {
            _messages.Clear();
            _database?.ClearMessages();
        }
    }

    public void SetMaximum(int maximum)
    {
        lock(_sync)
        {
            _maximum = Math.Max(1, maximum);
            while(_messages.Count > _maximum)
            {
                _messages.RemoveAt(0);
            }
            _database?.TrimMessages(_maximum);
        }
    }

    public (uint Uid, string[] Flags)? LoadImapState(string id)
    {
        return _database?.LoadImapState(id);
    }

    public void SaveImapFlags(string id, IEnumerable<string> flags)
    {
        _database?.SaveImapFlags(id, flags);
    }
}
