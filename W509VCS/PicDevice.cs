/*
 * Describes programmable PIC devices and builds a list of them from a text description. LoadList
 * scans the stream for "Begin <name>" lines and passes the same reader to Load. Load reads one
 * "Key value" line at a time into a PicDevice until "End". Parsed devices go into the static
 * DeviceArrayList. A "Default <name>" key copies an earlier device found through SerchFromName, so
 * a base device must appear before any device that builds on it. An unknown key or an unparsable
 * device makes LoadList stop and return false.
 */
using System;
using System.Collections;
using Strings = W509CS.Properties.Resources;

namespace W509VCS
{
    /// <summary>
    /// Load converts ProgrammingType and ProgrammingTypeC values with Enum.Parse, so the names in
    /// the device list must match these members exactly.
    /// </summary>
    enum PGTYPE {
        Internal08,
        Internal18,
        External08,
        External18,
        External18A
    }

    /// <summary>
    /// PowerUPType and EraseType values are matched against this enum and ESTYPE by Enum.Parse, so
    /// an unknown name rejects the device.
    /// </summary>
    enum PWTYPE {
        VddBeforeVpp,
        VppBeforeVdd
    }

    enum WAITTYPE {
        WAIT_PROG,
        WAIT_DATA,
        WAIT_CONF
    }

    enum ESTYPE {
        BulkEraseF509,
        BulkEraseF675,
        BulkEraseF683,
        BulkEraseF84,
        BulkEraseF648A,
        ChipEraseF88,
        ChipEraseF77
    }

    enum PICFAMILY {
        PICBaseLineFamily,
        PIC16Family,
        PIC16EnhFamily,
        PIC18Family,
        PIC24Family,
        dsPICFamily
    }

    /// <summary>
    /// Holds one device's memory layout, masks and programming timings. Every property has a
    /// private setter, so values change only in the constructor and in Load.
    /// </summary>
    internal class PicDevice {
        PicDevice m_pDefault;

        public string Name { get; private set; }  // Device Name

        public int IDword { get; private set; }  // Device ID
        public int IDAddr { get; private set; }  // Address of ID memory (0 is none)

        public PWTYPE PowerUp { get; private set; }

        public short ProgMask { get; private set; }  // Mask of Program Memory Data
        public int ProgSize { get; private set; }  // size of program memory

        public int DataSize { get; private set; }  // size of data eeprom
        public int DataAddr { get; private set; }  // Address of DATA memory

        public int ConfDspSize { get; private set; }  // Word Size of Configulation Display
        public int ConfAddr1 { get; private set; }  // Address of Config memory
        public int ConfAddr2 { get; private set; }  // (0 is none)
        public short ConfMask1 { get; private set; }  // Config memory 1 mask
        public short ConfMask2 { get; private set; }  // Config memory 2 mask

        public int[] CalibAddrs { get; private set; }  // Address of Calibration memory
        public short[] CalibMasks { get; private set; }  // Calibration memory 1 mask

        public PGTYPE ProgType { get; private set; }
        public PGTYPE ProgTypeC { get; private set; }     // Configulation progtype

        public int ProgWait { get; private set; }
        public int ProgWaitD { get; private set; }
        public int ProgWaitC { get; private set; }    // Configulation progwait

        public int ProgLatch { get; private set; }

        public ESTYPE EraseType { get; private set; }
        public int EraseWait { get; private set; }  // Bulk erase wait time

        public short PaMask { get; private set; }    // Pin Assignment Mask
        public bool LVP { get; private set; }
        public bool CalBackUp { get; private set; } // Calibration address keep, or use
        public PICFAMILY Family { get; private set; }

        /// <summary>
        /// Fixed at 0xFF, so each data EEPROM cell holds one byte. PicMemory fills blank data
        /// memory with it, and MemoryDump masks data with it.
        /// </summary>
        public short DataMask { get { return 0xFF; } }
        public short UIDMask { get; private set; } // ID mask

        /// <summary>
        /// LoadList fills this in file order. It is null until LoadList has run, so DeviceList and
        /// SerchFromName depend on LoadList being called first.
        /// </summary>
        static ArrayList DeviceArrayList;
        public static PicDevice[] DeviceList
        {
            // Copies the list into a new array on every read, so SerchFromName makes one copy per
            // lookup.
            get { return (PicDevice[])DeviceArrayList.ToArray(typeof(PicDevice)); }
        }

