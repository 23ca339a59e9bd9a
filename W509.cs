/*
 * Holds per-device programming parameters and a static registry of devices read from a text
 * definition stream. LoadList scans the stream for lines starting with Begin (in any case)
 * followed by a device name, and hands the same stream to Load. Load reads key/value lines until
 * End and fills a PicDevice that starts from the constructor defaults. A Default key swaps those
 * defaults for a copy of a device already in the registry, so a referenced device must appear
 * earlier in the file. LoadList recreates the registry on every call; DeviceList returns an array
 * copy of it, which SerchFromName searches.
 */
using System;
using System.Collections;
using System.IO;
using System.Globalization;

namespace W509CS
{
    /// <summary>
    /// Outside code can only read these settings; the constructor and Load assign them through the
    /// private setters.
    /// </summary>
    class PicDevice
    {
        private string name;
        private int idWord;
        private int idAddr;
        private PWTYPE powerUp;
        private short progMask;
        private int progSize;
        private int dataSize;
        private int dataAddr;
        private int confSize;
        /// <summary>
        /// ConfAddr and ConfMask are parallel arrays: one entry from the constructor, two when Load
        /// sees ConfigAddress2.
        /// </summary>
        private int[] confAddr;
        private short[] confMask;
        /// <summary>
        /// Load fills CalibAddrs and CalibMasks separately, one value per token on each key's line,
        /// so each length follows its own line's token count.
        /// </summary>
        private int[] calibAddr;
        private short[] calibMask;
        private PGTYPE progType;
        private PGTYPE progTypeC;
        private int progWait;
        private int progWaitD;
        private int progWaitC;
        private int progLatch;
        private ESTYPE eraseType;
        private int eraseWait;
        private short paMask;
        private bool lvp;
        private bool calBackup;
        private PICFAMILY family;
        private short uIDMask;

        public string Name {
            get { return name; }
            private set { name = value; }
        }

        public int IDword
        {
            get { return idWord; }
            private set { idWord = value; }
        }

	    public int IDAddr
	    {
		    get {return idAddr;}
		    private set {idAddr = value;}
	    }

        public PWTYPE PowerUp
        {
            get { return powerUp; }
            private set { powerUp = value; }
        }

	    public short ProgMask
	    {
		    get { return progMask;}
		    private set {progMask = value;}
	    }
	
	    public int ProgSize
	    {
		    get {return progSize;}
		    private set {progSize = value;}
	    }

	    public int DataSize
	    {
		    get {return dataSize;}
		    private set {dataSize = value;}
	    }

	    public int DataAddr
	    {
		    get {return dataAddr;}
		    private set {dataAddr = value;}
	    }

	    public int ConfDspSize
	    {
		    get {return confSize;}
		    private set {confSize = value;}
	    }

        public int[] ConfAddr
        {
            get { return confAddr; }
            private set { confAddr = value; }
        }

        public short[] ConfMask
        {
            get { return confMask; }
            private set { confMask = value; }
        }

        public int[] CalibAddrs
        {
            get { return calibAddr; }
            private set { calibAddr = value; }
        }
        public short[] CalibMasks
        {
            get { return calibMask; }
            private set { calibMask = value; }
        }
        /// <summary>
        /// Constant byte mask for data memory words; no field backs it and no key in Load changes
        /// it.
        /// </summary>
        public short DataMask
        {
            get { return 0xff; }
        }

        public PGTYPE ProgType
        {
            get { return progType; }
            private set { progType = value; }
        }
        public PGTYPE ProgTypeC
        {
            get { return progTypeC; }
            private set { progTypeC = value; }
        }

        public int ProgWait
        {
            get { return progWait; }
            private set { progWait = value; }
        }
        public int ProgWaitD
        {
            get { return progWaitD; }
            private set { progWaitD = value; }
        }
        public int ProgWaitC
        {
            get { return progWaitC; }
            private set { progWaitC = value; }
        }
        public int ProgLatch
        {
            get { return progLatch; }
            private set { progLatch = value; }
        }
        public ESTYPE EraseType
        {
            get { return eraseType; }
            private set { eraseType = value; }
        }
        public int EraseWait
        {
            get { return eraseWait; }
            private set { eraseWait = value; }
        }
        public short PaMask
        {
            get { return paMask; }
            private set { paMask = value; }
        }
        
        public bool LVP
        {
            get { return lvp; }
            private set { lvp = value; }
        }
        public bool CalBackUp
        {
            get { return calBackup; }
            private set { calBackup = value; }
        }

        public PICFAMILY Family
        {
            get { return family; }
            private set { family = value; }
        }

        public short UIDMask
        {
            get { return uIDMask; }
            private set { uIDMask = value; }
        }


        //  static members
        public static PicDevice[] DeviceList
        {
            // Builds a new array from the registry on each access, so LoadList must have run
            // first; until then deviceArrayList is null and the ToArray call throws.
            get {
                return (PicDevice[])deviceArrayList.ToArray(typeof(PicDevice));
            }
        }
        
