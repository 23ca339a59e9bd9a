/*
 * Loads images into a Writer509, saves them back as HEX text and reads its MemoryDump. The tests
 * check that a save, a reload and a second save give identical text. They also check that each
 * malformed or out-of-range record makes LoadHex return false.
 */
using System;
using Xunit;

// Open and save a HEX file, dump the image (HexLine, PicMemory, Writer509).
public class HexFileTests
{
    [Fact]
    public void EnhancedImageSavesAndReloadsTheSame()
    {
        var writer = TestWriter.New("PIC16F1823");
        Assert.True(TestWriter.Load(writer, Images.Enhanced));
        string saved = TestWriter.Save(writer);

        Assert.Contains(":020000040001F9", saved);
        // Reloading the saved text and saving again must give the same string, so the round trip
        // neither loses nor reorders records.
        Assert.True(TestWriter.Load(writer, saved));
        Assert.Equal(saved, TestWriter.Save(writer));
        // The range 7..9 takes the eighth and ninth words of that section.
        Assert.Equal(new[] { 0x3FE4, 0x1EFF }, TestWriter.Dump(writer, "ID & Configuration")[7..9]);
        Assert.Equal(new[] { 0xAA, 0x55 }, TestWriter.Dump(writer, "Data")[0..2]);
    }

    [Theory]
    [InlineData(":0400000005282301AC\n:00000001FF\n")]  // checksum
    [InlineData(":0400000005282301AB\n")]                // no end record
    [InlineData("0400000005282301AB\n:00000001FF\n")]   // no ':'
    [InlineData(":04000000052G2301AB\n:00000001FF\n")]  // bad hex digit
    [InlineData(":0500000005282301AB\n:00000001FF\n")]  // length
    [InlineData(":03000000052823AD\n:00000001FF\n")]    // odd byte count
    [InlineData(":04427E0012003400F6\n:00000001FF\n")]  // EEPROM record past the end
    [InlineData(":04400E00F13FFF3F40\n:00000001FF\n")]  // configuration record past the end
    public void BadFileIsRefused(string hex)
    {
        // Each input changes a single thing against a valid file, and each is loaded into a
        // PIC16F84A.
        Assert.False(TestWriter.Load(TestWriter.New("PIC16F84A"), hex));
    }

    [Fact]
    public void DumpShowsTheImage()
    {
        var writer = TestWriter.New("PIC16F84A");
        Assert.True(TestWriter.Load(writer, Images.MidRange));

        string[] lines = writer.MemoryDump().Split(Environment.NewLine);
        Assert.Equal(new[] { "Code:", "0000:\t2805  0123  3FFF  3FFF  3FFF  3FFF  3FFF  3FFF  ", "0008:\t" }, new[] { lines[0], lines[1], lines[2][0..6] });
        // lines[0] is the header and each code line holds eight words. That puts 128 code lines
        // (1024 words) at indices 1 to 128, the blank separator at 129 and the Data header at 130.
        Assert.Equal(new[] { "", "Data:", "0000:\t12  34  FF  FF  FF  FF  FF  FF  " }, lines[129..132]);
        Assert.Equal(0x0AAA, TestWriter.Dump(writer, "Code")[0x3F0]);
        Assert.Equal(new[] { 1, 2, 3, 4, 0x3FFF, 0x3FFF, 0x3FFF, 0x3FF1 }, TestWriter.Dump(writer, "ID & Configuration"));
    }
}
