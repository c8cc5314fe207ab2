/*
 * Smart card readers through PC/SC: Windows' winscard.dll, or pcsclite's libpcsclite.so.1 under
 * Mono (mapped in HgvCard.Core.dll.config). DWORD and LONG are 4 bytes on Windows but the size of
 * a pointer in pcsclite, so they are passed as IntPtr and the structures are laid out by hand.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace HgvCard.Core.Pcsc;

public sealed class CardReadException : Exception
{
    public CardReadException(string message) : base(message) { }
}

public sealed class ReaderSlot
{
    public ReaderSlot(string name, bool hasCard) => (Name, HasCard) = (name, hasCard);

    public string Name { get; }
    /// <summary>The name without the slot numbers that PC/SC adds at its end.</summary>
    public string ShortName => Regex.Replace(Name, @"(\s\d+)+$", "");
    public bool HasCard { get; }
}

public static class CardReaders
{
    /// <summary>
    /// PC/SC error codes that Check turns into the message asking the user to put the card back in.
    /// </summary>
    const uint RemovedCard = 0x80100069, NoSmartcard = 0x8010000C;
    /// <summary>
    /// The bit in dwEventState that says a card is in the reader.
    /// </summary>
    const int StatePresent = 0x20;
    /// <summary>
    /// Chooses the DWORD size and the ATR buffer size used to lay out the native structures by
    /// hand.
    /// </summary>
    static readonly bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    /// <summary>The size of a DWORD, and of rgbAtr in SCARD_READERSTATE.</summary>
    static readonly int dword = windows ? 4 : IntPtr.Size, atrSize = windows ? 36 : 33;

    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, ref IntPtr context);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardReleaseContext(IntPtr context);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardListReaders(IntPtr context, string? groups, byte[]? readers, ref IntPtr length);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardGetStatusChange(IntPtr context, IntPtr timeout, IntPtr states, IntPtr count);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardConnect(IntPtr context, string reader, IntPtr share, IntPtr protocols, ref IntPtr card, ref IntPtr protocol);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardDisconnect(IntPtr card, IntPtr disposition);
    [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
    static extern uint SCardTransmit(IntPtr card, IntPtr sendPci, byte[] send, IntPtr sendLength, IntPtr receivePci, byte[] receive, ref IntPtr receiveLength);

    /// <summary>The readers connected now; none when the smart card service is not there.</summary>
    public static IReadOnlyList<ReaderSlot> List()
    {
        var context = IntPtr.Zero;
        try
        {
            // A nonzero result, or a missing PC/SC library, means no reader list rather than an
            // error.
            if (SCardEstablishContext((IntPtr)2, IntPtr.Zero, IntPtr.Zero, ref context) != 0)
                return Array.Empty<ReaderSlot>();
        }
        catch (DllNotFoundException)
        {
            return Array.Empty<ReaderSlot>();
        }
        try
        {
            var length = IntPtr.Zero;
            // The first call passes no buffer, so the API only reports the size it needs. The
            // second call fills a buffer of that size.
            if (SCardListReaders(context, null, null, ref length) != 0)
                return Array.Empty<ReaderSlot>();
            var buffer = new byte[(int)length];
            if (SCardListReaders(context, null, buffer, ref length) != 0)
                return Array.Empty<ReaderSlot>();
            // The names come as a multi-string: each ends in NUL, and the list ends in an extra
            // NUL. Dropping empty entries removes those terminators.
            var names = Encoding.Default.GetString(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            return States(context, names);
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    /// <summary>Asks for each reader's state at once (SCARD_STATE_UNAWARE) in SCARD_READERSTATE structures.</summary>
    static IReadOnlyList<ReaderSlot> States(IntPtr context, string[] names)
    {
        // Each SCARD_READERSTATE holds two pointers (the reader name and user data), three DWORDs
        // (the current state, the event state and the ATR length) and the ATR, rounded up to a
        // whole number of pointers. For example, 64-bit Windows gives 16+12+36=64. 64-bit pcsclite
        // gives 16+24+33=73, which rounds up to 80.
        int pointer = IntPtr.Size, size = (2 * pointer + 3 * dword + atrSize + pointer - 1) / pointer * pointer;
        var states = Marshal.AllocHGlobal(size * names.Length);
        var strings = names.Select(Marshal.StringToHGlobalAnsi).ToArray();
        try
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Zeroing each structure sets the current state to unaware and the user data to
                // null. Only the name pointer is filled in.
                for (int b = 0; b < size; b++)
                    Marshal.WriteByte(states, i * size + b, 0);
                Marshal.WriteIntPtr(states, i * size, strings[i]);
            }
            // A zero timeout makes the call report the present states at once instead of waiting
            // for a change.
            if (SCardGetStatusChange(context, IntPtr.Zero, states, (IntPtr)names.Length) != 0)
                return Array.Empty<ReaderSlot>();
            // The event state sits just after the two pointers and the current state's DWORD.
            return names.Select((name, i) => new ReaderSlot(name,
                (Marshal.ReadInt32(states, i * size + 2 * pointer + dword) & StatePresent) != 0)).ToList();
        }
        finally
        {
            foreach (var s in strings)
                Marshal.FreeHGlobal(s);
            Marshal.FreeHGlobal(states);
        }
    }

    /// <summary>The name of the first reader with a card in.</summary>
    public static string Pick(IReadOnlyList<ReaderSlot> slots)
    {
        if (slots.Count == 0)
            throw new CardReadException("No card reader is connected. Plug in your card reader.");
        // An empty list and a list with no card in it give different messages, so the user knows
        // which thing to fix.
        return slots.FirstOrDefault(s => s.HasCard)?.Name
            ?? throw new CardReadException("Put your driver card in the reader.");
    }

    /// <summary>The files of a driver card download, from the master file and then the tachograph application.</summary>
    static readonly int[] masterFiles = { 0x0002, 0x0005 };
    static readonly int[] tachographFiles =
        { 0x0501, 0xC100, 0xC108, 0x0520, 0x050E, 0x0521, 0x0502, 0x0503, 0x0504, 0x0505, 0x0506, 0x0507, 0x0508, 0x0522 };

    /// <summary>Reads the driver card in the named reader and returns its card file (.DDD).</summary>
    public static byte[] Read(string readerName, Action<double> progress)
    {
        // The context is created before the try block. If that fails, Check throws and nothing
        // needs to be released yet.
        IntPtr context = IntPtr.Zero, card = IntPtr.Zero, protocol = IntPtr.Zero;
        Check(SCardEstablishContext((IntPtr)2, IntPtr.Zero, IntPtr.Zero, ref context));
        // SCARD_IO_REQUEST: the protocol and the structure's size, each a DWORD.
        var pci = Marshal.AllocHGlobal(2 * dword);
        try
        {
            // Shared, T=0 or T=1.
            Check(SCardConnect(context, readerName, (IntPtr)2, (IntPtr)3, ref card, ref protocol));
            // The request structure carries the protocol that SCardConnect negotiated, followed by
            // the structure's own size.
            WriteDword(pci, 0, (long)protocol);
            WriteDword(pci, dword, 2 * dword);

            var output = new MemoryStream();
            // There are 2 plus 14 files, so progress moves in steps of 1/16. A file the card lacks
            // still counts as a step.
            int done = 0, total = masterFiles.Length + tachographFiles.Length;
            progress(0);
            foreach (var id in masterFiles)
            {
                ReadFile(card, pci, id, signed: false, output);
                progress(++done / (double)total);
            }
            // Selects the tachograph application by its identifier. Any status other than 9000
            // means the card has no such application.
            if (Status(Transmit(card, pci, new byte[] { 0x00, 0xA4, 0x04, 0x0C, 0x06, 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F })) != 0x9000)
                throw new CardReadException("This card is not a driver card.");
            foreach (var id in tachographFiles)
            {
                // Files C100 and C108 are stored without a signature record. Every other
                // tachograph file is followed by one.
                ReadFile(card, pci, id, signed: id != 0xC100 && id != 0xC108, output);
                progress(++done / (double)total);
            }
            return output.ToArray();
        }
        finally
        {
            // The card is disconnected only if the connection was made. The context and the
            // request buffer are released in every case.
            if (card != IntPtr.Zero)
                SCardDisconnect(card, IntPtr.Zero);
            SCardReleaseContext(context);
            Marshal.FreeHGlobal(pci);
        }
    }

    /// <summary>SELECT, READ BINARY in chunks, then the card's hash and signature of the file.</summary>
    static void ReadFile(IntPtr card, IntPtr pci, int id, bool signed, Stream output)
    {
        // Selects the file by its two-byte id. Status 6A82 skips the file, so no record is written
        // for it.
        int status = Status(Transmit(card, pci, new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, (byte)(id >> 8), (byte)id }));
        if (status == 0x6A82)
            return;                              // this card has no such file
        Expect(status);

        var data = new MemoryStream();
        while (true)
        {
            // The offset so far goes into P1 and P2, high byte first, and each read asks for 255
            // bytes. For example, after 510 bytes the offset bytes are 01 and FE.
            var answer = Transmit(card, pci, new byte[] { 0x00, 0xB0, (byte)(data.Length >> 8), (byte)data.Length, 255 });
            status = Status(answer);
            if (status == 0x6B00)
                break;                           // the offset is past the end of the file
            // A 6282 answer still carries data, so its bytes are kept. It also ends the file.
            if (status != 0x6282)
                Expect(status);
            data.Write(answer, 0, answer.Length - 2);
            // A short chunk means the end of the file. For example, a 600-byte file reads as 255,
            // 255 and 90 bytes. A 510-byte file instead ends when the third read returns 6B00.
            if (status == 0x6282 || answer.Length - 2 < 255)
                break;
        }
        Record(output, id, 0, data.ToArray());

        if (!signed)
            return;
        // First asks the card to hash the selected file. The next command then asks for the card's
        // signature, and that answer is stored as a type 1 record.
        Expect(Status(Transmit(card, pci, new byte[] { 0x80, 0x2A, 0x90, 0x00 })));
        var signature = Transmit(card, pci, new byte[] { 0x00, 0x2A, 0x9E, 0x9A, 0x80 });
        Expect(Status(signature));
        Record(output, id, 1, signature.Take(signature.Length - 2).ToArray());
    }

    static void Record(Stream output, int id, int type, byte[] bytes)
    {
        // Writes the same five-byte header that DriverCard.Parse reads: the id, the type and a
        // two-byte length, each high byte first.
        output.Write(new[] { (byte)(id >> 8), (byte)id, (byte)type, (byte)(bytes.Length >> 8), (byte)bytes.Length }, 0, 5);
        output.Write(bytes, 0, bytes.Length);
    }

    static byte[] Transmit(IntPtr card, IntPtr pci, byte[] command)
    {
        // 258 bytes is room for 256 data bytes plus the two status bytes.
        var answer = new byte[258];
        var length = (IntPtr)answer.Length;
        Check(SCardTransmit(card, pci, command, (IntPtr)command.Length, IntPtr.Zero, answer, ref length));
        if ((int)length < 2)
            throw new CardReadException("The card gave an answer that is too short.");
        return answer.Take((int)length).ToArray();
    }

    /// <summary>
    /// The status word is the last two bytes of the answer, SW1 first.
    /// </summary>
    static int Status(byte[] answer) => answer[answer.Length - 2] << 8 | answer[answer.Length - 1];

    static void Expect(int status)
    {
        if (status != 0x9000)
            throw new CardReadException($"The card refused a command (status {status:X4}).");
    }

    static void Check(uint result)
    {
        if (result == RemovedCard || result == NoSmartcard)
            throw new CardReadException("The card was taken out before it was read. Put it back in and keep it in until the reading finishes.");
        if (result != 0)
            throw new CardReadException($"The card reader reported an error (0x{result:X8}).");
    }

    static void WriteDword(IntPtr at, int offset, long value)
    {
        // pcsclite on a 64-bit system uses eight-byte DWORDs.
        if (dword == 4) Marshal.WriteInt32(at, offset, (int)value);
        else Marshal.WriteInt64(at, offset, value);
    }
}