        /// <summary>
        /// Registry shared by all instances; LoadList replaces it with a new list rather than
        /// clearing it.
        /// </summary>
        static ArrayList deviceArrayList;

	    private PicDevice m_pDefault;
        


        //  Constract Destract
        public PicDevice(string DeviceName)
        {
            // These values stay in effect for any key a definition block omits, unless a Default
            // key replaces them with another device's values.
            Name = DeviceName;
            IDword = 0;
            IDAddr = 0x2000;
            UIDMask = 0x000F;
            PowerUp = PWTYPE.VddBeforeVpp;
            ProgMask = 0x3fff;
            ProgSize = 0;
            DataSize = 0;
            DataAddr = 0x2100;
            ConfDspSize = 8;
            ConfAddr = new int[] { 0x2007 };
            ConfMask = new short[] { 0x3fff };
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
            // Family is chosen from the name alone. A name that contains F5 or starts with PIC10
            // is baseline. Otherwise, a PIC16 or PIC12 name that contains F1 is enhanced. Anything
            // else is PIC16Family. Because the F5 test runs first, a name containing both F5 and
            // F1 is baseline.
            if (Name.Contains("F5") || Name.StartsWith("PIC10"))
                Family = PICFAMILY.PICBaseLineFamily;
            else if ((Name.StartsWith("PIC16") || Name.StartsWith("PIC12")) && Name.Contains("F1"))
                Family = PICFAMILY.PIC16EnhFamily;
            else
                Family = PICFAMILY.PIC16Family;
         }

        ~PicDevice()
        {
        }

        /// <summary>
        /// Returns the device name, so anything that shows a device through ToString displays that
        /// name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        //  Load Functions
        public static PicDevice Load(string Name, StreamReader sr)
        {
            string ln;
            // Starts from defaults for the name given on the Begin line; a later Default key
            // discards every key set before it in the block.
            PicDevice d = new PicDevice(Name);
            PicDevice defaultDevice;
            // Config address and mask keys are buffered here and applied after the loop, so they
            // override the inherited arrays whatever their order in the block. An address of zero
            // means the key was not given, and masks that are not given stay 3fff.
            int Confgaddr1 = 0;
            int Confgaddr2 = 0;
            short Confgmask1 = 0x3fff;
            short Confgmask2 = 0x3fff;

            // Stops at End or at the end of the stream; a block that runs off the end without End
            // still returns its device.
            while (sr.Peek() >= 0)
            {
                ln = sr.ReadLine();
                char[] delimiterChars = { ' ', '\t' };
                // Splitting on spaces and tabs with empty entries removed allows any run of
                // whitespace between a key and its values; blank lines yield no words and are
                // skipped.
                string[] words = ln.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "End")
                    break;

                try
                {
                    // HexNumber accepts bare hex digits only, so a value must be written as 2007,
                    // not 0x2007.
                    const NumberStyles hex = NumberStyles.HexNumber;
                    const NumberStyles intg = NumberStyles.Integer;

                    switch (words[0])
                    {
                        case "Default":
                            // Looks the name up in the registry that LoadList is still building,
                            // so only devices above this block can be referenced; an unknown name
                            // rejects this device.
                            defaultDevice = SerchFromName(words[1]);
                            if (defaultDevice == null)
                                return null;
                            else
                            {
                                // MemberwiseClone copies field values, so array fields such as
                                // ConfAddr stay shared with the default device. The config code
                                // below therefore clones or replaces those arrays before writing
                                // to them. Family is copied from the default rather than derived
                                // from this name.
                                d = (PicDevice)defaultDevice.MemberwiseClone();
                                d.Name = Name;
                            }
                            break;
                        case "DeviceIDWord":
                            d.IDword = int.Parse(words[1], hex);
                            break;
                        case "UserIDAddress":
                            d.IDAddr = int.Parse(words[1], hex);
                            break;
                        case "UserIDMask":
                            d.UIDMask = short.Parse(words[1], hex);
                            break;
                        case "PowerUPType":
                            d.PowerUp = (PWTYPE)Enum.Parse(typeof(PWTYPE), words[1]);
                            break;
                        case "ProgramMemoryMask":
                            d.ProgMask = short.Parse(words[1], hex);
                            break;
                        case "ProgramMemorySize":
                            d.ProgSize = int.Parse(words[1], intg);
                            break;
                        case "EEDataMemorySize":
                            d.DataSize = int.Parse(words[1], intg);
                            break;
                        case "EEDataAddress":
                            d.DataAddr = int.Parse(words[1], hex);
                            break;
                        case "ConfigDispSize":
                            d.ConfDspSize = int.Parse(words[1], intg);
                            // The extra baseline word depends on Family as it stands at this key,
                            // which after a Default key is the default device's family.
                            if (d.Family == PICFAMILY.PICBaseLineFamily)
                                d.ConfDspSize += 1;
                            break;
                        case "ConfigAddress1":
                            Confgaddr1 = int.Parse(words[1], hex);
                            break;
                        case "ConfigAddress2":
                            Confgaddr2 = int.Parse(words[1], hex);
                            break;
                        case "ConfigMask1":
                            Confgmask1 = short.Parse(words[1], hex);
                            break;
                        case "ConfigMask2":
                            Confgmask2 = short.Parse(words[1], hex);
                            break;
                        case "CalibAddress":
                            d.CalibAddrs = new int[words.Length - 1];
                            // Every token after the key becomes one entry, so "CalibAddress 2FF
                            // 3FF" gives a two-entry array that replaces any inherited one; with
                            // no tokens the array is empty.
                            for (int i = 1; i < words.Length; i++) d.CalibAddrs[i - 1] = int.Parse(words[i], hex);
                            break;
                        case "CalibMask":
                            d.CalibMasks = new short[words.Length - 1];
                            for (int i = 1; i < words.Length; i++) d.CalibMasks[i - 1] = short.Parse(words[i], hex);
                            break;
                        case "ProgrammingType":
                            d.ProgType = (PGTYPE)Enum.Parse(typeof(PGTYPE), words[1]);
                            break;
                        case "ProgrammingTypeC":
                            d.ProgTypeC = (PGTYPE)Enum.Parse(typeof(PGTYPE), words[1]);
                            break;
                        case "ProgrammingWait":
                            d.ProgWait = int.Parse(words[1], intg);
                            break;
                        case "ProgrammingWaitD":
                            d.ProgWaitD = int.Parse(words[1], intg);
                            break;
                        case "ProgrammingWaitC":
                            d.ProgWaitC = int.Parse(words[1], intg);
                            break;
                        case "ProgrammingLatch":
                            d.ProgLatch = int.Parse(words[1], intg);
                            break;
                        case "EraseType":
                            d.EraseType = (ESTYPE)Enum.Parse(typeof(ESTYPE), words[1]);
                            break;
                        case "EraseWait":
                            d.EraseWait = int.Parse(words[1], intg);
                            break;
                        case "PaMask":
                            d.PaMask = short.Parse(words[1], hex);
                            break;
                        case "CalBackUp":
                            // Any value other than Yes or No leaves the current setting unchanged.
                            if (words[1] == "No")
                                d.CalBackUp = false;
                            else if (words[1] == "Yes")
                                d.CalBackUp = true;
                            break;
                        default:
                            // An unknown key rejects the whole device, which makes LoadList return
                            // false.
                            return null;
                    }
                }


                catch (ArgumentException)
                {
                    // Only ArgumentException, as thrown by Enum.Parse for an unknown name, ends
                    // here. A bad number (FormatException), an overflow, or a missing value
                    // (IndexOutOfRangeException) propagates to the catch in LoadList instead.
                    return null;
                }
            }

