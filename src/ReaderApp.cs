/*
 * Runs the tray application. When the watcher reports a card, ReadAsync reads it and hands the
 * bytes to the card service, which stores the file and may upload it. Files left in the outbox are
 * sent when the one-minute timer ticks, when the network comes back, or after a sign-in or a
 * settings change. Events from the watcher and the network, and the second-launch signal, are
 * passed through Ui so the form is only touched on its own thread. The reading and flushing flags
 * let only one read and one flush run at a time, and a stored token is what counts as signed in.
 */
using System.Net.NetworkInformation;
using HgvCard.Core;
using HgvCard.Core.Pcsc;
using HgvCard.Core.Storage;
using HgvCard.Core.Sync;

namespace HgvCardReader;

/// <summary>
/// The reader, doing its job.
///
/// Nothing starts with a click: when a driver card goes into the reader, the card
/// is read, stored on this PC, and — signed in — sent on to the person's account.
/// </summary>
sealed class ReaderApp : ApplicationContext
{
    readonly AppFolders folders = AppFolders.Default;
    readonly Settings settings;
    readonly TokenStore tokens;
    readonly CardLibrary library;
    readonly CardService service;
    readonly ReaderWatcher watcher = new();
    readonly MainForm form;
    readonly NotifyIcon tray;
    /// <summary>
    /// Ticks every 60 000 ms on the window's thread to retry the outbox.
    /// </summary>
    readonly System.Windows.Forms.Timer outboxTimer = new() { Interval = 60_000 };

    /// <summary>
    /// True while a read is under way; ReadAsync ignores further requests until it clears.
    /// </summary>
    bool reading;
    /// <summary>
    /// Stops a second flush from starting while one is still waiting on the service.
    /// </summary>
    bool flushing;
    /// <summary>
    /// Set by Exit so the FormClosing handler lets the window really close.
    /// </summary>
    bool exiting;
    bool toldAboutTray;
    /// <summary>
    /// What a click on the current balloon does. Each Notify replaces it, so only the latest
    /// balloon's action runs, and null falls back to showing the window.
    /// </summary>
    Action? balloonAction;

    public ReaderApp(bool background, EventWaitHandle show)
    {
        settings = Settings.Load(folders);
        tokens = new TokenStore(folders, Platform.Protect, Platform.Unprotect);
        library = new CardLibrary(folders);
        // The service gets a factory rather than one client, so each call uses the server and
        // token current at that moment. It also gets a check that reports signed in whenever a
        // token is stored.
        service = new CardService(library, Api, () => tokens.Token is not null);

        // Brings the Windows startup entry in line with the saved setting on every launch.
        Platform.SetStartWithWindows(settings.StartWithWindows);

        form = new MainForm(this);
        // Forcing the handle to exist lets Ui call BeginInvoke before the window has ever been
        // shown, as happens when the app starts in the background.
        _ = form.Handle;                        // make sure the window's handle exists at once

        // Closing the window leaves the tray; asking to exit is what stops it.
        form.FormClosing += (_, e) =>
        {
            // Closes asked for by the system or by Exit go through; only a person closing the
            // window is turned into hiding it.
            if (exiting || e.CloseReason != CloseReason.UserClosing)
                return;
            e.Cancel = true;
            form.Hide();
            if (!toldAboutTray)
            {
                toldAboutTray = true;
                Notify("HGV Card Reader is still running",
                    "It reads your driver card by itself when you put it in the reader.", null);
            }
        };

        tray = new NotifyIcon
        {
            Icon = Platform.TrayIcon,
            Text = "HGV Card Reader",
            Visible = true,
            ContextMenuStrip = TrayMenu(),
        };
        tray.DoubleClick += (_, _) => ShowWindow();
        tray.BalloonTipClicked += (_, _) => (balloonAction ?? ShowWindow)();

        // The watcher's events are posted to the window's thread before they touch the form.
        watcher.Changed += slots => Ui(() =>
        {
            form.ShowReaders(slots, reading);
        });
        watcher.CardInserted += name => Ui(() => _ = ReadAsync(name));
        watcher.Start();

        // Try again, and notice when the internet comes back.
        outboxTimer.Tick += (_, _) => _ = FlushAsync();
        outboxTimer.Start();
        // This event is raised off the window's thread, so the flush is posted through Ui. Losing
        // the network does nothing.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (e.IsAvailable)
                Ui(() => _ = FlushAsync());
        };

        // A second launch asks this one to show itself rather than starting again.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => Ui(ShowWindow), null, Timeout.Infinite, false);

