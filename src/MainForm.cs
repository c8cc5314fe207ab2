/*
 * Main window of the reader, built in the constructor from controls held in fields and driven by
 * ReaderApp through the Show methods, while its buttons and menu items call back into ReaderApp.
 * ShowReaders runs on reader changes, ShowReading during a read, and ShowResult or ShowError when
 * it ends. The showingOutcome flag keeps a result or error on screen while reader updates refresh
 * only the reader line, and the flag is cleared when a new read starts. Send now is enabled only
 * in ShowOutbox, from the flag ShowAccount last stored, so the outbox must be shown again after
 * the account changes.
 */
using HgvCard.Core;
using HgvCard.Core.Pcsc;

namespace HgvCardReader;

sealed class MainForm : Form
{
    readonly ReaderApp app;

    /// <summary>
    /// Field initializers run before this body, so every control already exists here. Adding
    /// controls to the one-column table sets their top-to-bottom order.
    /// </summary>
    public MainForm(ReaderApp app)
    {
        this.app = app;
        Text = "HGV Card Reader " + AppInfo.Version;
        Icon = Platform.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(0, 0, 0, 12);

        var menu = BuildMenu();
        MainMenuStrip = menu;

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 16, 20, 4),
        };
        // The 440 column matches the MaximumSize width of the labels, so long text wraps inside
        // the window instead of widening it.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 440));

        layout.Controls.Add(headline);
        layout.Controls.Add(detail);
        layout.Controls.Add(progress);
        layout.Controls.Add(readerLine);

        layout.Controls.Add(Group("Last card", lastCard, Row(openWeb, showFile)));

        layout.Controls.Add(Group("HGV account",
            Row(signedInLine, signInBtn),
            Row(outbox, sendNow)));

        layout.Controls.Add(Row(readNow,
            Button("Settings…", (_, _) => app.EditSettings())));

        // Docking is laid out from the last control added backwards, so the menu strip takes the
        // top edge first and the Fill layout gets the rest.
        Controls.Add(layout);
        Controls.Add(menu);

        openWeb.Click += (_, _) => Platform.Open("https://app.cardportal.example/card");
        // Does nothing until ShowResult has stored a path.
        showFile.Click += (_, _) => { if (lastPath is string p) Platform.ShowInExplorer(p); };
        // One button toggles, using the signed-in flag that ShowAccount stored.
        signInBtn.Click += (_, _) => { if (signedIn) app.SignOutAsync(); else app.SignIn(); };
        sendNow.Click += (_, _) => app.FlushAsync();
        readNow.Click += (_, _) => app.ReadAsync(null);

        lastCard.Text = "No card read yet. Cards are saved in Documents › HGV Driver Companion › Cards.";
        // An empty reader list puts the window in the connect-your-reader state and disables Read
        // card now.
        ShowReaders(System.Array.Empty<ReaderSlot>(), reading: false);
    }

    MenuStrip BuildMenu()
    {
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&Read card now", Keys.Control | Keys.R, () => app.ReadAsync(null)));
        file.DropDownItems.Add(Item("&Open cards folder", Keys.Control | Keys.O, () => Platform.ShowInExplorer(app.CardsFolder)));
        file.DropDownItems.Add(Item("&Settings…", Keys.Control | Keys.Oemcomma, app.EditSettings));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Keys.Control | Keys.Q, app.Exit));

        var account = new ToolStripMenuItem("&Account");
        signInItem.Click += (_, _) => app.SignIn();
        signOutItem.Click += (_, _) => app.SignOutAsync();
        account.DropDownItems.Add(signInItem);
        account.DropDownItems.Add(signOutItem);
        account.DropDownItems.Add(Item("Send waiting card files", Keys.Control | Keys.U, () => app.FlushAsync()));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("Open app.cardportal.example", Keys.Control | Keys.W, () => Platform.Open("https://app.cardportal.example/card")));
        help.DropDownItems.Add(Item("Download the latest version", Keys.None, () => Platform.Open("https://download.cardportal.example/hgv-card-reader-win-latest.zip")));
        help.DropDownItems.Add(Item("Support", Keys.F1, () => Platform.Open("https://cardportal.example/support/")));
        help.DropDownItems.Add(Item("Privacy", Keys.None, () => Platform.Open("https://cardportal.example/privacy/")));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("About HGV Card Reader", Keys.None, About));

        return new MenuStrip { Items = { file, account, help } };
    }

    static ToolStripMenuItem Item(string text, Keys keys, Action action)
    {
        var item = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        // Only this shortcut gets a custom display string; every other item shows the text
        // WinForms derives from ShortcutKeys.
        if (keys == (Keys.Control | Keys.Oemcomma)) item.ShortcutKeyDisplayString = "Ctrl+,";
        item.Click += (_, _) => action();
        return item;
    }

    void About()
    {
        MessageBox.Show(this,
            $"HGV Card Reader {AppInfo.Version}\n\n" +
            "Reads your tachograph driver card with a USB card reader and sends the file to your " +
            "HGV account, so it appears on app.cardportal.example and in the HGV Driver Companion apps.\n\n" +
            "No analytics, no tracking.\n\n" +
            "© 2026 VALTAREL LIMITED",
            "About HGV Card Reader", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static Button Button(string text, EventHandler click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += click;
        return b;
    }

    /// <summary>
    /// One non-wrapping horizontal line of controls that fills the column width.
    /// </summary>
    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 2),
            Dock = DockStyle.Fill,
        };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// Stacks the controls in a single column inside a titled group box.
    /// </summary>
    static GroupBox Group(string title, params Control[] controls)
    {
        var stack = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        foreach (var c in controls) stack.Controls.Add(c);
        var box = new GroupBox
        {
            Text = title,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 6, 10, 8),
            Margin = new Padding(0, 4, 0, 8),
        };
        box.Controls.Add(stack);
        return box;
    }

    // ----- States -------------------------------------------------------------

    readonly Label headline = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 14f),
        Margin = new Padding(0, 0, 0, 4),
    };

    /// <summary>
    /// Height 0 in MaximumSize leaves the height unbounded, so the text wraps at 440 and grows
    /// downward.
    /// </summary>
    readonly Label detail = new()
    {
        AutoSize = true,
        MaximumSize = new Size(440, 0),
        ForeColor = SystemColors.GrayText,
    };

    /// <summary>
    /// Hidden until ShowReading runs, and hidden again by any reader update, result or error.
    /// </summary>
    readonly ProgressBar progress = new()
    {
        Dock = DockStyle.Fill,
        Height = 18,
        Maximum = 100,
        Visible = false,
        Margin = new Padding(0, 10, 0, 4),
    };

    readonly Label readerLine = new()
    {
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 4, 0, 8),
    };

    readonly Label lastCard = new() { AutoSize = true, MaximumSize = new Size(440, 0) };

    readonly Button openWeb = new() { Text = "Open app.cardportal.example", AutoSize = true, Visible = false };
    readonly Button showFile = new() { Text = "Show file", AutoSize = true, Visible = false };

    readonly Label signedInLine = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    readonly Button signInBtn = new() { Text = "Sign in…", AutoSize = true };
    readonly Label outbox = new() { AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
    readonly Button sendNow = new() { Text = "Send now", AutoSize = true, Visible = false };
    readonly Button readNow = new() { Text = "Read card now", AutoSize = true };

    readonly ToolStripMenuItem signInItem = new("Sign in…");
    readonly ToolStripMenuItem signOutItem = new("Sign out");

    string? lastPath;
    bool signedIn;
    bool showingOutcome;

    // ----- Driving the window ------------------------------------------------

    /// <summary>The reader line always says what is there, whatever else is on screen.</summary>
    public void ShowReaders(IReadOnlyList<ReaderSlot> slots, bool reading)
    {
        // Reader updates are ignored during a read, so they cannot hide the progress bar or
        // re-enable Read card now.
        if (reading) return;

        progress.Visible = false;
        // Read card now is enabled only if at least one slot holds a card.
        readNow.Enabled = slots.Any(s => s.HasCard);
        // Slots are joined with three spaces, e.g. one empty reader gives "name · no card".
        readerLine.Text = slots.Count == 0
            ? "No card reader connected"
            : string.Join("   ", slots.Select(s => s.ShortName
                + " · " + (s.HasCard ? "card in" : "no card")));
        // After a result or error only the reader line and button change; the headline and detail
        // stay.
        if (showingOutcome) return;

        if (slots.Count == 0)
        {
            Say("Connect your card reader", "Plug in a USB smart card reader (like the Zoweetek). No driver is needed.");
            return;
        }

        // When a card is present and no outcome is shown, the headline keeps whatever text it had.
        if (!slots.Any(s => s.HasCard))
            Say("Put your driver card in the reader", "Chip up and facing in. The card is read by itself.");
    }

    public void ShowReading(double p)
    {
        showingOutcome = false;
        readNow.Enabled = false;
        progress.Visible = true;
        // p is a fraction: 0.456 becomes 45, and values below 0 or above 1 are clamped to 0 and
        // 100.
        progress.Value = Math.Max(0, Math.Min(100, (int)(p * 100)));
        Say($"Reading card… {progress.Value}%", "Keep the card in the reader until the reading finishes (about 20 seconds).");
    }

    public void ShowResult(ReadResult r)
    {
        progress.Visible = false;
        showingOutcome = true;
        lastPath = r.Path;

        // Any UploadState not named here falls to the last arm.
        string sent = r.Upload switch
        {
            UploadState.Sent => "Sent to your HGV account. Open app.cardportal.example › Driver Card to apply it.",
            UploadState.AlreadySent => "Already in your HGV account.",
            UploadState.Queued => "Saved on this PC, not sent yet. " + r.UploadMessage,
            _ => "Saved on this PC (sending is off in Settings).",
        };

        // The headline shows the day count taken from the card data.
        Say($"Card read — {r.Card.Days} days", sent);

        lastCard.Text = $"{r.Card.FullName} · card {r.Card.CardNumber}\n" +
                        $"{r.Card.FirstDay:d MMM yyyy} – {r.Card.LastDay:d MMM yyyy} · {Path.GetFileName(r.Path)}";
        // The web button appears only when the file is in the account, whether just sent or
        // already there.
        openWeb.Visible = r.Upload is UploadState.Sent or UploadState.AlreadySent;
        showFile.Visible = true;
    }

    public void ShowError(string message)
    {
        progress.Visible = false;
        showingOutcome = true;
        Say("The card was not read", message);
        // Set after Say, because Say resets the headline colour.
        headline.ForeColor = Color.Firebrick;
    }

    /// <summary>One line per state, then one action that does what it says.</summary>
    public void ShowAccount(string? email, bool isSignedIn)
    {
        signedIn = isSignedIn;
        // A signed-in state with no email still gets a readable line.
        signedInLine.Text = isSignedIn ? "Signed in as " + (email ?? "your account")
                                       : "Not signed in: card files stay on this PC";
        signInBtn.Text = isSignedIn ? "Sign out" : "Sign in…";
        signInItem.Enabled = !isSignedIn;
        signOutItem.Enabled = isSignedIn;
    }

    public void ShowOutbox(int count)
    {
        // Both the count and Send now are hidden when nothing is waiting.
        outbox.Visible = sendNow.Visible = count > 0;
        // Singular wording for exactly one file; every other count, zero included, uses the
        // plural.
        outbox.Text = count == 1 ? "1 card file waiting to be sent"
                                 : $"{count} card files waiting to be sent";
        sendNow.Enabled = signedIn;
    }

    /// <summary>
    /// Resetting the colour here means a red error headline never carries over to the next message.
    /// </summary>
    void Say(string title, string text)
    {
        headline.ForeColor = SystemColors.ControlText;
        headline.Text = title;
        detail.Text = text;
    }
}
