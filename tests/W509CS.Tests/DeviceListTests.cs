/*
 * Checks that the device list reads the shipped file in order and keeps per-device values. It also
 * checks that blank and whitespace-only lines are skipped, that a Begin/End block with no keywords
 * still loads, and that an unrecognised keyword makes LoadList return false.
 */
using System;
using System.IO;
using System.Text;
using W509CS;
using Xunit;

// The device file (PicDevice.LoadList, Load, SerchFromName). It replaces the list the
// other tests use, so it runs alone.
[CollectionDefinition("DeviceList", DisableParallelization = true)]
public class DeviceListCollection { }

[Collection("DeviceList")]
public class DeviceListTests
{
    [Fact]
    public void ShippedFileLoadsEveryEntry()
    {
        Assert.True(TestWriter.LoadDevices());
        // DeviceList is compared as an ordered array, so the names must appear in the same order
        // as the Begin blocks in PicDevice.txt.
        Assert.Equal(new[] { "PIC16F84A", "PIC16F628A", "PIC12F675", "PIC12F629", "PIC16F88", "PIC16F1823", "PIC12F509" },
            Array.ConvertAll(PicDevice.DeviceList, d => d.Name));
        var f629 = PicDevice.SerchFromName("PIC12F629");
        Assert.Equal(0x0F80, f629.IDword);
        Assert.Equal(new[] { 0x3FF, 0x2007 }, f629.CalibAddrs);
        var f509 = PicDevice.SerchFromName("PIC12F509");
        Assert.Equal(PICFAMILY.PICBaseLineFamily, f509.Family);
        Assert.Equal(6, f509.ConfDspSize);
    }

    [Fact]
    public void BlankLinesAreSkippedAndCalibrationIsOptional()
    {
        // The third line holds only a space and a tab, and PIC16F628A has nothing between Begin
        // and End.
        byte[] list = Encoding.ASCII.GetBytes("Begin PIC16F84A\nDeviceIDWord 0560\n \t\nProgramMemorySize 1024\nEEDataMemorySize 64\nEnd\n\nBegin PIC16F628A\nEnd\n\n");
        try
        {
            Assert.True(PicDevice.LoadList(new StreamReader(new MemoryStream(list))));
            Assert.Equal(new[] { "PIC16F84A", "PIC16F628A" }, Array.ConvertAll(PicDevice.DeviceList, d => d.Name));
            // Loading an image into the PIC16F84A entry built from this short list shows that the
            // entry can be used, not just parsed.
            Assert.True(TestWriter.Load(TestWriter.New("PIC16F84A"), Images.MidRange));
        }
        finally
        {
            // Reloads the shipped list whatever the outcome, so later tests that call
            // SerchFromName still find every device.
            TestWriter.LoadDevices();
        }
    }

    [Fact]
    public void UnknownKeywordFailsTheLoad()
    {
        byte[] list = Encoding.ASCII.GetBytes("Begin PIC16F84A\nDeviceIDWord 0560\nColour Blue\nEnd\n");
        try
        {
            Assert.False(PicDevice.LoadList(new StreamReader(new MemoryStream(list))));
        }
        finally
        {
            TestWriter.LoadDevices();
        }
    }
}
