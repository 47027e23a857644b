// What .NET Framework 4.8 lacks and Polyfill does not give, each piece only as big as its callers need.
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks MailParser's regex methods; on net48 no generator runs, so the bodies are below.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        /// <summary>
        /// Nothing here builds a regex from Pattern; on net48 the regexes are the fields in
        /// MailParser below, so a pattern change must be made in both places.
        /// </summary>
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace System.Net.Security
{
    /// <summary>
    /// Only the three members the extension below forwards to the net48 overload. SslProtocols.None
    /// leaves the protocol choice to the operating system.
    /// </summary>
    internal sealed class SslServerAuthenticationOptions
    {
        public X509Certificate? ServerCertificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.None;
        public bool ClientCertificateRequired { get; set; }
    }
}

namespace Smtp4DevLite
{
    internal static partial class MailParser
    {
        /// <summary>
        /// Captures the id after "cid:" up to whitespace, a quote, an angle bracket or ")"; for
        /// example, src="cid:logo%40here" captures logo%40here.
        /// </summary>
        private static readonly Regex CidReference = new(@"cid:([^\s""'<>\)]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Groups are charset, B or Q, and encoded text. Trailing whitespace is consumed only when
        /// another encoded word follows, so folded adjacent words join with no space between them.
        /// </summary>
        private static readonly Regex EncodedWord = new(@"=\?([^?]+)\?([bqBQ])\?([^?]+)\?=(?:\s+(?==\?[^?]+\?[bqBQ]\?[^?]+\?=))?");

        /// <summary>
        /// Each call returns the same shared instance, built once.
        /// </summary>
        private static partial Regex CidReferenceRegex() => CidReference;
        private static partial Regex EncodedWordRegex() => EncodedWord;
    }

    /// <summary>What the modern Windows Forms SDK generates for Program.Main.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // WinForms throws if this is called after the first window has been created, so it
            // must stay ahead of any form.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Compatibility
    {
        /// <summary>
        /// Keys are held weakly, so the hint label does not keep a dropped box alive. There is one
        /// label per box.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>The hint shown in grey while the box is empty.</summary>
            public string PlaceholderText
            {
                // Reading never creates a label; a box that was never given a hint reads as empty.
                get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : string.Empty;
                // The label and its handlers are created on the first set only; later sets just
                // replace the text.
                set => Placeholders.GetValue(box, owner =>
                {
                    var hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => owner.Focus();
                    owner.TextChanged += (_, _) => hint.Visible = owner.TextLength == 0;
                    owner.Controls.Add(hint);
                    return hint;
                }).Text = value;
            }
        }

        public static async Task AuthenticateAsServerAsync(this SslStream stream,
            SslServerAuthenticationOptions options, CancellationToken cancellationToken)
        {
            // net48 takes no token: cancelling closes the stream, which ends the handshake.
            using (cancellationToken.Register(stream.Dispose))
            {
                try
                {
                    await stream.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired,
                        options.EnabledSslProtocols, checkCertificateRevocation: false).ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Disposing the stream makes the handshake fail with whatever error net48
                    // raises; after cancellation, every such error is reported as cancellation.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        /// <summary>Stops waiting when the token is cancelled and then throws OperationCanceledException.</summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener,
            CancellationToken cancellationToken)
        {
            // Stop closes the listening socket, which faults the pending accept. The listener
            // stays stopped and must be started again before further accepts.
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Lets calls ending in .AsTask() compile where net48 already returns Task&lt;T&gt;; the
        /// same task is returned.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> task) => task;

        /// <summary>
        /// On net48 MatchCollection is not IEnumerable&lt;Match&gt;, so LINQ's Select does not bind
        /// without Cast.
        /// </summary>
        public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector)
            => matches.Cast<Match>().Select(selector);
    }
}