        /// <summary>
        /// Sets the defaults that any line of a device description can override. Load creates one
        /// of these before it reads the first key.
        /// </summary>
        public PicDevice(string DeviceName)
        {
            Name = DeviceName;

            // Initilize Each Variable

            // Device ID
            IDword = 0;  
            // With these defaults, ConfAddr1 lies 0x2007 - 0x2000 = 7 words into the ID/config
            // block. PicMemory.saveToFile reads it there, so ConfDspSize must be at least 8.
            IDAddr = 0x2000;

            UIDMask = 0x000F;

            PowerUp = PWTYPE.VddBeforeVpp;
            ProgMask = 0x3FFF;  // PIC10/12/16

            // Size of Program Memory in byte
            ProgSize = 0;
            DataSize = 0;  // Size of EEDATA Memory

            DataAddr = 0x2100; // PIC16/12/10
            // While this stays 0, PicMemory allocates no config array, so a device that will be
            // saved needs ConfigDispSize.
            ConfDspSize = 0;  // Size of Config Display
            ConfAddr1 = 0x2007;  // PIC16/12/10

            // Masks of Config Bits
            ConfMask1 = 0x3FFF;
            ConfMask2 = 0x3FFF;

            CalibAddrs = new int[0];
            CalibMasks = new short[0];

            // Program data format
            ProgType = PGTYPE.Internal08;
            ProgTypeC = PGTYPE.Internal08;

            // Set defaults for programming parameters
            ProgWait = 40;
            ProgWaitD = 40;
            ProgWaitC = 40;
            ProgLatch = 1; // This is presumed, not confirmed (1= x16)

            EraseType = ESTYPE.BulkEraseF84;
            EraseWait = 40;

            // This is where we determine the targeted PIC MCU Family
            CalBackUp = true;

            // The checks run in order, and "F5" anywhere wins, so PIC12F509 is baseline.
            // PIC16F1827 starts with PIC16 and contains "F1", which gives the enhanced family.
            // PIC16F84A matches neither and gets PIC16Family, as does any name that starts with
            // neither PIC16 nor PIC12. A device cloned through Default keeps its base device's
            // Family, because the constructor does not run again for the new name.
            if (Name.Contains("F5")) {
                Family = PICFAMILY.PICBaseLineFamily;
            } else
                {
                    if ((Name.StartsWith("PIC16")) || (Name.StartsWith("PIC12"))) {
                        if (Name.Contains("F1")) {
                            Family = PICFAMILY.PIC16EnhFamily;
                        } else {
                            Family = PICFAMILY.PIC16Family;
                        }
                    } else {
                        Family = PICFAMILY.PIC16Family;
                    }
                }

        }

