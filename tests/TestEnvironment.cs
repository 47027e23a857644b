/*
 * Sets up the shared test scaffolding. A module initializer points HOME and XDG_DATA_HOME at a
 * fresh temporary folder and fixes the English UI text before any test runs. LineClient speaks
 * CRLF-terminated text protocols over a loopback socket and can switch to TLS mid-connection.
 * Mailhost wires the SMTP, POP and IMAP servers to one store and one database, so tests can send
 * mail and wait for it to be stored. Test parallelization is switched off for the assembly because
 * tests share these process-wide variables and the UiText state.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Smtp4DevLite.Tests;

/// <summary>HOME and the settings folder point at a temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A GUID in N format makes the folder name unique, so separate runs do not share settings or
    /// databases.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "smtp4devlite-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// ModuleInitializer runs this once when the test assembly loads, before any test code, so
    /// locations computed later from these variables fall under Home.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // Tests match English texts such as "Search subjects" and "Stop listening". The one test
        // that switches to Japanese resets English in its finally block.
        UiText.Initialize(UiLanguage.English);
    }

    /// <summary>
    /// Each call gives a new file name, so each host or form opens its own empty database unless a
    /// path is passed in.
    /// </summary>
    public static string DatabasePath() => Path.Combine(Home, Guid.NewGuid().ToString("N") + ".db");

    public static int FreePort()
    {
        // Binding port 0 lets the operating system pick an unused port, which is read back and
        // released so the caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>A line-based protocol client over a real socket on 127.0.0.1, with optional TLS.</summary>
internal sealed class LineClient : IDisposable
{
    private readonly TcpClient _client = new();
    /// <summary>
    /// Starts as the NetworkStream and is replaced by an SslStream wrapping it after StartTls, so
    /// every later read and write goes through TLS.
    /// </summary>
    private Stream _stream;

    public LineClient(int port, bool tls = false)
    {
        _client.Connect(IPAddress.Loopback, port);
        // Reads block for at most 10 seconds, so a silent server makes the read throw instead of
        // hanging the test.
        _client.ReceiveTimeout = 10000;
        _stream = _client.GetStream();
        if (tls) StartTls();
    }

    public void StartTls()
    {
        // The validation callback returns true for any certificate, so the server's self-signed
        // localhost certificate is accepted. leaveInnerStreamOpen is false, so disposing the
        // SslStream also closes the NetworkStream.
        var ssl = new System.Net.Security.SslStream(_stream, false, (_, _, _, _) => true);
        // Call this only after the server has agreed to TLS, such as a 220 to STARTTLS or +OK to
        // STLS.
        ssl.AuthenticateAsClient("localhost");
        _stream = ssl;
    }

    public string ReadLine()
    {
        // Reads one byte at a time, so nothing past the CRLF is buffered and the stream stays
        // positioned for a TLS upgrade or ReadBytes. The CRLF is stripped, and a lone LF does not
        // end a line.
        var bytes = new List<byte>();
        int value;
        while ((value = _stream.ReadByte()) >= 0)
        {
            bytes.Add((byte)value);
            if (bytes.Count >= 2 && bytes[^2] == '\r' && bytes[^1] == '\n')
                return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 2);
        }
        // If the connection closes before a CRLF, the partial text becomes the exception message.
        throw new EndOfStreamException(Encoding.UTF8.GetString(bytes.ToArray()));
    }

    public byte[] ReadBytes(int count)
    {
        var buffer = new byte[count];
        // Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        // arrived. A return of 0 means the peer closed, and that throws.
        for (var offset = 0; offset < count;)
            offset += _stream.Read(buffer, offset, count - offset) is > 0 and var read ? read : throw new EndOfStreamException();
        return buffer;
    }

    public void Send(string line)
    {
        // Callers pass text without the final CRLF. The DATA body is sent in one call with
        // embedded CRLFs and a closing "." line.
        var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
        _stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Sends a line and returns the reply; a multi-line SMTP reply ("250-...") is read to its last line.</summary>
    public string Command(string line)
    {
        Send(line);
        return ReadReply();
    }

    public string ReadReply()
    {
        var reply = ReadLine();
        // A continuation line has '-' right after the three-digit code, as in "250-STARTTLS",
        // while the final line has a space. Only the final line is returned, so tests that need
        // the capability lines use ReadUntil("250 ") instead.
        while (reply.Length > 3 && reply[3] == '-')
            reply = ReadLine();
        return reply;
    }

    /// <summary>Reads lines up to and including the one that starts with the given prefix ("." only as a whole line).</summary>
    public List<string> ReadUntil(string prefix)
    {
        var lines = new List<string>();
        // For "." the line must equal "." exactly, because a prefix match would stop at any line
        // starting with a dot. Other prefixes use an ordinal StartsWith. The matching line is
        // included, and at least one line is always read.
        do lines.Add(ReadLine()); while (prefix == "." ? lines[^1] != "." : !lines[^1].StartsWith(prefix, StringComparison.Ordinal));
        return lines;
    }

    public void Dispose()
    {
        _stream.Dispose();
        _client.Dispose();
    }
}

/// <summary>SmtpServer, MessageStore, PersistentDataStore, PopServer and ImapServer joined as MainForm joins them.</summary>
internal sealed class Mailhost : IDisposable
{
    public readonly AppSettings Settings;
    public readonly string DatabasePath;
    public readonly PersistentDataStore Database;
    public readonly MessageStore Store;
    public readonly SmtpServer Smtp = new();
    public readonly PopServer Pop;
    public readonly ImapServer Imap;
    public readonly List<SmtpSession> Sessions = [];
    /// <summary>
    /// Each MessageReceived releases this once and each WaitForMessage takes one count, so waits
    /// pair with received messages in order.
    /// </summary>
    private readonly SemaphoreSlim _received = new(0);

    public Mailhost(AppSettings? settings = null, string? databasePath = null)
    {
        Settings = settings ?? new AppSettings();
        // These overwrite whatever the caller's settings held, so passed-in settings only choose
        // features such as TLS or retention.
        Settings.BindAddress = Settings.PopBindAddress = Settings.ImapBindAddress = "127.0.0.1";
        Settings.Port = TestEnvironment.FreePort();
        // With port 0, the tests reach POP and IMAP through Pop.ListeningPort and
        // Imap.ListeningPort rather than these settings.
        Settings.PopPort = Settings.ImapPort = 0;
        DatabasePath = databasePath ?? TestEnvironment.DatabasePath();
        Database = new PersistentDataStore(DatabasePath);
        // The store gets the retention limit from settings, so a test's MaxMessagesToKeep applies
        // here too.
        Store = new MessageStore(Database, Settings.MaxMessagesToKeep);
        Pop = new PopServer(Store);
        Imap = new ImapServer(Store);
        // The message is stored before the semaphore is released, so a waiter that wakes finds it
        // in Store.
        Smtp.MessageReceived += (message, _) => { Store.Add(message); _received.Release(); };
        // The list is written under a lock because sessions may start on several server threads.
        Smtp.SessionStarted += session => { Database.SaveSession(session); lock (Sessions) Sessions.Add(session); };
        Smtp.SessionUpdated += session => Database.SaveSession(session);
    }

    /// <summary>
    /// Returns this, so construction and start can be chained inside a using statement.
    /// </summary>
    public Mailhost Start()
    {
        Smtp.Start(Settings);
        Pop.Start(Settings);
        Imap.Start(Settings);
        return this;
    }

    public LineClient ConnectSmtp(bool tls = false)
    {
        var client = new LineClient(Settings.Port, tls);
        // Consumes the 220 greeting, so the first Command gets the reply to its own line.
        client.ReadReply();
        return client;
    }

    /// <summary>Sends one message through SMTP and waits until the store holds it.</summary>
    public void Send(string subject, string body = "Hello", string to = "bob@example.com")
    {
        using var client = ConnectSmtp();
        client.Command("EHLO test");
        client.Command("MAIL FROM:<alice@example.com>");
        client.Command($"RCPT TO:<{to}>");
        client.Command("DATA");
        // Headers, a blank line, the body and the lone "." that ends DATA go in one write. The 250
        // checked next confirms the server accepted the message.
        client.Send($"Subject: {subject}\r\nFrom: alice@example.com\r\nTo: {to}\r\n\r\n{body}\r\n.");
        Assert.StartsWith("250", client.ReadReply());
        client.Command("QUIT");
        // After this wait succeeds the message is already in Store, because the handler adds it
        // before releasing.
        Assert.True(WaitForMessage());
    }

    /// <summary>
    /// Waits up to 10 seconds and returns false on timeout instead of throwing.
    /// </summary>
    public bool WaitForMessage() => _received.Wait(10000);

    public void Dispose()
    {
        Smtp.Stop();
        Pop.Stop();
        Imap.Stop();
    }
}