            // With ConfigAddress2 alone the arrays become {0, addr2} with masks {0, mask2}. With
            // both keys, say 2007 and 2008, they become {2007, 2008} with their masks.
            // ConfigAddress1 alone keeps the inherited length and overwrites entry 0 of a clone.
            if (Confgaddr2 > 0)
            {
                d.ConfAddr = new int[] { 0, Confgaddr2 };
                d.ConfMask = new short[] { 0, Confgmask2 };
            }
            if (Confgaddr1 > 0)
            {
                d.ConfAddr = (int[])d.ConfAddr.Clone();
                d.ConfMask = (short[])d.ConfMask.Clone();
                d.ConfAddr[0] = Confgaddr1;
                d.ConfMask[0] = Confgmask1;
            }

            return d;
        }

        /// <summary>
        /// Rebuilds the registry from the stream. It returns false on the first device that Load
        /// rejects or on any exception, and devices added before the failure stay in the registry.
        /// The stream is closed in every case through finally.
        /// </summary>
        public static bool LoadList(StreamReader sr)
        {
            deviceArrayList = new ArrayList();

            try
            {
                while (sr.Peek() >= 0)
                {
                    string ln;
                    char[] delimiterChars = { ' ', '\t' };
                    string[] words;
                    do
                    {
                        ln = sr.ReadLine();
                        // Skips lines until one starts with Begin or the stream runs out; the last
                        // line read is tested again below, because the loop also ends at end of
                        // stream.
                        words = ln.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                    } while ((sr.Peek() >= 0) && (words.Length == 0 || !words[0].Equals("Begin", System.StringComparison.OrdinalIgnoreCase)));
                    // A Begin line without a name is skipped rather than treated as an error.
                    if ((words.Length > 1) && words[0].Equals("Begin", System.StringComparison.OrdinalIgnoreCase))
                    {
                        PicDevice d = PicDevice.Load(words[1], sr);
                        if (d == null)
                            return false;
                        deviceArrayList.Add(d);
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
        /// Linear, case-sensitive exact match over a fresh copy of the registry; returns the first
        /// match, so among duplicate names the earliest loaded one wins, and returns null when
        /// nothing matches.
        /// </summary>
        public static PicDevice SerchFromName(string DeviceName)
        {
            PicDevice foundDevice = null;

            foreach (PicDevice d in DeviceList)
                if (DeviceName.Equals(d.Name))
                {
                    foundDevice = d;
                    break;
                }

            return foundDevice;
        }
    }
}
