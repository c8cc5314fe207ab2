/*
 * Runs a two-step email sign-in in a modal dialog. SendAsync asks the server to email a code and
 * unlocks the code box. VerifyAsync then trades the address and the code for a token and an
 * account. Result stays null unless verification succeeds, and only then does the dialog close
 * with OK, which is what ReaderApp checks. Errors from either step are shown in red in the status
 * label and leave the dialog open.
 */
using HgvCard.Core.Sync;

namespace HgvCardReader;

/// <summary>
/// Sign in with your email: we send a 6-digit code, you type it here.
/// </summary>
sealed class SignInForm : Form
{
    readonly HgvApi api;
    readonly TextBox email = new() { Width = 260 };
    /// <summary>
    /// Stays disabled until a code has been sent, and takes six characters at most.
    /// </summary>
    readonly TextBox code = new() { Width = 120, MaxLength = 6, Enabled = false };
    readonly Button send = new() { Text = "Send code", AutoSize = true };
    readonly Button ok = new() { Text = "Sign in", AutoSize = true, Enabled = false };
    readonly Label status = new() { AutoSize = true, MaximumSize = new Size(400, 0), ForeColor = SystemColors.GrayText };

    /// <summary>
    /// Set only when VerifyAsync succeeds.
    /// </summary>
    public (string Token, Account Account)? Result { get; private set; }

    public SignInForm(HgvApi api)
    {
        this.api = api;
        Text = "Sign in to your HGV account";
        Icon = Platform.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var explanation = new Label
        {
            Text = "Use the email of your HGV Driver Companion account (the same as on your phone or Mac). " +
                   "We send you a 6-digit code.",
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Margin = new Padding(0, 0, 0, 10),
        };

        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Padding = new Padding(16) };
        layout.Controls.Add(explanation, 0, 0);
        layout.SetColumnSpan(explanation, 3);

        layout.Controls.Add(new Label { Text = "Email", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(email, 1, 1);
        layout.Controls.Add(send, 2, 1);

        layout.Controls.Add(new Label { Text = "Code", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        layout.Controls.Add(code, 1, 2);

        layout.Controls.Add(status, 0, 3);
        layout.SetColumnSpan(status, 3);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 3);

        Controls.Add(layout);
        // Enter sends the code at first; SendAsync later moves it to the Sign in button.
        AcceptButton = send;
        CancelButton = cancel;

        send.Click += async (_, _) => await SendAsync();
        ok.Click += async (_, _) => await VerifyAsync();
        // Sign in is enabled only when the trimmed code is exactly six characters long.
        code.TextChanged += (_, _) => ok.Enabled = code.Text.Trim().Length == 6;
    }

    async Task SendAsync()
    {
        var address = email.Text.Trim();
        // Only the presence of an at sign is checked here.
        if (!address.Contains("@"))
        {
            Problem("Type your email address.");
            return;
        }
        // Disabled while the request runs, so repeated clicks do not ask for several codes.
        send.Enabled = false;
        status.ForeColor = SystemColors.GrayText;
        status.Text = "Sending the code…";
        try
        {
            // When the call returns a code, it is added to the status text, marked as coming from
            // a test server.
            var devCode = await api.StartEmailAsync(address);
            status.Text = "We sent a code to " + address + ". It works for 10 minutes."
                        + (devCode is null ? "" : " (Test server: " + devCode + ")");
            code.Enabled = true;
            code.Focus();
            AcceptButton = ok;                   // Enter now means "that code is right"
        }
        catch (Exception e) when (e is OfflineException or ServerException)
        {
            Problem(e.Message);
        }
        finally
        {
            // Whatever the outcome, the button comes back as Send again so another code can be
            // asked for.
            send.Enabled = true;
            send.Text = "Send again";
        }
    }

    async Task VerifyAsync()
    {
        // Disabled during the request to block a second attempt; it is enabled again only after a
        // failure.
        ok.Enabled = false;
        status.ForeColor = SystemColors.GrayText;
        status.Text = "Signing in…";
        try
        {
            // The email box is read again here, so it must still hold the address the code was
            // sent to. The device is named after this computer.
            Result = await api.VerifyEmailAsync(email.Text.Trim(), code.Text.Trim(),
                name: Environment.MachineName + " (Windows card reader)");
            // Setting OK before Close is what makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e) when (e is OfflineException or ServerException or NotSignedInException)
        {
            Problem(e.Message);
            ok.Enabled = true;
        }
    }

    void Problem(string message)
    {
        // Problems are shown in red; both SendAsync and VerifyAsync set the colour back to gray
        // before each attempt.
        status.ForeColor = Color.Firebrick;
        status.Text = message;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Puts the cursor in the email box as soon as the dialog appears.
        email.Focus();
    }
}
