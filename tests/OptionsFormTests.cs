/*
 * Drives OptionsForm through controls found by accessible name or caption. It checks what OK and
 * Cancel do to the AppSettings object passed in and to what AppSettings.Load returns afterwards.
 * Three dialogs run in turn, and each builds on the values the previous one left.
 */
namespace Smtp4DevLite.Tests;

[Collection("Window")]
public class OptionsFormTests
{
    [Fact]
    public void OkWritesChangedValuesAndTypedPasswordsCancelKeepsThem()
    {
        WindowTests.OnUiThread(() =>
        {
            var settings = new AppSettings { PopAcceptAnyCredentials = false, PopUserName = "user", Language = UiLanguage.Chinese };
            settings.SetPopPassword("old");
            using (var dialog = new OptionsForm(settings))
            {
                dialog.Show();
                WindowTests.Find<NumericUpDown>(dialog, box => box.AccessibleName == "Response code").Value = 503;
                WindowTests.Find<ComboBox>(dialog, box => box.AccessibleName == "Stage").SelectedItem = "DataEnd";
                WindowTests.Find<CheckBox>(dialog, box => box.Text == "Enable IMAP").Checked = true;
                // The password box is masked. Typing into it replaces the stored password, as the
                // credential checks after OK show.
                var password = WindowTests.Find<TextBox>(dialog, box => box.AccessibleName == "Password (empty = unchanged)");
                Assert.True(password.UseSystemPasswordChar);
                password.Text = "new";
                WindowTests.Find<Button>(dialog, button => button.Text == "OK").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            Assert.Equal(503, settings.SmtpSimulationResponseCode);
            Assert.Equal(SmtpSimulationStage.DataEnd, settings.SmtpSimulationStage);
            Assert.True(settings.ImapEnabled);
            // Language was never touched in the dialog, so OK keeps fields it did not change.
            Assert.Equal(UiLanguage.Chinese, settings.Language);
            Assert.True(settings.MatchesPopCredentials("user", "new"));
            Assert.False(settings.MatchesPopCredentials("user", "old"));
            var saved = AppSettings.Load();
            Assert.Equal(503, saved.SmtpSimulationResponseCode);
            Assert.True(saved.MatchesPopCredentials("user", "new"));

            // Here the password box is left empty, which keeps 'new', while the code 404 is still
            // saved.
            using (var dialog = new OptionsForm(saved))
            {
                dialog.Show();
                WindowTests.Find<NumericUpDown>(dialog, box => box.AccessibleName == "Response code").Value = 404;
                WindowTests.Find<Button>(dialog, button => button.Text == "OK").PerformClick();
            }
            Assert.True(saved.MatchesPopCredentials("user", "new"));
            using (var dialog = new OptionsForm(saved))
            {
                dialog.Show();
                WindowTests.Find<NumericUpDown>(dialog, box => box.AccessibleName == "Response code").Value = 555;
                WindowTests.Find<Button>(dialog, button => button.Text == "Cancel").PerformClick();
            }
            // Cancel applies nothing: 555 reaches neither the object nor the loaded settings.
            Assert.Equal(404, saved.SmtpSimulationResponseCode);
            Assert.Equal(404, AppSettings.Load().SmtpSimulationResponseCode);
        });
    }
}
