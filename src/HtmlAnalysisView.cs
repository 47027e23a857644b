using System.Text.RegularExpressions;

namespace Smtp4DevLite;

/// <summary>
/// What an HTML body holds that a mail developer checks: its links, its images and where they come
/// from, and the elements that mail programs commonly block.
/// </summary>
internal sealed class HtmlAnalysisView : UserControl
{
    private static readonly Regex Element = new(@"<(a|img|script|iframe|form|object|embed|link)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public HtmlAnalysisView(string html)
    {
        Dock = DockStyle.Fill;
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        list.Columns.Add(UiText.Get("種類"), 150);
        list.Columns.Add(UiText.Get("内容"), 380);
        list.Columns.Add(UiText.Get("備考"), 200);
        foreach (var row in Analyze(html))
            list.Items.Add(new ListViewItem(row));
        if (list.Items.Count == 0)
            list.Items.Add(new ListViewItem([UiText.Get("結果"), UiText.Get("確認が必要な要素は見つかりませんでした。"), ""]));
        Controls.Add(list);
    }

    private static IEnumerable<string[]> Analyze(string html)
    {
        foreach (Match match in Element.Matches(html))
        {
            var name = match.Groups[1].Value.ToLowerInvariant();
            var tag = match.Value;
            if (name == "a")
            {
                if (Attribute(tag, "href") is { } href)
                    yield return [UiText.Get("リンク"), Shorten(href), ""];
            }
            else if (name == "img")
            {
                var source = Attribute(tag, "src") ?? string.Empty;
                yield return [UiText.Get("画像"), Shorten(source),
                    // MailParser has already turned the cid: references it could resolve into data: URIs.
                    source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) || source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                        ? UiText.Get("メッセージ内 (cid:/data:)") : UiText.Get("外部")];
            }
            else if (name != "link" || (Attribute(tag, "rel") ?? "").IndexOf("stylesheet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var target = Attribute(tag, "src") ?? Attribute(tag, "href") ?? Attribute(tag, "action") ?? Attribute(tag, "data") ?? "";
                yield return [UiText.Get("ブロックされやすい要素"), Shorten($"<{name}> {target}".TrimEnd()),
                    UiText.Get("多くのメールソフトでブロックされます")];
            }
        }
    }

    private static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, $@"\s{name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value : null;
    }

    /// <summary>Embedded images can be very long data: URIs; the list shows their start.</summary>
    private static string Shorten(string value) => value.Length > 120 ? value[..120] + "…" : value;
}
