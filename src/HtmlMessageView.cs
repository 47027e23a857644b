using Microsoft.Web.WebView2.WinForms;

namespace Smtp4DevLite;

/// <summary>The rendered HTML body of a message.</summary>
internal sealed class HtmlMessageView : UserControl
{
    private readonly WebView2 _browser = new() { Dock = DockStyle.Fill };

    public HtmlMessageView(string html)
    {
        Dock = DockStyle.Fill;
        Controls.Add(_browser);
        // The browser can start only once the control has a window.
        Load += async (_, _) =>
        {
            try
            {
                await _browser.EnsureCoreWebView2Async();
                _browser.CoreWebView2!.NavigateToString(html);
            }
            catch (Exception exception)
            {
                Controls.Clear();
                Controls.Add(new Label { Dock = DockStyle.Fill, Text = UiText.Format($"HTMLを表示できませんでした。\n\n{exception.Message}") });
            }
        };
    }
}
