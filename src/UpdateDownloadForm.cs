using System.Diagnostics;

namespace Smtp4DevLite;

/// <summary>
/// Downloads the installer of a newer version with progress, starts it and closes the program
/// while it installs. A failed download or start shows the error and closes the dialog.
/// </summary>
internal sealed class UpdateDownloadForm : Form
{
    private readonly CancellationTokenSource _cancellation = new();

    public UpdateDownloadForm(UpdateService service, UpdateRelease release)
    {
        Text = UiText.Get("アップグレード");
        ShowIcon = false;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 120);
        var label = new Label
        {
            Text = UiText.Format($"バージョン {release.Version.ToString(3)} をダウンロードしています..."),
            Location = new Point(12, 12),
            AutoSize = true
        };
        var progress = new ProgressBar { Location = new Point(12, 40), Size = new Size(396, 22) };
        var cancel = new Button { Text = UiText.Get("キャンセル"), AutoSize = true, Location = new Point(320, 78) };
        // FormClosed cancels as well, so closing by the title bar also stops the download.
        cancel.Click += (_, _) => { _cancellation.Cancel(); Close(); };
        CancelButton = cancel;
        Controls.AddRange([label, progress, cancel]);
        AppTheme.Apply(this);
        FormClosed += (_, _) => _cancellation.Cancel();
        // Runs after FormClosed has cancelled, so the token is never used after it is disposed.
        Disposed += (_, _) => _cancellation.Dispose();
        Shown += async (_, _) =>
        {
            try
            {
                // Progress created on the UI thread posts each report back to it. Reports must
                // stay within 0 to 100, the bar's default range.
                var path = await service.DownloadAsync(release, new Progress<int>(value => progress.Value = value), _cancellation.Token);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // The program exits only once the installer has started; a failed start falls into
                // the error branch below.
                Application.Exit();
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Cancelling or closing during the download can leave the form disposed, and a
                // message box cannot be owned by a disposed form.
                if (IsDisposed)
                    return;
                MessageBox.Show(this, UiText.Format($"アップグレードできませんでした。\n\n{exception.Message}"), UiText.Get("アップグレード"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        };
    }
}
