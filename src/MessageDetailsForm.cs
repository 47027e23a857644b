/*
 * Builds a dialog that shows one received message in one of two layouts, chosen by the inspect
 * flag. In inspect mode it shows two read-only text tabs: a header listing built by FormatHeaders
 * and the raw message source. Otherwise it shows a From/To/Subject strip above tabs for the text
 * body, the rendered HTML body and the MIME part tree. When HTML exists it also adds an HTML
 * analysis tab, whose view is created only on first selection. Plain-text tabs come from
 * CreatePage, and the strip rows come from AddHeaderRow.
 */
using System.Text;

namespace Smtp4DevLite;

internal sealed class MessageDetailsForm : Form
{
    public MessageDetailsForm(ReceivedMessage message, bool inspect)
    {
        Text = inspect
            ? UiText.Format($"詳細 - {message.Subject}")
            : UiText.Format($"メール表示 - {message.Subject}");
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 540);
        MinimumSize = new Size(540, 360);

        if (inspect)
        {
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(CreatePage(UiText.Get("ヘッダー"), FormatHeaders(message)));
            tabs.TabPages.Add(CreatePage(UiText.Get("元のメッセージ"), message.RawMessage));
            Controls.Add(tabs);
        }
        else
        {
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 82,
                Padding = new Padding(10),
                ColumnCount = 2
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddHeaderRow(header, 0, UiText.Get("差出人:"), message.From);
            AddHeaderRow(header, 1, UiText.Get("宛先:"), message.ToDisplay);
            AddHeaderRow(header, 2, UiText.Get("件名:"), message.Subject);

            MessageBodies bodies = message.Bodies;
            var tabs = new TabControl { Dock = DockStyle.Fill };
            if (bodies.Text is not null)
            {
                tabs.TabPages.Add(CreatePage("TEXT", bodies.Text));
            }
            if (bodies.Html is not null)
            {
                var renderPage = new TabPage("HTML");
                renderPage.Controls.Add(new HtmlMessageView(bodies.Html));
                tabs.TabPages.Add(renderPage);
                // Either body may be null. When HTML exists, its tab is selected so the dialog
                // opens on it even though the TEXT tab comes before it.
                tabs.SelectedTab = renderPage;
            }
            // True only when both bodies are null, so the body area never ends up with no tab.
            if (tabs.TabPages.Count == 0)
            {
                tabs.TabPages.Add(CreatePage("TEXT", UiText.Get("表示できる本文がありません。")));
            }
            var mimePage = new TabPage(UiText.Get("MIMEパーツ"));
            mimePage.Controls.Add(new MimePartsView(message.RawMessage));
            tabs.TabPages.Add(mimePage);
            if (bodies.Html is not null)
            {
                TabPage analysisPage = new TabPage(UiText.Get("HTML検査"));
                tabs.TabPages.Add(analysisPage);
                // The analysis view is built lazily on first selection. The Controls.Count check
                // stops later re-selections from adding a second view.
                tabs.Selected += (_, args) =>
                {
                    if (args.TabPage == analysisPage && analysisPage.Controls.Count == 0)
                    {
                        analysisPage.Controls.Add(new HtmlAnalysisView(bodies.Html));
                    }
                };
            }
            // The header is added after the tabs so WinForms docks the top panel first and the
            // Fill tab control takes only the remaining space. With the order reversed, the tabs
            // would fill the whole form underneath the header.
            Controls.Add(tabs);
            Controls.Add(header);
        }
        AppTheme.Apply(this);
    }

    private static TabPage CreatePage(string name, string text)
    {
        var page = new TabPage(name);
        page.Controls.Add(new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Text = text,
            BackColor = Color.White,
            Font = new Font("Consolas", 9.5f),
            WordWrap = false
        });
        return page;
    }

    private static string FormatHeaders(ReceivedMessage message)
    {
        var builder = new StringBuilder();
        // Envelope lines come first, then a blank line, then each stored header as Key: Value in
        // enumeration order. The time is printed in 24-hour form with zero padding.
        builder.AppendLine(UiText.Format($"受信日時: {message.ReceivedAt:yyyy-MM-dd HH:mm:ss}"));
        builder.AppendLine(UiText.Format($"エンベロープ差出人: {message.From}"));
        builder.AppendLine(UiText.Format($"エンベロープ宛先: {message.ToDisplay}"));
        builder.AppendLine();
        foreach(var header in message.Headers)
        {
            builder.AppendLine($"{header.Key}: {header.Value}");
        }
        return builder.ToString();
    }

    private static void AddHeaderRow(TableLayoutPanel panel, int row, string name, string value)
    {
        // RowCount only grows, so rows may be added in any order. For example, adding row 2 to a
        // one-row panel sets RowCount to 3.
        panel.RowCount = Math.Max(panel.RowCount, row + 1);
        panel.Controls.Add(new Label { Text = name, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 0, row);
        // The value label fills its cell and ends with an ellipsis when the text is too long,
        // instead of widening the column.
        panel.Controls.Add(new Label { Text = value, AutoEllipsis = true, Dock = DockStyle.Fill }, 1, row);
    }
}