        // Destructor
        ~PicDevice()
        {

        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Reads lines until "End" or end of stream, splits each on spaces and tabs, and skips
        /// blank lines. Returns null for an unknown key, for a Default that names a device not yet
        /// loaded, or for an ArgumentException. Other failures are not caught here and reach the
        /// caller, such as a missing value (IndexOutOfRangeException) or a malformed number
        /// (FormatException).
        /// </summary>
        public static PicDevice Load(string Name, System.IO.StreamReader sr)
        {
            string strBuffer;
            PicDevice P = new PicDevice(Name);
            PicDevice Ptmp;


            while (sr.Peek() >= 0)
            {
                strBuffer = sr.ReadLine();
                string[] Key = strBuffer.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                if (Key.Length == 0)
                    continue;
                if (Key[0] == "End")
                    break;

                try
                {
                    // Addresses, masks and IDs are hex without a prefix; sizes, waits and the
                    // latch count are decimal.
                    System.Globalization.NumberStyles styleHex = System.Globalization.NumberStyles.HexNumber;
                    System.Globalization.NumberStyles styleInt = System.Globalization.NumberStyles.Integer;

                    switch (Key[0])
                    {

                        // Informations

                        case "Default":
                            // MemberwiseClone copies every field of the base device and replaces
                            // whatever P held, so lines before Default are lost and only later
                            // lines override the base values. The copy is shallow, so CalibAddrs
                            // and CalibMasks point at the base device's arrays until a Calib line
                            // assigns new ones. Name is reset because the clone carries the base
                            // device's name.
                            Ptmp = SerchFromName(Key[1]);
                            if (Ptmp != null)
                            {
                                P = (PicDevice)Ptmp.MemberwiseClone();
                                P.Name = Name;
                            }
                            else
                                return null;

                            break;

                        case "DeviceIDWord":
                            P.IDword = Int32.Parse(Key[1], styleHex);
                            break;

                        case "UserIDAddress":
                            P.IDAddr = Int32.Parse(Key[1], styleHex);
                            break;

                        case "UserIDMask":
                            P.UIDMask = Int16.Parse(Key[1], styleHex);
                            break;

                        case "PowerUPType":
                            P.PowerUp = (PWTYPE)Enum.Parse(typeof(PWTYPE), Key[1]);
                            break;

                        // Program Memory
                        case "ProgramMemoryMask":
                            // Int16.Parse with HexNumber reads the digits as a two's-complement
                            // pattern, so "FFFF" gives -1 rather than overflowing, and "3FFF"
                            // gives 16383.
                            P.ProgMask = Int16.Parse(Key[1], styleHex);
                            break;

                        case "ProgramMemorySize":
                            P.ProgSize = Int32.Parse(Key[1], styleInt);
                            break;

                        case "EEDataMemorySize":
                            P.DataSize = Int32.Parse(Key[1], styleInt);
                            break;

                        case "EEDataAddress":
                            P.DataAddr = Int32.Parse(Key[1], styleHex);
                            break;


                        // Configulation
                        case "ConfigDispSize":
                            P.ConfDspSize = Int32.Parse(Key[1], styleInt);
                            break;

                        case "ConfigAddress1":
                            P.ConfAddr1 = Int32.Parse(Key[1], styleHex);
                            break;

                        case "ConfigAddress2":
                            P.ConfAddr2 = Int32.Parse(Key[1], styleHex);
                            break;

                        case "ConfigMask1":
                            P.ConfMask1 = Int16.Parse(Key[1], styleHex);
                            break;

                        case "ConfigMask2":
                            P.ConfMask2 = Int16.Parse(Key[1], styleHex);
                            break;

                        case "CalibAddress":
                            // Takes every remaining token, so "CalibAddress 3FF 2008" yields two
                            // addresses, and a line with no values yields an empty array.
                            // CalibMask is parsed the same way.
                            P.CalibAddrs = new int[Key.Length - 1];
                            for (int i = 1; i < Key.Length; ++i)
                            {
                                P.CalibAddrs[i - 1] = Int32.Parse(Key[i], styleHex);
                            }
                            break;

                        case "CalibMask":
                            P.CalibMasks = new short[Key.Length - 1];

                            for (int i = 1; i < Key.Length; ++i)
                            {
                                P.CalibMasks[i - 1] = Int16.Parse(Key[i], styleHex);
                            }
                            break;

                        // Programming method
                        case "ProgrammingType":
                            P.ProgType = (PGTYPE)Enum.Parse(typeof(PGTYPE), Key[1]);
                            break;

                        case "ProgrammingTypeC":
                            P.ProgTypeC = (PGTYPE)Enum.Parse(typeof(PGTYPE), Key[1]);
                            break;

                        case "ProgrammingWait":
                            P.ProgWait = Int32.Parse(Key[1], styleInt);
                            break;

                        case "ProgrammingWaitD":
                            P.ProgWaitD = Int32.Parse(Key[1], styleInt);
                            break;

                        case "ProgrammingWaitC":
                            P.ProgWaitC = Int32.Parse(Key[1], styleInt);
                            break;

                        case "ProgrammingLatch":
                            P.ProgLatch = Int32.Parse(Key[1], styleInt);
                            break;

                        case "EraseType":
                            P.EraseType = (ESTYPE)Enum.Parse(typeof(ESTYPE), Key[1]);
                            break;

                        case "EraseWait":
                            P.EraseWait = Int32.Parse(Key[1], styleInt);
                            break;


                        case "PaMask":
                            P.PaMask = Int16.Parse(Key[1], styleHex);
                            break;

                        case "CalBackUp":
                            // Any value other than exactly "No" or "Yes" keeps the current
                            // setting, which is true by default or whatever Default copied.
                            if (Key[1] == "No")
                                P.CalBackUp = false;
                            else
                                if (Key[1] == "Yes")
                                    P.CalBackUp = true;

                            break;

                        // An unrecognised key rejects the whole device, and that makes LoadList
                        // fail.
                        default:
                            return null;
                    }

                }
                catch (ArgumentException)
                {
                    // Only ArgumentException is caught here; Enum.Parse throws it for a name that
                    // is not in the enum.
                    return null;
                }

            }

            return P;
        }
        // This function loads the list of available
        // MCUs from a resource file
        public static bool LoadList(System.IO.StreamReader sr)
        {
            // Starts a fresh list on each call. Devices added before a failure stay in the list
            // even though false is returned.
            DeviceArrayList = new ArrayList();

            try
            {
                while (sr.Peek() >= 0)
                {
                    string strBuffer;

                    // Skips blank lines and lines whose first token is not "Begin" in any letter
                    // case. The Trim test comes first, so Split()[0] is never taken on an empty
                    // token array. The loop also stops at end of stream, leaving the last line in
                    // strBuffer for the test below to reject.
                    do
                    {
                        strBuffer = sr.ReadLine();
                    } while (sr.Peek() >= 0 && (strBuffer.Trim().Length == 0 || !String.Equals(strBuffer.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0], "Begin", StringComparison.OrdinalIgnoreCase)));

                    // Loads the desired device that is selected from Resource file.
                    string[] s = strBuffer.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A Begin line without a name is skipped. Load keeps reading from the same
                    // reader, so when it returns the reader is past that device's End line.
                    if (s.Length > 1 && String.Equals(s[0], "Begin", StringComparison.OrdinalIgnoreCase))
                    {
                        PicDevice d = Load(s[1], sr);
                        if (d != null)
                            DeviceArrayList.Add(d);
                        else
                            return false;
                    }
                }
                return true;
            }
            catch
            {
                // Exceptions that Load does not catch, such as bad numbers or missing values, end
                // here as false.
                return false;
            }
            finally
            {
                // Closes the reader on every path, success included.
                sr.Close();
            }
        }
        // This looks for the desired device from the already-loaded devices
        public static PicDevice SerchFromName(string DeviceName)
        {
            // Compares names with case-sensitive ordinal equality and returns the first match, so
            // when names are duplicated the earlier device wins. Returns null when no name
            // matches.
            PicDevice ret = null;

            foreach (PicDevice dev in DeviceList)
            {
                if (DeviceName.Equals(dev.Name))
                {
                    ret = dev;
                    break;
                }
            }
            return ret;
        }
    }

}
