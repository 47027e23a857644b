/*
 * Shows the MIME structure of one raw message as a tree and lets the user inspect and save single
 * parts. The constructor parses the message text with MimeKit and builds the tree through
 * recursive BuildNode calls, tagging each node with its entity. Selecting a node runs ShowPart,
 * which fills the info, header and content tabs. The save button writes the bytes DecodePart
 * returns for the selected node to a file the user picks. The parsed message and the current
 * preview image are kept in fields so Dispose can release them.
 */
using System.Text;
using MimeKit;

namespace Smtp4DevLite;

internal sealed class MimePartsView : UserControl
{
    private const int PreviewLimit = 65536;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly TextBox _properties = TextBoxForPreview();
    private readonly TextBox _headers = TextBoxForPreview();
    private readonly TextBox _content = TextBoxForPreview();
    /// <summary>
    /// Shares the content tab with _content, and ShowPart toggles which of the two is visible.
    /// </summary>
    private readonly PictureBox _image = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private readonly Button _save = new() { Text = UiText.Get("選択したパーツを保存..."), AutoSize = true, Enabled = false };
    private MimeMessage? _message;

    public MimePartsView(string rawMessage)
    {
        Dock = DockStyle.Fill;
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Size = new Size(730, 350),
            SplitterDistance = 230,
            Panel1MinSize = 120,
            Panel2MinSize = 180
        };
        split.Panel1.Controls.Add(_tree);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        AddTab(tabs, UiText.Get("情報"), _properties);
        AddTab(tabs, UiText.Get("ヘッダー"), _headers);
        var contentPage = AddTab(tabs, UiText.Get("内容"), _content);
        contentPage.Controls.Add(_image);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(3) };
        bottom.Controls.Add(_save);
        // The tabs go in before the bottom bar so the bar is docked first and the Fill tabs get
        // the rest of the panel.
        split.Panel2.Controls.Add(tabs);
        split.Panel2.Controls.Add(bottom);
        Controls.Add(split);

        _tree.AfterSelect += (_, e) => ShowPart(e.Node?.Tag as MimeEntity);
        _save.Click += (_, _) => SavePart();
        try
        {
            // Registers the legacy code page encodings that .NET does not include by default, so
            // parts declared in such charsets can be decoded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var raw = new MemoryStream(Encoding.UTF8.GetBytes(rawMessage));
            _message = MimeMessage.Load(raw);
            if(_message.Body is null)
            {
                _properties.Text = UiText.Get("MIME本文がありません。");
            }
            else
            {
                // The root is numbered 1, and BuildNode gives its children dotted paths. Selecting
                // the root fires AfterSelect, so its details show at once.
                _tree.Nodes.Add(BuildNode(_message.Body, "1", 0));
                _tree.ExpandAll();
                _tree.SelectedNode = _tree.Nodes[0];
            }
        }
        catch(Exception exception) when(exception is FormatException or IOException)
        {
            // A parse failure is reported in the info tab and leaves the tree empty.
            _properties.Text = UiText.Format($"MIMEパーツを解析できませんでした。{Environment.NewLine}{exception.Message}");
        }
    }

    private static TreeNode BuildNode(MimeEntity entity, string path, int depth)
    {
        // The label is the path, the MIME type, the file name if there is one, and at most one
        // marker. The attachment marker wins over the Content-ID marker, giving labels such as
        // "1.2  image/png — logo.png" plus a marker.
        var name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
        var label = path + "  " + entity.ContentType.MimeType;
        if(!string.IsNullOrEmpty(name))
        {
            label += " — " + name;
        }
        if(entity.IsAttachment)
        {
            label += UiText.Get(" [添付]");
        }
        else if(!string.IsNullOrEmpty(entity.ContentId))
        {
            label += UiText.Get(" [埋め込み]");
        }
        var node = new TreeNode(label) { Tag = entity };
        // Nesting stops at depth 64 with an untagged note node. Selecting that note passes null to
        // ShowPart, which clears the tabs and disables saving.
        if(depth >= 64)
        {
            node.Nodes.Add(UiText.Get("これより深い階層は表示を省略します。"));
            return node;
        }
        if(entity is Multipart multipart)
        {
            for(var index = 0; index < multipart.Count; index++)
            {
                // Children are numbered from 1, so the second child of 1.3 is 1.3.2. An attached
                // message gets one child, its body, at path.1.
                node.Nodes.Add(BuildNode(multipart[index], $"{path}.{index + 1}", depth + 1));
            }
        }
        else if(entity is MessagePart messagePart && messagePart.Message?.Body is not null)
        {
            node.Nodes.Add(BuildNode(messagePart.Message.Body, path + ".1", depth + 1));
        }
        return node;
    }

    private void ShowPart(MimeEntity? entity)
    {
        // The old image is disposed and every tab is reset first, so nothing from the previous
        // selection remains.
        _image.Image?.Dispose();
        _image.Image = null;
        _image.Visible = false;
        _content.Visible = true;
        _content.Clear();
        _headers.Clear();
        _properties.Clear();
        // Multiparts cannot be saved, because DecodePart returns no bytes for them.
        _save.Enabled = entity is MimePart or MessagePart;
        if(entity is null)
        {
            return;
        }
        _headers.Text = string.Join(Environment.NewLine, entity.Headers.Select(header => header.Field + ": " + header.Value));
        var info = new StringBuilder();
        info.AppendLine(UiText.Format($"MIMEタイプ: {entity.ContentType.MimeType}"));
        info.AppendLine(UiText.Format($"ファイル名: {entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? UiText.Get("（なし）")}"));
        info.AppendLine(UiText.Format($"文字コード: {entity.ContentType.Charset ?? UiText.Get("（指定なし）")}"));
        info.AppendLine(UiText.Format($"転送エンコード: {entity.Headers[HeaderId.ContentTransferEncoding] ?? UiText.Get("（指定なし）")}"));
        info.AppendLine($"Content-Disposition: {entity.ContentDisposition?.Disposition ?? UiText.Get("（指定なし）")}");
        info.AppendLine($"Content-ID: {entity.ContentId ?? UiText.Get("（なし）")}");
        try
        {
            if(entity is Multipart multipart)
            {
                info.AppendLine(UiText.Format($"子パーツ数: {multipart.Count}"));
                info.AppendLine($"Boundary: {multipart.Boundary}");
                _content.Text = UiText.Get("複数のパーツをまとめるコンテナーです。左のツリーで子パーツを選択してください。");
            }
            else
            {
                var data = DecodePart(entity);
                info.AppendLine(UiText.Format($"デコード後のサイズ: {data.Length:N0} バイト"));
                if(entity is TextPart text)
                {
                    var body = text.Text;
                    // Text is cut at 65536 characters, with a note added. Saving still writes the
                    // full decoded part.
                    _content.Text = body.Length > PreviewLimit
                        ? body[..PreviewLimit] + UiText.Get("\r\n（表示を省略しました。保存すると全内容を確認できます。）")
                        : body;
                }
                else if(entity is MessagePart)
                {
                    // The embedded message is shown as its serialized bytes read as UTF-8, up to
                    // 65536 bytes.
                    _content.Text = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, PreviewLimit)) + (data.Length > PreviewLimit ? UiText.Get("\r\n（表示を省略しました。）") : "");
                }
                else if(entity.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase) && TryShowImage(data))
                {
                    // Reached only when the media type is image and TryShowImage decoded the data.
                    // Any other part falls through to the hex dump.
                    _content.Visible = false;
                }
                else
                {
                    _content.Text = HexPreview(data);
                }
            }
        }
        catch(Exception exception) when(exception is FormatException or IOException or ArgumentException or NotSupportedException)
        {
            // A decode error replaces only the content text. The info gathered before the error
            // still shows, because _properties is filled after the try.
            _content.Text = UiText.Format($"このパーツを表示できませんでした。{Environment.NewLine}{exception.Message}");
        }
        _properties.Text = info.ToString();
    }

    private bool TryShowImage(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var image = Image.FromStream(stream);
            // GDI+ needs an image's source stream for the image's lifetime, so the image is copied
            // into a new Bitmap. The copy lets the stream and the loaded image be disposed here.
            _image.Image = new Bitmap(image);
            _image.Visible = true;
            return true;
        }
        catch(Exception exception) when(exception is ArgumentException or OutOfMemoryException)
        {
            // GDI+ reports undecodable data as ArgumentException or OutOfMemoryException.
            // Returning false sends the caller to the hex preview.
            return false;
        }
    }

    internal static byte[] DecodePart(MimeEntity entity)
    {
        using var output = new MemoryStream();
        if(entity is MimePart part)
        {
            // The content is decoded from its transfer encoding. A part with no content yields an
            // empty array, as do multiparts and message parts that hold no message.
            part.Content?.DecodeTo(output);
        }
        else if(entity is MessagePart message && message.Message is not null)
        {
            // An attached message is written out whole, headers included.
            message.Message.WriteTo(output);
        }
        return output.ToArray();
    }

    private void SavePart()
    {
        if(_tree.SelectedNode?.Tag is not MimeEntity entity)
        {
            return;
        }
        // The file name falls back from the disposition name to the content-type name, then to a
        // default chosen by the kind of part.
        var name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? (entity is MessagePart ? "message.eml" : entity is TextPart text ? (text.IsHtml ? "part.html" : "part.txt") : "part.bin");
        // Backslashes become slashes so GetFileName drops directory parts written in either style:
        // dir\sub\a.txt gives a.txt. Invalid characters then become underscores.
        name = Path.GetFileName(name.Replace('\\', '/'));
        foreach(var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        // A name that ends up blank, such as one that was only a directory, falls back to
        // part.bin.
        using var dialog = new SaveFileDialog
        {
            FileName = string.IsNullOrWhiteSpace(name) ? "part.bin" : name,
            Filter = UiText.Get("すべてのファイル (*.*)|*.*")
        };
        if(dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // The part is decoded again here, so the whole part is written rather than the
            // truncated preview.
            File.WriteAllBytes(dialog.FileName, DecodePart(entity));
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or FormatException)
        {
            MessageBox.Show(this, UiText.Format($"パーツを保存できませんでした。{Environment.NewLine}{exception.Message}"), UiText.Get("MIMEパーツ"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string HexPreview(byte[] data)
    {
        var text = new StringBuilder(UiText.Get("バイナリデータ（16進表示）\r\n"));
        var count = Math.Min(data.Length, PreviewLimit);
        for(var offset = 0; offset < count; offset += 16)
        {
            // Each row holds an 8-digit hex offset and up to 16 bytes. For 20 bytes, the row at
            // 00000000 holds 16 bytes and the row at 00000010 holds 4.
            text.Append($"{offset:X8}  ");
            foreach(var value in data.AsSpan(offset, Math.Min(16, count - offset)))
            {
                text.Append($"{value:X2} ");
            }
            text.AppendLine();
        }
        // A closing note marks dumps that were cut at 65536 bytes.
        if(data.Length > count)
        {
            text.AppendLine(UiText.Get("（表示を省略しました。保存すると全内容を確認できます。）"));
        }
        return text.ToString();
    }

    private static TextBox TextBoxForPreview()
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            BackColor = SystemColors.Window,
            Font = new Font("Consolas", 9.5f)
        };
    }

    private static TabPage AddTab(TabControl tabs, string title, Control control)
    {
        var page = new TabPage(title);
        page.Controls.Add(control);
        tabs.TabPages.Add(page);
        return page;
    }

    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            _image.Image?.Dispose();
            _image.Image = null;
            _message?.Dispose();
        }
        base.Dispose(disposing);
    }
}
