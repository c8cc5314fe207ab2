/*
 * Shows a modal settings dialog filled from the current settings. On OK the caller calls Apply to
 * copy the choices back into the settings and then saves them itself. OK and Cancel close the
 * dialog with the usual results. Sign out closes it with Abort, which ReaderApp's EditSettings
 * treats as a request to sign out.
 */
using HgvCard.Core.Storage;
using HgvCard.Core.Sync;

namespace HgvCardReader;

/// <summary>
/// The few things there are to choose.
/// </summary>
sealed class SettingsForm : Form
{
    readonly CheckBox startWithWindows = new() { Text = "Start with Windows (in the tray)", AutoSize = true };
    readonly CheckBox autoUpload = new() { Text = "Send each card file to my HGV account", AutoSize = true };
    readonly CheckBox openWeb = new() { Text = "Open app.drivercard.example after a card is read", AutoSize = true };
    readonly TextBox server = new() { Width = 300 };

    public SettingsForm(Settings settings, bool signedIn)
    {
        Text = "Settings";
        Icon = Platform.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // The toggles start from the saved values, so pressing OK without touching them keeps them
        // as they were.
        startWithWindows.Checked = settings.StartWithWindows;
        autoUpload.Checked = settings.AutoUpload;
        openWeb.Checked = settings.OpenWebAppAfterReading;
        server.Text = settings.Server;

        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Sign out can only be pressed while a token is stored, and it closes the dialog with
        // Abort rather than OK.
        var signOut = new Button { Text = "Sign out", AutoSize = true, DialogResult = DialogResult.Abort, Enabled = signedIn };

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(16) };
        layout.Controls.Add(startWithWindows);
        layout.Controls.Add(autoUpload);
        layout.Controls.Add(openWeb);
        layout.Controls.Add(new Label { Text = "Sync server (leave as it is)", AutoSize = true, Margin = new Padding(0, 12, 0, 2) });
        layout.Controls.Add(server);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0, 16, 0, 0) };
        // With right-to-left flow the first control added sits furthest right: Cancel, then OK,
        // then Sign out.
        buttons.Controls.AddRange(new Control[] { cancel, ok, signOut });
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // Enter presses OK and Escape presses Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Copies the controls into the given settings object but does not save it; the caller does
    /// that.
    /// </summary>
    public void Apply(Settings settings)
    {
        settings.StartWithWindows = startWithWindows.Checked;
        settings.AutoUpload = autoUpload.Checked;
        settings.OpenWebAppAfterReading = openWeb.Checked;
        // The trimmed address is kept only when ServerAddress.IsAllowed accepts it; otherwise the
        // fixed default address is stored instead.
        var value = server.Text.Trim();
        settings.Server = ServerAddress.IsAllowed(value) ? value : "https://sync.drivercard.example";
    }
}
