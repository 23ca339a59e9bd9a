/*
 * Holds a memory image of one PIC device in three arrays: program memory, data EEPROM and the
 * ID/configuration block. The arrays are sized from a PicDevice and prefilled with blank values.
 * LoadFromFile pulls address/word records from a HexLine reader, and Store routes each one into
 * the right array by its address. saveToFile writes the arrays back as hex records through
 * WriteData, skipping blocks that are still blank, and ends with the Intel HEX end-of-file record.
 */
using System.IO;

namespace W509VCS {
    internal class PicMemory {

        public PicDevice Device { get; private set; }
        public short[] ProgMem { get; set; }
        public short[] DataMem { get; set; }
        public short[] ConfMem { get; set; }
        public short[] CalibDatas { get; set; }

        /// <summary>
        /// One past the highest offset that Store has written in each region.
        /// </summary>
        int m_codeSize;
        int m_dataSize;
        int m_configSize;

        public PicMemory()
        {
            ProgMem = null;
            DataMem = null;
            ConfMem = null;
        }

        /// <summary>
        /// Arrays for regions of size 0 stay null, and their fill loops then run zero times. The
        /// blank values are ProgMask for program words (0x3FFF by default), 0xFF for data and
        /// ConfMask1 for the config block.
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

            // Fill with blank data
            for (int i = 0; i < Device.ProgSize; i++)
                ProgMem[i] = Device.ProgMask;

            for (int i = 0; i < Device.DataSize; i++)
                DataMem[i] = Device.DataMask;

            for (int i = 0; i < Device.ConfDspSize; i++)
                ConfMem[i] = Device.ConfMask1;

            // Copy Default Calibration memory
            CalibDatas = new short[Device.CalibAddrs.Length];

        }

        // local read into file & memory

        public bool LoadFromFile(System.IO.StreamReader sr)
        {
            // Hex format file
            HexLine hexLine = new HexLine(sr);

            int retVal = 0;

            // A ReadWord result of 0 means one record was read and is stored; 1 ends the loop with
            // success; any other value ends it with failure. A Store failure returns at once, and
            // the records already stored stay in the arrays.
            while (retVal == 0)
            {
                uint addr;
                short[] word;
                retVal = hexLine.ReadWord(out addr, out word);

                // This is where the assembled hex file actually  gets written into memory
                // in the writer.
                if (retVal == 0)
                {
                    if (!Store(addr, word))
                        return false;
                }
            }

            if (retVal == 1)
                return true;
            else
                return false;
        }

        bool Store(uint addr, short[] word)
        {
            // DataAddr is tested before IDAddr because it is the higher base (0x2100 above 0x2000
            // by default). For example, 0x2102 lands in DataMem[2], 0x2007 in ConfMem[7] and
            // 0x0010 in ProgMem[16]. A record that runs past the end of a region returns false
            // after storing the words that fit.
            if (addr >= Device.DataAddr)
            {
                int offset = (int)(addr - Device.DataAddr);
                if (offset < Device.DataSize)
                {
                    foreach (short wordElement in word)
                    {
                        if (offset >= Device.DataSize)
                            return false;
                        DataMem[offset++] = wordElement;
                        if (offset > m_dataSize)
                            m_dataSize = offset;
                    }
                }
                else
                    return false;
            } else
                if (addr >= Device.IDAddr)
                {
                    int offset = (int)(addr - Device.IDAddr);
                    if (offset < Device.ConfDspSize)
                    {
                        foreach (short wordElement in word)
                        {
                            if (offset >= Device.ConfDspSize)
                                return false;
                            ConfMem[offset++] = wordElement;
                            if (offset > m_configSize)
                                m_configSize = offset;
                        }
                    } else
                        return false;
                }
                else
                {
                    int offset = (int)addr;
                    if (offset < Device.ProgSize)
                    {
                        foreach (short wordElement in word)
                        {
                            if (offset >= Device.ProgSize)
                                return false;
                            ProgMem[offset++] = wordElement;
                            if (offset > m_codeSize)
                                m_codeSize = offset;
                        }
                    } else
                        return false;
                }

            return true;
        }

