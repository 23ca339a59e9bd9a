/*
 * xUnit tests that run whole Writer509 jobs against chips provided by class fixtures, one fixture
 * type per device family, and check return values, logged lines and dumped words. Each test asks
 * the fixture for a writer set to a device name, loads or writes an image through TestWriter
 * helpers, then compares results. The fixture instance is shared by the tests of its class.
 */
using Xunit;

// Check, write, verify, blank check and erase on a PIC16F84A in the stand-in writer (Writer509, PicCommand).
public class MidRangeJobTests(MidRangeChip chip) : IClassFixture<MidRangeChip>
{
    [Fact]
    public void CheckFindsTheWriterOrNone()
    {
        var writer = chip.Writer("PIC16F84A");
        Assert.True(writer.CheckVer());
        Assert.StartsWith("Writer509", writer.StrVer);

        // Appending to the fixture port name yields a port with no writer on it, so CheckVer must
        // return false.
        writer.PortName = chip.Port + "-none";
        Assert.False(writer.CheckVer());
    }

    [Fact]
    public void WriteThenReadGivesTheImage()
    {
        var writer = chip.Writer("PIC16F84A");
        TestWriter.WriteThenRead(writer, chip.Log, Images.MidRange);
        // The expected lines fix the order of steps: erase, write, verify, then read.
        Assert.Equal(new[] { "Device Erased.", "Writeing...", "Done.", "Verifying...", "Verify OK.", "Reading..." }, chip.Log);
    }

    [Fact]
    public void VerifyNamesTheAreasThatDiffer()
    {
        var writer = chip.Writer("PIC16F84A");
        Assert.True(TestWriter.Load(writer, Images.MidRange));
        Assert.True(writer.WriteChip(true));
        Assert.True(writer.VerifyChip(false));

        Assert.True(TestWriter.Load(writer, Images.MidRangeChanged));
        chip.Log.Clear();
        Assert.False(writer.VerifyChip(false));
        // Only program memory differs between the two images, so verify names that area and no
        // other.
        Assert.Equal(new[] { "Reading...", "Program Memory: Wrong" }, chip.Log);
    }

    [Fact]
    public void EraseLeavesTheChipBlank()
    {
        var writer = chip.Writer("PIC16F84A");
        Assert.True(TestWriter.Load(writer, Images.MidRange));
        Assert.True(writer.WriteChip(false));
        // A blank check must fail on a written chip and pass after EraseChip.
        Assert.False(writer.VerifyChip(true));

        Assert.True(writer.EraseChip());
        Assert.True(writer.VerifyChip(true));
    }

    [Fact]
    public void OtherDeviceIsRefused()
    {
        // Asking for a device other than the fixture's chip makes the ID check refuse the read
        // before anything is read.
        var writer = chip.Writer("PIC16F628A");
        Assert.False(writer.ReadFromChip());
        Assert.Equal(new[] { "Error: Mismatch Device ID." }, chip.Log);
    }
}

// Read what a chip already holds.
public class ReadJobTests(PresetChip chip) : IClassFixture<PresetChip>
{
    [Fact]
    public void ReadGivesTheChipsWords()
    {
        var writer = chip.Writer("PIC16F84A");
        Assert.True(writer.ReadFromChip());
        // Dumps are looked up by area name; the second holds all eight ID and configuration words.
        Assert.Equal(new[] { 0x2805, 0x0123, 0x3FFF }, TestWriter.Dump(writer, "Code")[0..3]);
        Assert.Equal(new[] { 0x0005, 0x3FFF, 0x3FFF, 0x3FFF, 0x3FFF, 0x3FFF, 0x0560, 0x3FF1 }, TestWriter.Dump(writer, "ID & Configuration"));
    }
}

// Erase on a PIC12F675 keeps the OSCCAL word and the bandgap bits.
public class CalibrationTests(CalibratedChip chip) : IClassFixture<CalibratedChip>
{
    [Fact]
    public void EraseKeepsCalibration()
    {
        var writer = chip.Writer("PIC12F675");
        Assert.True(writer.EraseChip());
        Assert.True(writer.VerifyChip(true));
        Assert.True(writer.ReadFromChip());
        // Blank check passes after erase while the word at code address 3FF and the bits under
        // mask 3000 survive, so the blank check must allow for these kept values.
        Assert.Equal(0x3480, TestWriter.Dump(writer, "Code")[0x3FF]);
        Assert.Equal(0x1000, TestWriter.Dump(writer, "ID & Configuration")[7] & 0x3000);
    }
}

// Write on an enhanced chip (PIC16F1823): latches of 16 words, configuration at 8007.
public class EnhancedJobTests(EnhancedChip chip) : IClassFixture<EnhancedChip>
{
    [Fact]
    public void WriteThenReadGivesTheImage()
    {
        var writer = chip.Writer("PIC16F1823");
        // Only the round trip is checked here; the log is not compared.
        TestWriter.WriteThenRead(writer, chip.Log, Images.Enhanced);
    }
}

// A baseline PIC12F509 (PicCommandBL).
public class BaselineJobTests(BaselineChip chip) : IClassFixture<BaselineChip>
{
    [Fact]
    public void WriteKeepsBothOscCalWords()
    {
        var writer = chip.Writer("PIC12F509");
        TestWriter.WriteThenRead(writer, chip.Log, Images.Baseline);
        // Expects a word at code address 3FF and a fifth ID-area word, each kept through the
        // write.
        Assert.Equal(0x0C12, TestWriter.Dump(writer, "Code")[0x3FF]);
        Assert.Equal(new[] { 1, 2, 3, 4, 0x0C34 }, TestWriter.Dump(writer, "ID & Configuration")[0..5]);
        Assert.Equal(0x0A, TestWriter.Dump(writer, "ID & Configuration")[5] & 0x1F);

        // Saving, loading the saved text and saving again must give identical text, so HexLine
        // reading and writing round-trip this image.
        string saved = TestWriter.Save(writer);
        Assert.True(TestWriter.Load(writer, saved));
        Assert.Equal(saved, TestWriter.Save(writer));
    }
}
