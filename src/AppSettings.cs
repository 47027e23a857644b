using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Smtp4DevLite;

/// <summary>UI language chosen in the settings; <see cref="Default"/> follows the OS language.</summary>
public enum UiLanguage
{
    Default,
    English,
    Chinese,
    Japanese,
}

/// <summary>Fault-injection stage applied to incoming SMTP transactions.</summary>
public enum SmtpSimulationStage
{
    /// <summary>Respond with faults during the SMTP DATA command.</summary>
    DataStart,
    /// <summary>Respond with faults during the RCPT TO command.</summary>
    RcptTo,
    /// <summary>Respond with faults during the MAIL FROM command.</summary>
    MailFrom,
    /// <summary>Respond with faults in place of the greeting when a client connects.</summary>
    Connection,
    /// <summary>Respond with faults during the EHLO or HELO command.</summary>
    Helo,
    /// <summary>Respond with faults during the AUTH command.</summary>
    Authentication,
    /// <summary>Respond with faults after the message data has been received.</summary>
    DataEnd,
}

/// <summary>Severity of the simulated SMTP fault response.</summary>
public enum SmtpSimulationMode
{
    /// <summary>Temporary rejection (4xx).</summary>
    Error4xx,
    /// <summary>Permanent rejection (5xx).</summary>
    Error5xx,
    /// <summary>Only the first matching transaction receives the fault.</summary>
    Once,
    /// <summary>Matching transactions receive the fault with the configured probability.</summary>
    Probability,
}

/// <summary>Persisted, user-editable application settings stored as JSON.</summary>
internal sealed class AppSettings
{
    /// <summary>User preference to check for a new version when the app starts.</summary>
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    /// <summary>Whether closing the window hides to the tray instead of exiting.</summary>
    public bool MinimizeToTray { get; set; } = true;
    /// <summary>Maximum number of messages kept in the inbox before pruning.</summary>
    public int MaxMessagesToKeep { get; set; } = 1000;
    /// <summary>Whether to show a desktop notification when a message is received.</summary>
    public bool ShowBalloonNotification { get; set; } = true;
    /// <summary>Whether to bring the main window forward when a message is received.</summary>
    public bool BringMainWindowToFront { get; set; } = true;
    /// <summary>Whether the newest message is scrolled into view automatically.</summary>
    public bool ScrollToNewMessage { get; set; } = true;
    /// <summary>Whether to use the dark color scheme; <see langword="null"/> follows the OS theme.</summary>
    public bool? DarkMode { get; set; }
    /// <summary>The UI language.</summary>
    public UiLanguage Language { get; set; }
    /// <summary>Whether the application starts automatically after the user logs in.</summary>
    public bool StartAutomaticallyAfterLogin { get; set; }
    /// <summary>Whether clicking a new-mail notification opens the newest message in the inspector instead of the viewer.</summary>
    public bool InspectFromNotification { get; set; }
    /// <summary>Whether received messages are opened automatically in the viewer.</summary>
    public bool AutomaticallyViewMessage { get; set; }
    /// <summary>Whether received messages are opened automatically in the inspector.</summary>
    public bool AutomaticallyInspectMessage { get; set; }
    /// <summary>Whether double-clicking a message opens the inspector.</summary>
    public bool DoubleClickOpensInspector { get; set; }
    /// <summary>Whether double-clicking a message opens its <c>.eml</c> file directly.</summary>
    public bool DoubleClickOpensMessageFile { get; set; }
    /// <summary>Whether the application starts minimized to the tray.</summary>
    public bool MinimizeToTrayOnStartup { get; set; }
    /// <summary>SMTP domain name advertised in the greeting.</summary>
    public string DomainName { get; set; } = "localhost";
    /// <summary>TCP port the SMTP server listens on.</summary>
    public int Port { get; set; } = 25;
    /// <summary>IP address to bind; <c>0.0.0.0</c> listens on all interfaces.</summary>
    public string BindAddress { get; set; } = "0.0.0.0";
    /// <summary>Whether the server starts automatically when the application launches.</summary>
    public bool StartListeningOnLaunch { get; set; } = true;
    /// <summary>Whether the 8BITMIME extension is advertised.</summary>
    public bool Enable8BitMime { get; set; } = true;
    /// <summary>Whether the SMTPUTF8 extension is advertised.</summary>
    public bool EnableSmtpUtf8 { get; set; } = true;
    /// <summary>Whether client authentication (AUTH) is advertised and accepted.</summary>
    public bool EnableAuthentication { get; set; } = true;
    /// <summary>Whether connections use implicit TLS (SMTPS).</summary>
    public bool ImplicitSsl { get; set; }
    /// <summary>Whether the STARTTLS extension is advertised and accepted on plain connections.</summary>
    public bool EnableStartTls { get; set; }
    /// <summary>Whether clients must authenticate before sending.</summary>
    public bool RequireAuthentication { get; set; }
    /// <summary>Whether clients must use a secure connection.</summary>
    public bool RequireSecureConnection { get; set; }
    /// <summary>Whether plain-text authentication is allowed only over a secure connection.</summary>
    public bool ClearTextAuthenticationOnlyOverSecureConnection { get; set; }
    /// <summary>Whether the <c>XOAUTH2</c> mechanism is advertised and accepted.</summary>
    public bool EnableOAuthAuthentication { get; set; }
    /// <summary>Whether any OAuth2 token is accepted.</summary>
    public bool AcceptAnyOAuthToken { get; set; } = true;
    /// <summary>The username accepted (or required) for <c>XOAUTH2</c>.</summary>
    public string OAuthUserName { get; set; } = string.Empty;
    /// <summary>SHA-256 hash of the required OAuth2 Bearer token.</summary>
    public string OAuthAccessTokenHash { get; set; } = string.Empty;
    /// <summary>The required OAuth2 Bearer token entered in the UI; never persisted (see <see cref="OAuthAccessTokenHash"/>).</summary>
    [JsonIgnore]
    public string OAuthAccessToken { get; set; } = string.Empty;
    /// <summary>Whether <c>XOAUTH2</c> is advertised only over a secure connection.</summary>
    public bool OAuthRequiresSecureConnection { get; set; } = true;
    /// <summary>Whether clients must authenticate with <c>XOAUTH2</c>.</summary>
    public bool RequireOAuthAuthentication { get; set; }
    /// <summary>Whether to advertise the SIZE extension (RFC 1870).</summary>
    public bool EnableSizeExtension { get; set; } = true;
    /// <summary>Largest accepted message in bytes, advertised in the SIZE parameter; 0 = no limit.</summary>
    public long MaxMessageSizeBytes { get; set; } = 0;

