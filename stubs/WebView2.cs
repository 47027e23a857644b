// Stand-in for the Microsoft.Web.WebView2 WinForms control: the real control crashes under Mono and
// the Edge WebView2 runtime is not on these machines. It only shows the document it is given as
// read-only text, with just the members that the program calls.
namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        private readonly TextBox _view;

        internal CoreWebView2(TextBox view) => _view = view;

        public void NavigateToString(string htmlContent) => _view.Text = htmlContent;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox _view = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both
        };

        public WebView2() => Controls.Add(_view);

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(_view);
            return Task.CompletedTask;
        }
    }
}