        form.ShowAccount(settings.AccountEmail, tokens.Token is not null);
        form.ShowOutbox(library.Outbox().Count);

        if (!background)
            form.Show();

        // Neither call is awaited; their results reach the window through the form's Show methods.
        _ = CheckSessionAsync();
        _ = FlushAsync();
    }

    /// <summary>
    /// Builds a fresh client on every call, so it takes the server from the current settings. The
    /// token is read through a lambda when each request is made.
    /// </summary>
    HgvApi Api() => new(settings.Server, () => tokens.Token);

    public Settings Settings => settings;
    public string CardsFolder => library.CardsFolder;

    /// <summary>Runs an action on the window's thread.</summary>
    void Ui(Action action)
    {
        // Drops the action once the form is gone. The InvalidOperationException that BeginInvoke
        // throws without a usable handle is swallowed, so late events during shutdown are lost
        // quietly.
        if (form.IsDisposed)
            return;
        try { form.BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    // ---------------------------------------------------------------- reading

    /// <param name="readerName">Which reader, when the person chose one; null = look for one.</param>
    public async Task ReadAsync(string? readerName = null)
    {
        // A second request while a read is running, from a card insertion or from the tray menu,
        // is ignored.
        if (reading)
            return;
        reading = true;
        form.ShowReading(0);

        try
        {
            // With no reader named, the watcher's known slots are used first, and a fresh listing
            // only when it has none.
            var name = readerName
                ?? CardReaders.Pick(watcher.Slots.Count > 0 ? watcher.Slots : CardReaders.List());
            var readAt = DateTime.Now;

            // Keep the window responsive while the card is read.
            byte[] card = await Task.Run(() => CardReaders.Read(name, p => Ui(() => form.ShowReading(p))));
            // StoreAsync saves the file on this PC and, with auto upload on, tries to send it; the
            // result says which of these happened.
            var result = await service.StoreAsync(card, settings.AutoUpload, readAt);

            form.ShowResult(result);
            form.ShowOutbox(library.Outbox().Count);
            Announce(result);
        }
        catch (CardReadException e)
        {
            form.ShowError(e.Message);
            if (!form.Visible)                   // background reader: tell them it failed
                Notify("The card was not read", e.Message, ShowWindow, ToolTipIcon.Warning);
        }
        catch (Exception e) when (e is DddFormatException or IOException or UnauthorizedAccessException)
        {
            // These errors come after a good read, while the file is parsed or written, and they
            // are only shown in the window.
            form.ShowError("The card was read but could not be saved: " + e.Message);
        }
        finally
        {
            reading = false;
            // Clears the in-use mark on the reader list whether the read worked or not.
            form.ShowReaders(watcher.Slots, reading: false);
        }
    }

    void Announce(ReadResult result)
    {
        var title = $"Card read — {result.Card.Days} days";
        // Sent and AlreadySent both point the person to the web app. The site opens by itself only
        // for a fresh send with the setting on, so a card that was already sent does not open it
        // again.
        switch (result.Upload)
        {
            case UploadState.Sent:
            case UploadState.AlreadySent:
                Notify(title, "Open app.drivercard.example to apply. Click here to open it.", () => Platform.Open("https://app.drivercard.example/card") );
                if (settings.OpenWebAppAfterReading && result.Upload == UploadState.Sent)
                    Platform.Open("https://app.drivercard.example/card");
                break;
            case UploadState.Queued:
                Notify(title, "Saved on this PC. " + result.UploadMessage, ShowWindow, ToolTipIcon.Info);
                break;
            // Any other state leaves the file only on disk, and a click on the balloon reveals the
            // file in Explorer.
            default:
                Notify(title, "Saved in " + library.CardsFolder + ".",
                    () => Platform.ShowInExplorer(result.Path));
                break;
        }
    }

    void Notify(string title, string text, Action? onClick, ToolTipIcon icon = ToolTipIcon.Info)
    {
        balloonAction = onClick;
        tray.ShowBalloonTip(8_000, title, text, icon);
    }

    // ---------------------------------------------------------------- syncing

    public async Task FlushAsync()
    {
        // Even when nothing is sent, the outbox count on the window is refreshed.
        if (flushing || tokens.Token is null || library.Outbox().Count == 0)
        {
            form.ShowOutbox(library.Outbox().Count);
            return;
        }
        flushing = true;
        try
        {
            // The service returns how many files went out and the error that stopped it, if there
            // was one.
            var (sent, error) = await service.FlushAsync();
            // A rejected token signs the app out on this PC.
            if (error is NotSignedInException)
                SignedOut();
            // For example, sent = 3 gives the title "3 card files sent". No balloon is shown when
            // nothing went out.
            if (sent > 0)
                Notify(sent == 1 ? "Card file sent" : $"{sent} card files sent",
                    "Open app.drivercard.example to apply.", () => Platform.Open("https://app.drivercard.example/card") );
        }
        finally
        {
            flushing = false;
            form.ShowOutbox(library.Outbox().Count);
        }
    }

    async Task CheckSessionAsync()
    {
        if (tokens.Token is null)
            return;
        try
        {
            var account = await Api().MeAsync();
            // The email the server returns replaces the saved one.
            settings.AccountEmail = account.Email;
            settings.Save(folders);
            form.ShowAccount(account.Email, isSignedIn: true);
        }
        catch (NotSignedInException) { SignedOut(); }
        catch (Exception e) when (e is OfflineException or ServerException)
        {
            // Keep what we have; another go comes next time something happens.
        }
    }

    // ---------------------------------------------------------------- account

    public void SignIn()
    {
        using var dialog = new SignInForm(Api());
        // The dialog is owned by the window only while the window is visible. Cancel, or a missing
        // result, leaves everything unchanged.
        if (dialog.ShowDialog(form.Visible ? form : null) != DialogResult.OK || dialog.Result is null)
            return;

        var (token, account) = dialog.Result.Value;
        tokens.Token = token;
        settings.AccountEmail = account.Email;
        settings.Save(folders);
        form.ShowAccount(account.Email, isSignedIn: true);
        // Files queued while signed out are sent with the new token.
        _ = FlushAsync();
    }

    public async Task SignOutAsync()
    {
        // The server is told first; SignedOut runs once that call has finished, also when the
        // server could not be reached or refused, so the person is signed out on this PC anyway.
        try { await Api().SignOutAsync(); }
        catch (Exception e) when (e is OfflineException or ServerException or NotSignedInException) { }
        SignedOut();
    }

    /// <summary>
    /// Every sign-out path ends here: the token is removed, the email is cleared and saved, and the
    /// window is updated.
    /// </summary>
    void SignedOut()
    {
        tokens.Token = null;
        settings.AccountEmail = null;
        settings.Save(folders);
        form.ShowAccount(null, isSignedIn: false);
    }

    // ----------------------------------------------------------- preferences

    public void EditSettings()
    {
        using var dialog = new SettingsForm(settings, signedIn: tokens.Token is not null);
        var result = dialog.ShowDialog(form.Visible ? form : null);

        // Abort comes from the dialog's Sign out button.
        if (result == DialogResult.Abort)        // sign out from here
        {
            _ = SignOutAsync();
            return;
        }
        if (result != DialogResult.OK)
            return;

        var oldServer = settings.Server;
        // Apply writes the choices into the live settings object; nothing is saved until further
        // down.
        dialog.Apply(settings);
        // Both addresses are trimmed, stripped of trailing slashes and compared without regard to
        // case, so a trailing slash or a change of capitals alone does not sign the person out.
        if (!string.Equals(oldServer.Trim().TrimEnd('/'), settings.Server.Trim().TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
        {
            // An account belongs to the server that made it; start over there.
            var token = tokens.Token;
            // The token was copied before SignedOut clears it, so the old server can still be
            // asked to end the session.
            if (token is not null)
            {
                // This client is built on the old address because the settings already point at
                // the new one.
                _ = new HgvApi(oldServer, () => token).SignOutAsync();
                SignedOut();
            }
        }
        settings.Save(folders);
        Platform.SetStartWithWindows(settings.StartWithWindows);
        _ = FlushAsync();
    }

    // ----------------------------------------------------------------- window

    public void ShowWindow()
    {
        form.Show();
        // Restores a minimised window so that showing it really brings it into view.
        if (form.WindowState == FormWindowState.Minimized)
            form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    ContextMenuStrip TrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open HGV Card Reader", null, (_, _) => ShowWindow());
        menu.Items.Add("Read card now", null, (_, _) => _ = ReadAsync());
        menu.Items.Add("Open app.drivercard.example", null, (_, _) => Platform.Open("https://app.drivercard.example/card"));
        menu.Items.Add("Open cards folder", null, (_, _) => Platform.ShowInExplorer(library.CardsFolder));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        return menu;
    }

    public void Exit()
    {
        // Set first so that form.Close below is not turned back into hiding the window.
        exiting = true;
        watcher.Dispose();
        outboxTimer.Stop();
        // The icon is hidden before it is disposed so it leaves the notification area at once.
        tray.Visible = false;
        tray.Dispose();
        form.Close();
        // Ends the message loop that this context runs.
        ExitThread();
    }
}