    /// <summary>Path of a PKCS#12 (.pfx) certificate used for TLS.</summary>
    public string CertificatePath { get; set; } = string.Empty;
    /// <summary>Password of the PKCS#12 certificate; empty when it is not password-protected.</summary>
    public string CertificatePassword { get; set; } = string.Empty;
    /// <summary>Milliseconds an idle client may hold an SMTP connection open before it is closed.</summary>
    public int ReceiveTimeoutMs { get; set; } = 30000;

    // ---- SMTP fault simulation (disabled by default) ----

    /// <summary>Whether simulated SMTP faults are injected.</summary>
    public bool EnableSmtpErrorSimulation { get; set; }
    /// <summary>The stage at which a simulated fault is returned.</summary>
    public SmtpSimulationStage SmtpSimulationStage { get; set; } = SmtpSimulationStage.RcptTo;
    /// <summary>The three-digit SMTP response code returned for a simulated fault.</summary>
    public int SmtpSimulationResponseCode { get; set; } = 450;
    /// <summary>The response text returned for a simulated fault.</summary>
    public string SmtpSimulationResponseMessage { get; set; } = "4.2.0 Mailbox temporarily unavailable";
    /// <summary>A response delay in milliseconds applied to simulated faults; 0 = none.</summary>
    public int SmtpSimulationDelayMs { get; set; } = 0;
    /// <summary>Whether to disconnect the client after a simulated fault.</summary>
    public bool SmtpSimulationDisconnect { get; set; } = false;
    /// <summary>Whether the simulated fault is temporary (4xx) or permanent (5xx).</summary>
    public SmtpSimulationMode SmtpSimulationMode { get; set; } = SmtpSimulationMode.Error4xx;
    /// <summary>The percentage (1-100) of transactions that receive a simulated fault; 100 = every time.</summary>
    public int SmtpSimulationProbabilityPercent { get; set; } = 100;
    /// <summary>A case-insensitive substring that a message sender must contain for the fault to apply; empty = any.</summary>
    public string SmtpSimulationSenderContains { get; set; } = string.Empty;
    /// <summary>A case-insensitive substring that a message recipient must contain for the fault to apply; empty = any.</summary>
    public string SmtpSimulationRecipientContains { get; set; } = string.Empty;
    /// <summary>A case-insensitive substring that a message subject must contain for the fault to apply; empty = any.</summary>
    public string SmtpSimulationSubjectContains { get; set; } = string.Empty;

