/*
 * Drives a serial PIC programmer from a Windows form: each button or command-line option ends in a
 * call on one shared Writer509, and every outcome is written as a line to the read-only log box.
 * The constructor that takes arguments parses a port, a device, a HEX file and an ordered command
 * list into fields. Load fills the port and device lists, and Shown then applies the stored
 * options and runs the queued commands in order, stopping at the first failure. Chip jobs first
 * copy the selected port and device into the writer through SetupWriter, while file jobs wrap
 * LoadHex and SaveHex and log I/O errors. Closing stores the chosen device name in the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Mono.Options;
using W509CS.Properties;

namespace W509CS
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Looked up next to the executable in FormMain_Load; if it cannot be loaded, the device
        /// combo stays empty.
        /// </summary>
        const string DeviceFile = "PicDevice.txt";

        /// <summary>
        /// The one writer every handler uses; it keeps the memory image and target device between
        /// calls, so Open, Read, Save and Dump all act on the same image.
        /// </summary>
        Writer509 writer;
        /// <summary>
        /// Command-line values, null when not given; they are applied only in FormMain_Shown, after
        /// Load has filled the port and device lists.
        /// </summary>
        string optPort;
        string optDevice;
        string optHexFile;
        /// <summary>
        /// Holds only the last parse error; when set, Shown logs it and applies nothing else.
        /// </summary>
        string optError;
        /// <summary>
        /// Commands in command-line order; the string is used only by Save, as its target file.
        /// </summary>
        List<KeyValuePair<OptCommand, string>> optCommands = new List<KeyValuePair<OptCommand, string>>();

        public FormMain()
        {
            InitializeComponent();
            writer = new Writer509();
            // Writer messages go to the same log box as the form's own.
            writer.AppendLog = AppendLog;
        }

        public FormMain(string[] Args) : this()
        {
            // Example: "-p COM3 -d PIC16F84A prog.hex -v -s out.hex" gives optPort COM3, optDevice
            // PIC16F84A, optHexFile prog.hex and the commands Verify, then Save with out.hex.
            OptionSet options = new OptionSet() {
                { "p|port=", v => optPort = v },
                { "d|device=", v => optDevice = v },
                { "r|read", v => AddCommand(OptCommand.Read, v) },
                { "s|save=", v => AddCommand(OptCommand.Save, v) },
                { "v|verify", v => AddCommand(OptCommand.Verify, v) },
                { "e|erase", v => AddCommand(OptCommand.Erase, v) },
                { "b|blank", v => AddCommand(OptCommand.BlankCheck, v) },
                { "m|dump", v => AddCommand(OptCommand.DumpMemory, v) },
            };

            try
            {
                foreach (string arg in options.Parse(Args))
                {
                    // Parse returns the arguments it did not match: one starting with "-" is an
                    // unknown option, anything else is taken as the HEX file, so with several file
                    // names the last one wins.
                    if (arg.StartsWith("-"))
                        optError = "Error: Unknown option " + arg;
                    else
                        optHexFile = arg;
                }
            }
            catch (OptionException e)
            {
                // Raised for a malformed option, such as -p with no value.
                optError = "Error: " + e.Message;
            }
        }

        void AddCommand(OptCommand command, string value)
        {
            optCommands.Add(new KeyValuePair<OptCommand, string>(command, value));
        }

        void AppendLog(string strLog)
        {
            textBoxLog.AppendText(strLog + Environment.NewLine);
        }

        /// <summary>
        /// Runs before every chip job so the writer uses the current combo choices; it returns
        /// false only when setting PortName throws ArgumentException.
        /// </summary>
        bool SetupWriter()
        {
            writer.TargetDevice = (PicDevice)comboBoxDevice.SelectedItem;
            try
            {
                writer.PortName = comboBoxPort.Text;
            }
            catch (ArgumentException)
            {
                AppendLog("Error: Port name is wrong.");
                return false;
            }
            return true;
        }

        bool RunChipJob(string name, Func<bool> job)
        {
            // The && skips the job when setup fails, and both cases log the same line, e.g.
            // "Error: Verify failed."; a false result also ends the command loop in Shown.
            bool result = SetupWriter() && job();

            AppendLog(result ? name + " OK." : "Error: " + name + " failed.");
            return result;
        }

        /// <summary>
        /// Logs the prefix followed by the file, e.g. "Loaded C:\a.hex"; I/O and access errors
        /// become a logged message and false, while any other exception propagates.
        /// </summary>
        bool RunFileJob(string file, string done, string failed, Func<bool> job)
        {
            try
            {
                bool result = job();
                AppendLog((result ? done : failed) + file);
                return result;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                AppendLog("Error: " + e.Message);
                return false;
            }
        }

        bool OpenHex(string file)
        {
            // Copies the device without the port step of SetupWriter, so a file can be opened even
            // with no usable port.
            writer.TargetDevice = (PicDevice)comboBoxDevice.SelectedItem;
            return RunFileJob(file, "Loaded ", "Error: Cannot load ", () => writer.LoadHex(new StreamReader(file)));
        }

        bool SaveHex(string file)
        {
            // Checked before the StreamWriter is created, so refusing leaves any existing file
            // untouched.
            if (!writer.HasMemory)
            {
                AppendLog("Error: No memory image to save.");
                return false;
            }
            return RunFileJob(file, "Saved ", "Error: Cannot save ", () => writer.SaveHex(new StreamWriter(file)));
        }

        // the HEX file chosen in the dialog, or null; its folder is kept in CurDir
        string AskHexFile(FileDialog dialog)
        {
            dialog.Filter = "HEX files (*.hex)|*.hex|All files (*.*)|*.*";
            // Starts in the folder of the last accepted file; a cancelled dialog leaves CurDir as
            // it was.
            dialog.InitialDirectory = Settings.Default.CurDir;
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return null;
            Settings.Default.CurDir = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// Always returns true, so a dump in the command list never stops the commands after it;
        /// the using block disposes the dialog.
        /// </summary>
        bool ShowDump()
        {
            using (FormDump formDump = new FormDump())
            {
                formDump.StrDump = writer.MemoryDump();
                formDump.ShowDialog(this);
            }
            return true;
        }

        bool ReadChip()
        {
            return RunChipJob("Read", writer.ReadFromChip);
        }

        bool VerifyChip()
        {
            return RunChipJob("Verify", () => writer.VerifyChip(false));
        }

        bool BlankCheck()
        {
            // Blank check runs the same routine as Verify, with true in place of false.
            return RunChipJob("Blank check", () => writer.VerifyChip(true));
        }

        bool EraseChip()
        {
            return RunChipJob("Erase", writer.EraseChip);
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            string listFile = Path.Combine(Application.StartupPath, DeviceFile);
            bool loaded;

            // The port combo is editable, so SetupWriter reads its Text and a name not in the list
            // can be typed.
            comboBoxPort.Items.AddRange(SerialPort.GetPortNames());
            if (comboBoxPort.Items.Count > 0)
                comboBoxPort.SelectedIndex = 0;

            try
            {
                // LoadList returning false and an IOException, which includes a missing file, both
                // end in the same error.
                loaded = PicDevice.LoadList(new StreamReader(listFile));
            }
            catch (IOException)
            {
                loaded = false;
            }
            if (!loaded)
            {
                AppendLog("Error: Cannot load the device list " + listFile);
                return;
            }
            comboBoxDevice.Items.AddRange(PicDevice.DeviceList);
            // Restores the device saved when the form last closed.
            comboBoxDevice.SelectedItem = PicDevice.SerchFromName(Settings.Default.Device);
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            // A parse error stops everything: no port, device, file or command from the command
            // line is applied.
            if (optError != null)
            {
                AppendLog(optError);
                return;
            }
            if (optPort != null)
                comboBoxPort.Text = optPort;
            if (optDevice != null)
            {
                // With an empty device list, any -d value is reported as unknown.
                PicDevice device = comboBoxDevice.Items.Count > 0 ? PicDevice.SerchFromName(optDevice) : null;
                if (device == null)
                {
                    AppendLog("Error: Unknown device " + optDevice);
                    return;
                }
                comboBoxDevice.SelectedItem = device;
            }
            // A HEX file that fails to load stops the queued commands.
            if (optHexFile != null && !OpenHex(optHexFile))
                return;

            foreach (KeyValuePair<OptCommand, string> command in optCommands)
            {
                bool result = false;
                switch (command.Key)
                {
                    case OptCommand.Read:
                        result = ReadChip();
                        break;
                    case OptCommand.Save:
                        result = SaveHex(command.Value);
                        break;
                    case OptCommand.Verify:
                        result = VerifyChip();
                        break;
                    case OptCommand.Erase:
                        result = EraseChip();
                        break;
                    case OptCommand.BlankCheck:
                        result = BlankCheck();
                        break;
                    case OptCommand.DumpMemory:
                        result = ShowDump();
                        break;
                }
                // The first job returning false ends the loop, so later commands never run against
                // a failed state.
                if (!result)
                    break;
            }
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (comboBoxDevice.SelectedItem != null)
                Settings.Default.Device = comboBoxDevice.SelectedItem.ToString();
            // Save also persists CurDir from AskHexFile.
            Settings.Default.Save();
        }

        private void buttonCheck_Click(object sender, EventArgs e)
        {
            if (!SetupWriter())
                return;
            // Needs only the port step; no memory image is involved.
            if (writer.CheckVer())
                AppendLog("Writer: " + writer.StrVer);
            else
                AppendLog("Error: No Writer was found.");
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            string file = AskHexFile(new OpenFileDialog());
            if (file != null)
                OpenHex(file);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            string file = AskHexFile(new SaveFileDialog());
            if (file != null)
                SaveHex(file);
        }

        private void buttonDump_Click(object sender, EventArgs e)
        {
            ShowDump();
        }

        private void buttonRead_Click(object sender, EventArgs e)
        {
            ReadChip();
        }

        private void buttonWrite_Click(object sender, EventArgs e)
        {
            // Write has no command-line option; the checkbox decides whether the chip is erased
            // first.
            RunChipJob("Write", () => writer.WriteChip(checkBoxErase.Checked));
        }

        private void buttonVerify_Click(object sender, EventArgs e)
        {
            VerifyChip();
        }

        private void buttonBlank_Click(object sender, EventArgs e)
        {
            BlankCheck();
        }

        private void buttonErase_Click(object sender, EventArgs e)
        {
            EraseChip();
        }
    }
}
