/*
 * Where the program keeps its files: card files in the cards folder, files waiting to be sent in
 * the outbox, and the settings and the sign-in token in the data folder.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace HgvCard.Core.Storage;

/// <summary>
/// Holds the cards folder and the data folder. The outbox is derived from the data folder.
/// </summary>
public sealed class AppFolders
{
    public AppFolders(string cards, string data) => (Cards, Data) = (cards, data);

    /// <summary>
    /// By default, card files go under the user's Documents folder and the program's data goes
    /// under local application data.
    /// </summary>
    public static AppFolders Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "HGV Driver Companion", "Cards"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HGV Card Reader"));

    public string Cards { get; }
    public string Data { get; }
    public string Outbox => Path.Combine(Data, "Outbox");
}

/// <summary>
/// These properties are stored as indented JSON in settings.json in the data folder.
/// </summary>
public sealed class Settings
{
    public string? AccountEmail { get; set; }
    public string Server { get; set; } = "https://sync.drivercard.example";
    public bool AutoUpload { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool OpenWebAppAfterReading { get; set; }

    static string FileOf(AppFolders folders) => Path.Combine(folders.Data, "settings.json");

    /// <summary>The saved settings, or the defaults when there are none or they do not read.</summary>
    public static Settings Load(AppFolders folders)
    {
        try
        {
            // A missing file raises FileNotFoundException, which is an IOException, so it also
            // yields defaults. So does a file whose JSON is null.
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FileOf(folders))) ?? new Settings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save(AppFolders folders)
    {
        // The data folder may not exist yet on a first save.
        Directory.CreateDirectory(folders.Data);
        File.WriteAllText(FileOf(folders), JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}

/// <summary>The sign-in token, kept on disk only in the form that protect gives.</summary>
public sealed class TokenStore
{
    /// <summary>
    /// The protect and unprotect functions are supplied by the caller. This class only handles the
    /// file and the UTF-8 conversion.
    /// </summary>
    readonly string file;
    readonly Func<byte[], byte[]> protect, unprotect;

    public TokenStore(AppFolders folders, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect) =>
        (file, this.protect, this.unprotect) = (Path.Combine(folders.Data, "token"), protect, unprotect);

    public string? Token
    {
        get
        {
            try
            {
                // A token that can no longer be unprotected, or cannot be read, counts as no
                // token.
                return File.Exists(file) ? Encoding.UTF8.GetString(unprotect(File.ReadAllBytes(file))) : null;
            }
            catch (Exception e) when (e is CryptographicException or IOException)
            {
                return null;
            }
        }
        set
        {
            if (value is null)
            {
                // Setting the token to null deletes the file, so the next read returns null.
                File.Delete(file);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, protect(Encoding.UTF8.GetBytes(value)));
        }
    }
}

/// <summary>
/// Manages card files: saving them, copying them to the outbox, listing the outbox and deleting
/// files.
/// </summary>
public sealed class CardLibrary
{
    readonly AppFolders folders;

    public CardLibrary(AppFolders folders) => this.folders = folders;

    public string CardsFolder => folders.Cards;

    /// <summary>The files waiting to be sent, oldest name first.</summary>
    public IReadOnlyList<string> Outbox() =>
        Directory.Exists(folders.Outbox)
            ? Directory.GetFiles(folders.Outbox, "*.DDD").OrderBy(p => p, StringComparer.Ordinal).ToList()
            : new List<string>();

    public string Save(string fileName, byte[] card)
    {
        Directory.CreateDirectory(folders.Cards);
        var path = Path.Combine(folders.Cards, fileName);
        // A file with the same name is overwritten.
        File.WriteAllBytes(path, card);
        return path;
    }

    public void Queue(string path)
    {
        Directory.CreateDirectory(folders.Outbox);
        // Copying leaves the original in the cards folder. Queuing the same name again replaces
        // the waiting copy.
        File.Copy(path, Path.Combine(folders.Outbox, Path.GetFileName(path)), overwrite: true);
    }

    public void Remove(string path) => File.Delete(path);
}