    /// <summary>Whether the POP3 mailbox service is enabled.</summary>
    public bool PopEnabled { get; set; }
    /// <summary>IP address for the POP3 service; <c>0.0.0.0</c> listens on all interfaces.</summary>
    public string PopBindAddress { get; set; } = "127.0.0.1";
    /// <summary>TCP port for the POP3 service.</summary>
    public int PopPort { get; set; } = 110;
    /// <summary>Whether implicit TLS (POP3S) is served on the POP3 port instead of plain.</summary>
    public bool PopImplicitTls { get; set; }
    /// <summary>Whether the STLS extension is advertised on plain POP3 connections.</summary>
    public bool PopStartTls { get; set; }
    /// <summary>Whether POP3 users must use STLS or implicit TLS before authenticating.</summary>
    public bool PopRequireTls { get; set; }
    /// <summary>Accept any POP3 credentials; when false the username and password below must match.</summary>
    public bool PopAcceptAnyCredentials { get; set; } = true;
    /// <summary>POP3 username required when credentials are not accepted blindly.</summary>
    public string PopUserName { get; set; } = "test";
    /// <summary>SHA-256 hash of the POP3 password.</summary>
    public string PopPasswordHash { get; set; } = string.Empty;

    /// <summary>Whether the IMAP4rev1 mailbox service is enabled.</summary>
    public bool ImapEnabled { get; set; }
    /// <summary>IP address for the IMAP service; <c>0.0.0.0</c> listens on all interfaces.</summary>
    public string ImapBindAddress { get; set; } = "127.0.0.1";
    /// <summary>TCP port for the IMAP service.</summary>
    public int ImapPort { get; set; } = 143;
    /// <summary>Whether implicit TLS (IMAPS) is served on the IMAP port instead of plain.</summary>
    public bool ImapImplicitTls { get; set; }
    /// <summary>Whether the STARTTLS extension is advertised on plain IMAP connections.</summary>
    public bool ImapStartTls { get; set; }
    /// <summary>Whether IMAP users must use STARTTLS or implicit TLS before authenticating.</summary>
    public bool ImapRequireTls { get; set; }
    /// <summary>Accept any IMAP credentials; when false the username and password below must match.</summary>
    public bool ImapAcceptAnyCredentials { get; set; } = true;
    /// <summary>IMAP username required when credentials are not accepted blindly.</summary>
    public string ImapUserName { get; set; } = "test";
    /// <summary>SHA-256 hash of the IMAP password.</summary>
    public string ImapPasswordHash { get; set; } = string.Empty;

    /// <summary>Stores the SHA-256 hash of a new POP3 password.</summary>
    public void SetPopPassword(string password)
    {
        if (password.Length > 0)
            PopPasswordHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }

    /// <summary>Whether the given POP3 credentials may authenticate.</summary>
    public bool MatchesPopCredentials(string user, string password)
    {
        if (PopAcceptAnyCredentials)
            return true;
        if (!string.Equals(user, PopUserName, StringComparison.Ordinal))
            return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(PopPasswordHash),
                SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Stores the SHA-256 hash of a new IMAP password.</summary>
    public void SetImapPassword(string password)
    {
        if (password.Length > 0)
            ImapPasswordHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }

    /// <summary>Whether the given IMAP credentials may authenticate.</summary>
    public bool MatchesImapCredentials(string user, string password)
    {
        if (ImapAcceptAnyCredentials)
            return true;
        if (!string.Equals(user, ImapUserName, StringComparison.Ordinal))
            return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(ImapPasswordHash),
                SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "smtp4devlite", "settings.json");

    /// <summary>Reads persisted settings, falling back to defaults on missing or corrupt files.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings to disk as indented JSON.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Whether an OAuth2 Bearer token is currently stored.</summary>
    public bool HasOAuthAccessToken => !string.IsNullOrEmpty(OAuthAccessTokenHash);

    /// <summary>Hashes and stores a new OAuth2 Bearer token; the plaintext token is never persisted.</summary>
    public void SetOAuthAccessToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return;
        OAuthAccessTokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        OAuthAccessToken = string.Empty;
    }

    /// <summary>Whether the given OAuth2 Bearer token matches the configured one.</summary>
    public bool MatchesOAuthAccessToken(string token)
    {
        if (string.IsNullOrEmpty(OAuthAccessTokenHash))
            return false;
        var stored = Convert.FromHexString(OAuthAccessTokenHash);
        var presented = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return CryptographicOperations.FixedTimeEquals(stored, presented);
    }
}
