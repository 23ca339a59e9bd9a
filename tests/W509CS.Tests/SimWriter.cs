/*
 * Runs a Python script on a fresh temporary port path for each instance and builds Writer509
 * objects bound to that port, collecting their log lines in a list. TestWriter holds the shared
 * helpers: loading the device list, loading and saving HEX text through in-memory streams, a
 * write-then-read round trip, and parsing sections of MemoryDump into integers. The subclasses at
 * the end only fix the arguments passed to the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using W509CS;
using Xunit;

// Starts the stand-in writer (stubs/w509sim.py) on a pseudo-terminal for one test class.
public abstract class SimWriter : IDisposable
{
    readonly Process sim;
    public string Port { get; }

    protected SimWriter(params string[] chip)
    {
        // A new GUID per instance keeps fixtures that run at the same time from sharing one port
        // path.
        Port = Path.Combine(Path.GetTempPath(), "w509-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "w509sim.py"), Port } };
        foreach (string arg in chip) start.ArgumentList.Add(arg);
        sim = Process.Start(start);
        // Polls up to 100 times, 50 ms apart, which is about five seconds, for the script to
        // create the port. If the port never appears, the constructor returns anyway.
        for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        // The process is killed and waited for before its port file is deleted.
        sim.Kill();
        sim.WaitForExit();
        File.Delete(Port);
    }

    // A Writer509 on this port, as FormMain sets it up; its log goes to Log.
    public List<string> Log { get; } = new List<string>();

    internal Writer509 Writer(string device)
    {
        // Clearing here means Log holds only the lines from the writer made most recently.
        Log.Clear();
        Writer509 writer = TestWriter.New(device);
        writer.PortName = Port;
        writer.AppendLog = Log.Add;
        return writer;
    }
}

static class TestWriter
{
    /// <summary>
    /// Runs before the first TestWriter member is used, so New finds devices without each test
    /// loading the list.
    /// </summary>
    static TestWriter()
    {
        LoadDevices();
    }

    // Loads the shipped device file, as FormMain does.
    internal static bool LoadDevices()
    {
        return PicDevice.LoadList(new StreamReader(Path.Combine(AppContext.BaseDirectory, "PicDevice.txt")));
    }

    internal static Writer509 New(string device)
    {
        return new Writer509 { TargetDevice = PicDevice.SerchFromName(device) };
    }

    internal static bool Load(Writer509 writer, string hex)
    {
        return writer.LoadHex(new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(hex))));
    }

    // Writes the image with erase, reads the chip back and compares the two as HEX files.
    internal static void WriteThenRead(Writer509 writer, List<string> log, string hex)
    {
        Assert.True(Load(writer, hex));
        // The image is captured as HEX before writing, so it can be compared with what
        // ReadFromChip brings back.
        string image = Save(writer);

        Assert.True(writer.WriteChip(true));
        Assert.Contains("Verify OK.", log);
        Assert.True(writer.ReadFromChip());
        Assert.Equal(image, Save(writer));
    }

    internal static string Save(Writer509 writer)
    {
        var stream = new MemoryStream();
        writer.SaveHex(new StreamWriter(stream));
        return System.Text.Encoding.ASCII.GetString(stream.ToArray());
    }

    // The words of one section ("Code", "Data", "ID & Configuration") of Writer509.MemoryDump.
    internal static int[] Dump(Writer509 writer, string section)
    {
        // The line "0000:\t2805  0123" yields 0x2805 and 0x0123. The address before the tab is
        // dropped, and the section ends at the first empty line.
        return writer.MemoryDump().Split(Environment.NewLine)
            .SkipWhile(line => line != section + ":").Skip(1).TakeWhile(line => line != "")
            .SelectMany(line => line.Split('\t')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(word => Convert.ToInt32(word, 16)).ToArray();
    }
}

public class MidRangeChip : SimWriter { public MidRangeChip() : base("2006=0560") { } }
public class PresetChip : SimWriter { public PresetChip() : base("2006=0560", "0000=2805", "0001=0123", "2000=0005", "2007=3FF1") { } }
public class CalibratedChip : SimWriter { public CalibratedChip() : base("2006=0FC0", "03FF=3480", "2007=11FF") { } }
public class EnhancedChip : SimWriter { public EnhancedChip() : base("8006=2720") { } }
public class BaselineChip : SimWriter { public BaselineChip() : base("--baseline", "03FF=0C12", "0404=0C34") { } }