        /// <summary>
        /// Routes records like Store but with fixed bases: addresses from 0xF000 go to data and
        /// addresses from 0x8000 to the config block, so 0x8007 lands in ConfMem[7].
        /// </summary>
        bool Store16E(uint addr, short[] word)
        {
            if (addr >= 0xF000)
            {
                int offset = (int)(addr - 0xF000);
                if (offset < Device.DataSize)
                {
                    foreach (short wordElement in word)
                    {
                        DataMem[offset++] = wordElement;
                        if (offset > m_dataSize)
                            m_dataSize = offset;
                    }
                }
                else
                    return false;
            } else
                if (addr >= 0x8000)
                {
                    int offset = (int)(addr - 0x8000);
                    if (offset < Device.ConfDspSize)
                    {
                        foreach (short wordElement in word)
                        {
                            ConfMem[offset++] = wordElement;
                            if (offset > m_configSize)
                                m_configSize = offset;
                        }
                    } else
                        return false;
                }
                else
                {
                    int offset = (int)addr;
                    if (offset < Device.ProgSize)
                    {
                        foreach (short wordElement in word)
                        {
                            ProgMem[offset++] = wordElement;
                            if (offset > m_codeSize)
                                m_codeSize = offset;
                        }
                    }
                    else
                        return false;
                }
            return true;
        }

        // local save content of memory to file

        public bool saveToFile(StreamWriter sw)
        {
            // Needs ProgMem and ConfMem to exist, so the device must have a nonzero ProgSize and
            // ConfDspSize.
            HexLine hexLine = new HexLine(sw);

            // Code may be one short larger than actual size.
            int codesize = ProgMem.Length;
            // When the first calibration address lies in 1..4095, the final program word is left
            // out; for example, ProgSize 1024 writes words 0 to 1022.
            if (Device.CalibAddrs.Length > 0
                && Device.CalibAddrs[0] > 0 && Device.CalibAddrs[0] < 4096)
                --codesize;

            WriteData(hexLine, 0, ProgMem, Device.ProgMask, 0, codesize);
            // The first four words of the config block are the user ID, masked with UIDMask.
            WriteData(hexLine, (uint)Device.IDAddr, ConfMem, Device.UIDMask, 0, 4);

            short[] Conf = new short[2];

            codesize = 1;
            // Config words are read at their offset from IDAddr (0x2007 - 0x2000 = 7), masked with
            // their own config mask, and then written with ProgMask as the record mask.
            Conf[0] = (short)(ConfMem[Device.ConfAddr1 - Device.IDAddr] & Device.ConfMask1);
            if (Device.ConfAddr2 > 0)
            {
                ++codesize;
                Conf[1] = (short)(ConfMem[Device.ConfAddr2 - Device.IDAddr] & Device.ConfMask2);
            }

            WriteData(hexLine, (uint)Device.ConfAddr1, Conf, Device.ProgMask, 0, codesize);
            if (Device.DataSize > 0)
                WriteData(hexLine, (uint)Device.DataAddr, DataMem, Device.DataMask, 0, 0);

            // Intel HEX end-of-file record.
            sw.WriteLine(":00000001FF");

            return true;
        }

        /// <summary>
        /// Writes up to eight words per record, at addr plus the word's index counted without
        /// ioffset. A block whose masked words all equal mask, the blank value, is skipped, so
        /// erased regions produce no records. A short last block is padded with mask up to the
        /// buffer length, so with 10 words the second record holds words 8 and 9 followed by six
        /// mask words.
        /// </summary>
        void WriteData(HexLine hex, uint addr, short[] word, short mask, int ioffset, int size)
        {
            short[] data;

            int MemSize = (size == 0) ? word.Length : size;
            if (MemSize < 8)
                data = new short[MemSize];
            else
                data = new short[8];

            for (int i = 0; i < MemSize; )
            {
                int start_addr = i;
                bool writable = true;
                int j;
                for (j = 0; j < 8 && i < MemSize; ++i, ++j)
                {
                    if ((word[i + ioffset] & mask) != mask)
                        writable = false;
                    data[j] = (short)(word[i + ioffset] & mask);
                }

                if (writable)
                    continue;

                if (j < data.Length)
                {
                    for (; j < (data.Length); ++j)
                        data[j] = mask;
                }

                hex.writeWord((uint)(addr + start_addr), data);
            }
        }
    }
}
