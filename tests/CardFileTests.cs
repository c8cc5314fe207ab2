/*
 * Checks DriverCard.Parse against the sample card file: the holder's name and number, and the day
 * range read round the activity buffer. It also checks that three kinds of damage each raise
 * DddFormatException. Find walks the records by their five-byte headers, as Parse does, to locate
 * the record a test corrupts.
 */
using HgvCard.Core;
using Xunit;

namespace HgvCard.Tests;

public class CardFileTests
{
    [Fact]
    public void Parse_gives_the_holder_and_the_days_round_the_cyclic_buffer()
    {
        var card = DriverCard.Parse(File.ReadAllBytes(Stub.Sample));

        Assert.Equal("Jane Example", card.FullName);
        Assert.Equal("DB12345678901000", card.CardNumber);
        Assert.Equal(5, card.Days);
        Assert.Equal(new DateTime(2026, 12, 14), card.FirstDay);
        Assert.Equal(new DateTime(2026, 12, 18), card.LastDay);
    }

    [Fact]
    public void Parse_refuses_a_cut_file_a_missing_identification_and_a_wrong_daily_record()
    {
        var sample = File.ReadAllBytes(Stub.Sample);
        // Dropping the last 10 bytes leaves the final record shorter than its header says.
        Assert.Throws<DddFormatException>(() => DriverCard.Parse(sample.Take(sample.Length - 10).ToArray()));

        var withoutIdentification = sample.ToArray();
        int at = Find(withoutIdentification, 0x0520, 0);
        // Changing the id's low byte turns the 0520 record into a 0521 one, so Parse finds no
        // identification.
        withoutIdentification[at + 1] = 0x21;    // the record is now EF 0521's
        Assert.Throws<DddFormatException>(() => DriverCard.Parse(withoutIdentification));

        var wrongLength = sample.ToArray();
        // The +5 skips the record header. The first four data bytes are the oldest and newest
        // pointers, and the records start 4 bytes further on. Bytes 2 and 3 of the oldest record
        // are its length, set here to 4.
        at = Find(wrongLength, 0x0504, 0) + 5;
        int oldest = wrongLength[at] << 8 | wrongLength[at + 1];
        wrongLength[at + 4 + oldest + 2] = 0;    // the oldest record's length is now below 12
        wrongLength[at + 4 + oldest + 3] = 4;
        Assert.Throws<DddFormatException>(() => DriverCard.Parse(wrongLength));
    }

    /// <summary>Where the record of the file and type starts.</summary>
    static int Find(byte[] file, int id, int type)
    {
        // The loop has no end check, so the record must exist in the file.
        for (int at = 0; ; at += 5 + (file[at + 3] << 8 | file[at + 4]))
            if ((file[at] << 8 | file[at + 1]) == id && file[at + 2] == type)
                return at;
    }
}
