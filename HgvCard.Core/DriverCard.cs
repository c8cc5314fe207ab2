/*
 * The card file (.DDD): one record per elementary file of the card, each a file id (2 bytes), a
 * type (00 data, 01 its signature), a big-endian length (2 bytes) and the bytes. Parse reads the
 * holder from EF 0520 Identification and the days from the cyclic buffer of EF 0504 Driver
 * Activity Data.
 */
using System.Text;

namespace HgvCard.Core;

public sealed class DddFormatException : Exception
{
    public DddFormatException(string message) : base(message) { }
}

public sealed class DriverCard
{
    public string FullName { get; private set; } = "";
    public string CardNumber { get; private set; } = "";
    public int Days { get; private set; }
    /// <summary>Null when the card holds no day yet.</summary>
    public DateTime? FirstDay { get; private set; }
    public DateTime? LastDay { get; private set; }

    public static DriverCard Parse(byte[] file)
    {
        var data = new Dictionary<int, byte[]>();
        for (int at = 0; at < file.Length;)
        {
            if (at + 5 > file.Length)
                throw new DddFormatException("The card file ends inside a record header.");
            int id = file[at] << 8 | file[at + 1], type = file[at + 2], length = file[at + 3] << 8 | file[at + 4];
            if (at + 5 + length > file.Length)
                throw new DddFormatException($"The card file ends inside file {id:X4}.");
            if (type == 0)
                data[id] = file.Skip(at + 5).Take(length).ToArray();
            at += 5 + length;
        }
        if (!data.TryGetValue(0x0520, out var identification) || identification.Length < 137)
            throw new DddFormatException("The card file has no holder identification.");
        if (!data.TryGetValue(0x0504, out var activity) || activity.Length < 4)
            throw new DddFormatException("The card file has no activity data.");

        var card = new DriverCard
        {
            CardNumber = Text(identification, 1, 16),
            // Surname and first names are each a code page byte and 35 characters.
            FullName = (Text(identification, 102, 35) + " " + Text(identification, 66, 35)).Trim(),
        };
        card.ReadDays(activity);
        return card;
    }

    static string Text(byte[] b, int offset, int length) =>
        Encoding.GetEncoding("iso-8859-1").GetString(b, offset, length).Trim(' ', '\0');

    /// <summary>Walks the daily records from the oldest to the newest, wrapping round the buffer.</summary>
    void ReadDays(byte[] activity)
    {
        int oldest = activity[0] << 8 | activity[1], newest = activity[2] << 8 | activity[3];
        int size = activity.Length - 4;
        int At(int i) => activity[4 + i % size];
        if (size == 0 || oldest >= size || newest >= size)
            throw new DddFormatException("The activity data points outside its buffer.");

        for (int at = oldest; ; )
        {
            int length = At(at + 2) << 8 | At(at + 3);
            if (length == 0 && at == oldest && Days == 0)
                return;                          // a card with no day recorded yet
            if (length < 12 || length > size || Days > size / 12)
                throw new DddFormatException("A daily activity record has a wrong length.");
            long seconds = (long)At(at + 4) << 24 | (long)At(at + 5) << 16 | (long)At(at + 6) << 8 | (long)At(at + 7);
            var day = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).Date;
            FirstDay ??= day;
            LastDay = day;
            Days++;
            if (at == newest)
                return;
            at = (at + length) % size;
        }
    }
}
