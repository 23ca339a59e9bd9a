using Xunit;

// Jobs 4, 5 and 11: open and save a HEX file, dump the image (HexLine, PicMemory, Writer509).
public class HexFileTests
{
    [Fact]
    public void EnhancedImageSavesAndReloadsTheSame()
    {
        var writer = TestWriter.New("PIC16F1823");
        Assert.True(TestWriter.Load(writer, Images.Enhanced));
        string saved = TestWriter.Save(writer);

        Assert.Contains(":020000040001F9", saved);
        Assert.True(TestWriter.Load(writer, saved));
        Assert.Equal(saved, TestWriter.Save(writer));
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
    public void BadFileIsRefused(string hex)
    {
        Assert.False(TestWriter.Load(TestWriter.New("PIC16F84A"), hex));
    }

    [Fact]
    public void DumpShowsTheImage()
    {
        var writer = TestWriter.New("PIC16F84A");
        Assert.True(TestWriter.Load(writer, Images.MidRange));

        Assert.StartsWith("Code:", writer.MemoryDump());
        Assert.Equal(new[] { 0x2805, 0x0123, 0x3FFF }, TestWriter.Dump(writer, "Code")[0..3]);
        Assert.Equal(0x0AAA, TestWriter.Dump(writer, "Code")[0x3F0]);
        Assert.Equal(new[] { 0x12, 0x34, 0xFF }, TestWriter.Dump(writer, "Data")[0..3]);
        Assert.Equal(new[] { 1, 2, 3, 4 }, TestWriter.Dump(writer, "ID & Configuration")[0..4]);
    }

    [Fact]
    public void DeviceListHasEveryEntry()
    {
        TestWriter.New("PIC16F84A");
        Assert.Equal(new[] { "PIC16F84A", "PIC16F628A", "PIC12F675", "PIC12F629", "PIC16F88", "PIC16F1823", "PIC12F509" },
            System.Array.ConvertAll(W509CS.PicDevice.DeviceList, d => d.Name));
        var f629 = W509CS.PicDevice.SerchFromName("PIC12F629");
        Assert.Equal(0x0F80, f629.IDword);
        Assert.Equal(new[] { 0x3FF, 0x2007 }, f629.CalibAddrs);
        var f509 = W509CS.PicDevice.SerchFromName("PIC12F509");
        Assert.Equal(W509CS.PICFAMILY.PICBaseLineFamily, f509.Family);
        Assert.Equal(6, f509.ConfDspSize);
    }
}
