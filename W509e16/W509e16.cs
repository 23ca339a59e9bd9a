/*
 * Reads a text list of chip definitions into a shared registry of PicDevice objects, holds one
 * chip's program, data and configuration words in a PicMemory, and drives reads, writes, erases
 * and verifies through Writer509. PicDevice.LoadList must run before any name lookup, since
 * SerchFromName and the "Default" key both search the registry it fills. Writer509 keeps one
 * PicCommand, and each chip operation opens the port, checks the device, does its work and closes
 * the port again. A hex image is loaded into a PicMemory sized for the current TargetDevice, and
 * that same memory object is later written, verified, dumped or saved back as hex records.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

namespace W509e16
{
    /// <summary>
    /// One chip's programming parameters; the constructor sets defaults and Load overrides them
    /// from the lines of one device block.
    /// </summary>
    class PicDevice
    {
        /// <summary>
        /// Set by ParaCopy to the device whose values a "Default" line copied.
        /// </summary>
        private PicDevice m_pDefault;

        /// <summary>
        /// Registry shared by every instance; it is null until LoadList runs and is replaced by a
        /// new list on each LoadList call.
        /// </summary>
        static ArrayList DeviceArrayList;


        public string Name { get; private set; } //名前，照合用に使用

        public int IDword { get; private set; } //デバイスID

        public int IDAddr { get; private set; } //ユーザーID格納位置

        public PWTYPE PowerUp { get; private set; } //パワーアップ手順種類

        public short ProgMask { get; private set; } //プログラムメモリマスク

        public int ProgSize { get; private set; } //プログラムメモリ長さ

        public int DataSize { get; private set; } //データメモリ長さ

        public int DataAddr { get; private set; } //データメモリ格納位置

        public int ConfDspSize { get; private set; } //コンフィグレーション&IDメモリ長さ

        public int ConfAddr1 { get; private set; } //コンフィグレーションアドレス1

        public int ConfAddr2 { get; private set; } //コンフィグレーションアドレス2

        public short ConfMask1 { get; private set; } //コンフィグレーションマスク1

        public short ConfMask2 { get; private set; } //コンフィグレーションマスク2

        public int[] CalibAddrs { get; private set; } //キャリブレーション情報アドレス

        public short[] CalibMasks { get; private set; } //キャリブレーション情報マスク

        public PGTYPE ProgType { get; private set; } //書き込み方式

        public PGTYPE ProgTypeC { get; private set; } //Config書き込み方式

        public int ProgWait { get; private set; } //書き込み時間(プログラム系)

        public int ProgWaitD { get; private set; } //書き込み時間(データ系)

        public int ProgWaitC { get; private set; } //書き込み時間(コンフィグレーション系)

        public int ProgLatch { get; private set; } //ラッチバイト数

        public ESTYPE EraseType { get; private set; } //消去モード

        public int EraseWait { get; private set; } //消去待ち時間

        /// <summary>
        /// Not set in the constructor, so it stays 0 unless a "PaMask" line or a copied default
        /// sets it.
        /// </summary>
        public short PaMask { get; private set; } //配置Word中のプログラムアドレス部を抽出するためのマスク

        public bool LVP { get; private set; } //LowVoltageで書き込みを行うかどおかを示すフラグ

        public bool CalBackUp { get; private set; } //キャリブレーションデータを保護するかどおかを示すフラグ

        public PICFAMILY Family { get; private set; } //デバイスファミリー

        /// <summary>
        /// Fixed value, so data cells are treated as 8 bits wide whatever the file says.
        /// </summary>
        public short DataMask //データメモリマスク
        {
            get { return 0xff; }
        }

        public short UIDMask //UIDメモリマスク
        {
            get { return 0x7f; }
        }


        /// <summary>
        /// Builds a new array from the registry on each call; it throws if LoadList has never run,
        /// because the list is still null.
        /// </summary>
        public static PicDevice[] DeviceList
        {
            get { return (PicDevice[])DeviceArrayList.ToArray(typeof(PicDevice)); }
        }


        /// <summary>
        /// Only the name comes from the caller; every other field starts at a fixed default until
        /// Load or a "Default" line changes it.
        /// </summary>
        public PicDevice(string DeviceName)
        {

            Name = DeviceName;
            IDword = 0;
            IDAddr = 0x2000;
            PowerUp = PWTYPE.VddBeforeVpp;
            ProgMask = 0x3fff;
            ProgSize = 0;
            DataSize = 0;
            DataAddr = 0x2100;
            ConfDspSize = 0;
            ConfAddr1 = 0x2007;
            ConfAddr2 = 0;
            ConfMask1 = 0x3fff;
            ConfMask2 = 0x3fff;
            CalibAddrs = new int[0];
            CalibMasks = new short[0];
            ProgType = PGTYPE.Internal08;
            ProgTypeC = PGTYPE.Internal08;
            ProgWait = 40;
            ProgWaitD = 40;
            ProgWaitC = 40;
            ProgLatch = 1;
            EraseType = ESTYPE.BulkEraseF84;
            EraseWait = 40;
            CalBackUp = true;

            // Family is chosen from the name alone, and the "F5" test comes first: any name
            // containing "F5" is baseline; otherwise a name starting "PIC16" or "PIC12" that
            // contains "F1" is enhanced, and all others fall to the plain family.
            if (Name.Contains("F5"))
                Family = PICFAMILY.PICBaseLineFamily;
            else
                if ((Name.StartsWith("PIC16") || Name.StartsWith("PIC12")) && (Name.Contains("F1")))
                    Family = PICFAMILY.PIC16EnhFamily;
                else
                    Family = PICFAMILY.PIC16Family;
        }


        public override string ToString()
        {
            return Name;
        }


        /// <summary>
        /// Reads "Key value" lines until an "End" line (case-sensitive) or the end of the stream,
        /// and returns false on the first unknown key. Keys are applied in file order, so a
        /// "Default" line overwrites every value set before it.
        /// </summary>
        public bool Load(StreamReader sr)
        {
            while (sr.Peek() >= 0)
            {
                string str = sr.ReadLine();
                // Splits on spaces and tabs with empty entries removed, so indentation and
                // repeated blanks don't matter and blank lines give an empty array.
                string[] temp = str.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (temp.Length == 0)
                    continue;
                if (temp[0] == "End")
                {
                    break;
                }
                // Only ArgumentException is caught here, which covers a bad enum name from
                // Enum.Parse. A malformed number, a short overflow or a missing value throws a
                // different exception that goes up to the catch in LoadList, which ends the whole
                // load with false.
                try
                {
                    NumberStyles styleH = System.Globalization.NumberStyles.HexNumber;
                    NumberStyles styleD = System.Globalization.NumberStyles.Integer;
                    switch (temp[0])
                    {
                        // The named source must already be in the registry, so it has to be
                        // defined in an earlier block of the same file.
                        case "Default":
                            if (!ParaCopy(temp[1]))
                                return false;
                            break;
                        case "DeviceIDWord":
                            // Addresses and masks are read as hex without a prefix, while sizes,
                            // waits and the latch count are read as decimal.
                            IDword = int.Parse(temp[1], styleH);
                            break;
                        case "UserIDAddress":
                            IDAddr = int.Parse(temp[1], styleH);
                            break;
                        case "PowerUPType":
                            PowerUp = (PWTYPE)Enum.Parse(typeof(PWTYPE), temp[1]);
                            break;
                        case "ProgramMemoryMask":
                            ProgMask = short.Parse(temp[1], styleH);
                            break;
                        case "ProgramMemorySize":
                            ProgSize = int.Parse(temp[1], styleD);
                            break;
                        case "EEDataMemorySize":
                            DataSize = int.Parse(temp[1], styleD);
                            break;
                        case "EEDataAddress":
                            DataAddr = int.Parse(temp[1], styleH);
                            break;
                        case "ConfigDispSize":
                            ConfDspSize = int.Parse(temp[1], styleD);
                            break;
                        case "ConfigAddress1":
                            ConfAddr1 = int.Parse(temp[1], styleH);
                            break;
                        case "ConfigAddress2":
                            ConfAddr2 = int.Parse(temp[1], styleH);
                            break;
                        case "ConfigMask1":
                            ConfMask1 = short.Parse(temp[1], styleH);
                            break;
                        case "ConfigMask2":
                            ConfMask2 = short.Parse(temp[1], styleH);
                            break;
                        case "CalibAddress":
                            // Takes every remaining token on the line, so "CalibAddress 2008 2009"
                            // gives two addresses, 0x2008 and 0x2009.
                            CalibAddrs = new int[(temp.Length - 1)];
                            for (int i = 1; i < temp.Length; i++)
                                CalibAddrs[i - 1] = int.Parse(temp[i], styleH);
                            break;
                        case "CalibMask":
                            CalibMasks = new short[(temp.Length - 1)];
                            for (int i = 1; i < temp.Length; i++)
                                CalibMasks[i - 1] = short.Parse(temp[i], styleH);
                            break;
                        case "ProgrammingType":
                            ProgType = (PGTYPE)Enum.Parse(typeof(PGTYPE), temp[1]);
                            break;
                        case "ProgrammingTypeC":
                            ProgTypeC = (PGTYPE)Enum.Parse(typeof(PGTYPE), temp[1]);
                            break;
                        case "ProgrammingWait":
                            ProgWait = int.Parse(temp[1], styleD);
                            break;
                        case "ProgrammingWaitD":
                            ProgWaitD = int.Parse(temp[1], styleD);
                            break;
                        case "ProgrammingWaitC":
                            ProgWaitC = int.Parse(temp[1], styleD);
                            break;
                        case "ProgrammingLatch":
                            ProgLatch = int.Parse(temp[1], styleD);
                            break;
                        case "EraseType":
                            EraseType = (ESTYPE)Enum.Parse(typeof(ESTYPE), temp[1]);
                            break;
                        case "EraseWait":
                            EraseWait = int.Parse(temp[1], styleD);
                            break;
                        case "PaMask":
                            PaMask = short.Parse(temp[1], styleH);
                            break;
                        case "CalBackUp":
                            // Any value other than exactly "No" or "Yes" leaves the current
                            // setting unchanged.
                            if (temp[1] == "No")
                                CalBackUp = false;
                            else
                                if (temp[1] == "Yes")
                                CalBackUp = true;
                            break;
                        default:
                            return false;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }


            }
            return true;
        }


        /// <summary>
        /// Copies every parameter except Name from a device already registered. The calibration
        /// arrays are cloned so the two devices don't share them. It returns false when no device
        /// with that name exists.
        /// </summary>
        bool ParaCopy(string SrcDeviceName)
        {
            PicDevice Ps = SerchFromName(SrcDeviceName);
            if (Ps != null)
            {
                m_pDefault = Ps;
                IDword = Ps.IDword;
                IDAddr = Ps.IDAddr;
                PowerUp = Ps.PowerUp;
                ProgMask = Ps.ProgMask;
                ProgSize = Ps.ProgSize;
                DataSize = Ps.DataSize;
                DataAddr = Ps.DataAddr;
                ConfDspSize = Ps.ConfDspSize;
                ConfAddr1 = Ps.ConfAddr1;
                ConfAddr2 = Ps.ConfAddr2;
                ConfMask1 = Ps.ConfMask1;
                ConfMask2 = Ps.ConfMask2;
                CalibAddrs = (int[])Ps.CalibAddrs.Clone();
                CalibMasks = (short[])Ps.CalibMasks.Clone();
                ProgType = Ps.ProgType;
                ProgTypeC = Ps.ProgTypeC;
                ProgWait = Ps.ProgWait;
                ProgWaitD = Ps.ProgWaitD;
                ProgWaitC = Ps.ProgWaitC;
                ProgLatch = Ps.ProgLatch;
                EraseType = Ps.EraseType;
                EraseWait = Ps.EraseWait;
                PaMask = Ps.PaMask;
                CalBackUp = Ps.CalBackUp;
                // Family is copied as well, so it replaces what the constructor derived from this
                // device's own name.
                Family = Ps.Family;
                return true;
            }
            else
                return false;
        }


        /// <summary>
        /// Rebuilds the registry from the stream and always closes the stream, even on failure.
        /// Text before a "Begin" line is skipped. Each "Begin &lt;name&gt;" starts a device that
        /// Load fills, and any failed block makes the whole call return false. Devices already
        /// added stay in the new registry.
        /// </summary>
        public static bool LoadList(StreamReader sr)
        {
            DeviceArrayList = new ArrayList();
            try
            {
                while (sr.Peek() >= 0)
                {
                    string str;
                    string[] temp;
                    // Skips lines until one whose first token is "Begin" in any letter case, or
                    // until the stream runs out.
                    do
                    {
                        str = sr.ReadLine();
                        temp = str.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    } while (sr.Peek() >= 0 && (temp.Length == 0 || !(string.Equals(temp[0], "Begin", StringComparison.OrdinalIgnoreCase))));
                    // The check is repeated because the loop above also stops at the end of the
                    // stream on a line that isn't "Begin"; a "Begin" with no name is ignored.
                    if ((temp.Length > 1) && (string.Equals(temp[0], "Begin", StringComparison.OrdinalIgnoreCase)))
                    {

                        PicDevice newDev = new PicDevice(temp[1]);
                        if (!newDev.Load(sr))
                            return false;
                        DeviceArrayList.Add(newDev);
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                sr.Close();
            }
            return true;
        }


        /// <summary>
        /// Linear search with an exact, case-sensitive match; the first match wins if names repeat,
        /// and it returns null when none matches.
        /// </summary>
        public static PicDevice SerchFromName(string DeviceName)
        {
            PicDevice ret = null;

            foreach (PicDevice D in PicDevice.DeviceList)
            {
                if (DeviceName.Equals(D.Name))
                {
                    ret = D;
                    break;
                }
            }

            return ret;
        }

    }
    /// <summary>
    /// Facade the user interface calls: it holds the selected device and the current memory image
    /// and hands them to PicCommand for each operation.
    /// </summary>
    class Writer509
    {
        private PicCommand MyCommand;

        /// <summary>
        /// Forwards to the PicCommand serial port, so it holds no state of its own.
        /// </summary>
        public string PortName
        {
            get { return MyCommand.Serial.PortName; }
            set { MyCommand.Serial.PortName = value; }
        }

        public string StrVer
        {
            get { return MyCommand.StrVer; }
        }

        PicMemory MyMemory;

        /// <summary>
        /// Can be changed after a hex load without rebuilding MyMemory, which keeps the sizes of
        /// the device it was created for.
        /// </summary>
        PicDevice _TargetDevice;
        public PicDevice TargetDevice
        {
            get { return _TargetDevice; }
            set { _TargetDevice = value; }
        }

        public Writer509()
        {
            MyCommand = new PicCommand();
        }


        /// <summary>
        /// Closes the port even when opening or the check fails; &amp;&amp; skips CheckWriter once
        /// opening has failed.
        /// </summary>
        public bool CheckVer()
        {
            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.CheckWriter();
            MyCommand.PortClose();
            return ret;
        }


        public bool CheckChip(PicDevice TargetDevice)
        {
            MyCommand.TargetDevice = TargetDevice;
            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.DeviceCheck();
            MyCommand.PortClose();
            return ret;
        }

        /// <summary>
        /// Returns false if no device is selected. Otherwise it replaces MyMemory with a blank
        /// image for TargetDevice before parsing, so a failed load still leaves a new, partly
        /// filled image in place.
        /// </summary>
        public bool LoadHex(Stream HexFile)
        {
            if (TargetDevice == null)
                return false;
            MyMemory = new PicMemory(TargetDevice);
            StreamReader srHex = new StreamReader(HexFile);
            bool ret = MyMemory.LoadFromFile(srHex);
            srHex.Close();

            return ret;
        }

        /// <summary>
        /// Returns false when nothing has been loaded or read; the writer, and with it the given
        /// stream, is closed after saving.
        /// </summary>
        public bool SaveHex(Stream HexFile)
        {
            if (MyMemory == null)
                return false;
            StreamWriter sw = new StreamWriter(HexFile);
            bool ret = MyMemory.saveToFile(sw);
            sw.Close();

            return ret;
        }

        /// <summary>
        /// Order is check, optional erase, write, then verify; because of &amp;&amp;, a failed step
        /// stops the later ones, and the port is closed on each path.
        /// </summary>
        public bool WriteChip(bool DoErase)
        {
            if (TargetDevice == null || MyMemory == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            MyCommand.Memory = MyMemory;

            bool ret = MyCommand.PortOpen();
            ret = ret && (MyCommand.DeviceCheck());

            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            if (DoErase)
                ret = MyCommand.ChipErase();
            ret = ret && (MyCommand.WriteBuffer());
            ret = ret && (MyCommand.VerifyBuffer());

            MyCommand.PortClose();

            return ret;

        }

        /// <summary>
        /// Replaces MyMemory with a blank image before reading, so the previous image is lost even
        /// if the read fails.
        /// </summary>
        public bool ReadFromChip()
        {
            if (TargetDevice == null)
                return false;

            MyMemory = new PicMemory(TargetDevice);

            MyCommand.TargetDevice = TargetDevice;
            MyCommand.Memory = MyMemory;

            bool ret = MyCommand.PortOpen();
            ret = ret && (MyCommand.DeviceCheck());

            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            ret = MyCommand.ReadBuffer();

            MyCommand.PortClose();

            return ret;
        }

        /// <summary>
        /// Gives PicCommand a fresh blank memory and leaves MyMemory untouched, so a loaded image
        /// survives an erase.
        /// </summary>
        public bool EraseChip()
        {
            if (TargetDevice == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            MyCommand.Memory = new PicMemory(TargetDevice);

            bool ret = MyCommand.PortOpen();
            ret = ret && (MyCommand.DeviceCheck());

            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            ret = MyCommand.ChipErase();

            MyCommand.PortClose();

            return ret;
        }

        /// <summary>
        /// With isBlank, it verifies against a freshly built image in which each cell holds its
        /// mask value; otherwise it needs a loaded image and returns false without one.
        /// </summary>
        public bool VerifyChip(bool isBlank)
        {
            if (TargetDevice == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            if (isBlank)
                MyCommand.Memory = new PicMemory(TargetDevice);
            else
                if (MyMemory == null)
                return false;
            else
                MyCommand.Memory = MyMemory;

            bool ret = MyCommand.PortOpen();
            ret = ret && (MyCommand.DeviceCheck());

            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            ret = ret && (MyCommand.VerifyBuffer());

            MyCommand.PortClose();

            return ret;
        }

        /// <summary>
        /// Builds the text dump from TargetDevice sizes, so MyMemory must have been created for the
        /// same device. Each row shows the array index (not the chip address) in hex and then up to
        /// eight values. For example, with ProgSize 20 the rows start at 0000, 0008 and 0010, and
        /// the last row holds four words.
        /// </summary>
        public String MemoryDump()
        {
            if (MyMemory == null)
            {
                return "";
            }

            string ret = "Code:" + Environment.NewLine;
            int Pcnt = TargetDevice.ProgSize;
            int Pmask = TargetDevice.ProgMask;
            short[] PMem = MyMemory.ProgMem;
            int pos = 0;
            while (pos < Pcnt)
            {
                ret += pos.ToString("X4") + ":\t";
                for (int i = 0; i < 8 && pos < Pcnt; i++)
                {
                    // Values are masked before printing, so bits outside the device's word width
                    // never show.
                    int val = PMem[pos++] & Pmask;
                    ret += val.ToString("X4") + "  ";
                }
                ret += Environment.NewLine;
            }
            ret += Environment.NewLine;

            ret += "Data:" + Environment.NewLine;
            Pcnt = TargetDevice.DataSize;
            Pmask = TargetDevice.DataMask;
            PMem = MyMemory.DataMem;
            // The guard keeps the null DataMem of devices with no data memory from being touched;
            // the loop alone would also skip it.
            if (Pcnt > 0)
            {
                pos = 0;
                while (pos < Pcnt)
                {
                    ret += pos.ToString("X4") + ":\t";
                    for (int i = 0; i < 8 && pos < Pcnt; i++)
                    {
                        int val = PMem[pos++] & Pmask;
                        ret += val.ToString("X2") + "  ";
                    }
                    ret += Environment.NewLine;
                }
            }
            ret += Environment.NewLine;

            ret += "ID & Configuration:" + Environment.NewLine;
            Pcnt = TargetDevice.ConfDspSize;
            // Configuration words are masked with the program mask, not with ConfMask1.
            Pmask = TargetDevice.ProgMask;
            PMem = MyMemory.ConfMem;
            pos = 0;
            while (pos < Pcnt)
            {
                ret += pos.ToString("X4") + ":\t";
                for (int i = 0; i < 8 && pos < Pcnt; i++)
                {
                    int val = PMem[pos++] & Pmask;
                    ret += val.ToString("X4") + "  ";
                }
                ret += Environment.NewLine;
            }

            return ret;
        }

    }

    /// <summary>
    /// Word image of one device's program, data and configuration areas.
    /// </summary>
    class PicMemory
    {
        public PicDevice Device { get; private set; }

        /// <summary>
        /// Each tracks one past the highest index stored in its area.
        /// </summary>
        int m_codeSize = 0;
        int m_dataSize = 0;
        int m_configSize = 0;

        public short[] ProgMem { get; set; }
        public short[] DataMem { get; set; }
        public short[] ConfMem { get; set; }

        public short[] CalibDatas { get; set; }


        public PicMemory()
        {
            ProgMem = null;
            DataMem = null;
            ConfMem = null;
        }

        /// <summary>
        /// Arrays are created only for areas with a size above zero, so absent areas stay null.
        /// Each cell is preset to its mask as the blank value: program cells to ProgMask (0x3fff by
        /// default), data cells to 0xff and configuration cells to ConfMask1.
        /// </summary>
        public PicMemory(PicDevice D)
        {
            Device = D;
            if (Device.ProgSize > 0)
                ProgMem = new short[Device.ProgSize];
            if (Device.DataSize > 0)
                DataMem = new short[Device.DataSize];
            if (Device.ConfDspSize > 0)
                ConfMem = new short[Device.ConfDspSize];

            for (int i = 0; i < Device.ProgSize; i++)
                ProgMem[i] = Device.ProgMask;
            for (int i = 0; i < Device.DataSize; i++)
                DataMem[i] = Device.DataMask;
            for (int i = 0; i < Device.ConfDspSize; i++)
                ConfMem[i] = Device.ConfMask1;

            // One slot per calibration address, left at zero here.
            CalibDatas = new short[Device.CalibAddrs.Length];
        }


        //ヘキサファイル読み込み(ファイルポインタ)
        public bool LoadFromFile(StreamReader sr)
        {
            // ReadWord returns 0 for each block of words read, 1 to end with success, and any
            // other value ends the load with false.
            HexLine hL = new HexLine(sr);

            int flag = 0;
            while (flag == 0)
            {
                UInt32 addr;
                short[] word;
                flag = hL.ReadWord(out addr, out word);
                if (flag == 0)
                {
                    // The first block that doesn't fit ends the load at once; blocks stored before
                    // it stay in memory.
                    bool ret = Store(addr, word);
                    if (ret)
                        continue;
                    else
                    {
                        return false;
                    }
                }
            }
            if (flag == 1)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Chooses the area by comparing the address against DataAddr first and then IDAddr, which
        /// needs DataAddr above IDAddr (0x2100 and 0x2000 by default). The address is used directly
        /// as a word index. For example, with IDAddr 0x2000, address 0x2007 lands in ConfMem[7].
        /// </summary>
        bool Store(uint addr, short[] word)
        {
            int pos, i;

            if (addr >= Device.DataAddr)
            {
                pos = (int)(addr - Device.DataAddr);
                if (pos < Device.DataSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        // A block that runs past the end of the area returns false, but the words
                        // before that point have already been written.
                        if (pos >= Device.DataSize)
                            return false;
                        DataMem[pos++] = word[i];
                    }
                    if (pos > m_dataSize)
                    {
                        m_dataSize = pos;
                    }
                }
                else
                    return false;
            }
            else
                if (addr >= Device.IDAddr)
            {
                pos = (int)(addr - Device.IDAddr);
                if (pos < Device.ConfDspSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        if (pos >= Device.ConfDspSize)
                            return false;
                        ConfMem[pos++] = word[i];
                    }
                    if (pos > m_configSize)
                    {
                        m_configSize = pos;
                    }
                }
                else
                    return false;
            }
            else
            {
                pos = (int)addr;
                if (pos < Device.ProgSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        if (pos >= Device.ProgSize)
                            return false;
                        ProgMem[pos++] = word[i];
                    }
                    if (pos > m_codeSize)
                    {
                        m_codeSize = pos;
                    }
                }
                else
                    return false;
            }
            return true;
        }

        //16F拡張型のアドレス配置で格納
        bool Store16E(uint addr, short[] word)
        {
            if (addr >= 0xF000)
            {
                int pos = (int)(addr - 0xF000);
                if (pos < Device.DataSize)
                {
                    for (int i = 0; i < word.Length; i++)
                        DataMem[pos++] = word[i];
                    if (pos > m_dataSize)
                    {
                        m_dataSize = pos;
                    }
                }
                else
                    return false;
            }
            else
                if (addr >= 0x8000)
            {
                int pos = (int)(addr - 0x8000);
                if (pos < Device.ConfDspSize)
                {
                    for (int i = 0; i < word.Length; i++)
                        ConfMem[pos++] = word[i];
                    if (pos > m_configSize)
                    {
                        m_configSize = pos;
                    }
                }
                else
                    return false;
            }
            else
            {

                int pos = (int)addr;
                if (pos < Device.ProgSize)
                {
                    for (int i = 0; i < word.Length; i++)
                        ProgMem[pos++] = word[i];
                    if (pos > m_codeSize)
                    {
                        m_codeSize = pos;
                    }
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes words in chunks of up to eight starting at addr, and skips any chunk whose words
        /// all equal mask, so blank regions make no records. For example, 20 words give chunks at
        /// offsets 0, 8 and 16, the last of four words.
        /// </summary>
        void writedata(HexLine hex, uint addr, short[] word, short mask)
        {
            short[] tmp = new short[8];
            bool flag;
            int i, j;

            int cnt = word.Length;
            for (i = 0; i < cnt; )
            {
                int p = i;
                flag = true;
                for (j = 0; j < 8 && i < cnt; i++, j++)
                {
                    // Compares the raw word, so a value with bits set above the mask counts as not
                    // blank.
                    if (word[i] != mask)
                        flag = false;
                    tmp[j] = word[i];
                }
                // Only the final chunk can be short; it is shrunk so no stale words from the
                // previous chunk get written.
                if (j < 8)
                    Array.Resize(ref tmp, j);
                if (!flag)
                    hex.writeWord((uint)(addr + p), tmp);
            }

        }

        /// <summary>
        /// Writes the program from address 0, the configuration at IDAddr, and the data at DataAddr
        /// only when the device has data memory; it always returns true.
        /// </summary>
        public bool saveToFile(StreamWriter sw)
        {

            HexLine hex = new HexLine(sw);

            writedata(hex, 0, ProgMem, Device.ProgMask);
            writedata(hex, (uint)Device.IDAddr, ConfMem, Device.ProgMask);
            if (Device.DataSize > 0)
                writedata(hex, (uint)Device.DataAddr, DataMem, Device.DataMask);

            // Standard Intel HEX end-of-file record.
            sw.WriteLine(":00000001FF");


            return true;
        }
    }
}
