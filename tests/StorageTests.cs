/*
 * Checks that settings and the token survive a save and a reload, using temporary folders of their
 * own for each test. A settings file with broken JSON must load as the default settings. The token
 * test reads the raw file to check that the plain token is not in it. It then reads the token back
 * through a second store, clears it by setting null, and shows that unreadable bytes read as null.
 */
using System.Text;
using HgvCard.Core.Storage;
using HgvCardReader;
using Xunit;

namespace HgvCard.Tests;

public class StorageTests
{
    [Fact]
    public void Settings_are_loaded_again_as_saved_and_a_broken_file_gives_the_defaults()
    {
        using var temp = new TempFolders();
        new Settings { AccountEmail = "jane@example.test", Server = "http://127.0.0.1:1", AutoUpload = false,
            StartWithWindows = false, OpenWebAppAfterReading = true }.Save(temp.Folders);

        var loaded = Settings.Load(temp.Folders);
        // A tuple compares all five values in one assertion.
        Assert.Equal(("jane@example.test", "http://127.0.0.1:1", false, false, true),
            (loaded.AccountEmail, loaded.Server, loaded.AutoUpload, loaded.StartWithWindows, loaded.OpenWebAppAfterReading));

        // Load is called after the saved file is overwritten, so the default server comes from a
        // parse that failed.
        File.WriteAllText(Path.Combine(temp.Folders.Data, "settings.json"), "{ not json");
        Assert.Equal("https://sync.drivercard.example", Settings.Load(temp.Folders).Server);
    }

    [Fact]
    public void The_token_is_kept_only_protected_and_null_deletes_it()
    {
        using var temp = new TempFolders();
        new TokenStore(temp.Folders, Platform.Protect, Platform.Unprotect).Token = "secret-token";

        var file = Path.Combine(temp.Folders.Data, "token");
        Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        // A fresh store has nothing in memory, so the value it returns must come from the file.
        var again = new TokenStore(temp.Folders, Platform.Protect, Platform.Unprotect);
        Assert.Equal("secret-token", again.Token);

        again.Token = null;
        Assert.False(File.Exists(file));
        // These bytes are not a protected token, so the getter has to give back null instead of
        // failing.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Null(again.Token);
    }
}
