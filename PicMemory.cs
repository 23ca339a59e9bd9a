/*
 * Keeps an in-memory image of one PIC device's program, data and configuration words, and moves it
 * to and from HEX text through HexLine. The device constructor sizes each array from the PicDevice
 * and fills it with the device's mask, the value WriteData treats as blank. LoadFromFile passes
 * each address and word group from HexLine to Store, which picks the array by address range.
 * saveToFile writes program, ID, masked configuration and data words back through WriteData, then
 * appends the end-of-file record.
 */
using System.IO;

namespace W509CS
{
    class PicMemory
    {
        /// <summary>
        /// A baseline-family device keeps the word at this address in the last ConfMem slot, not at
        /// an offset from IDAddr.
        /// </summary>
        const int ConfigAddressBL = 0xfff;

        PicDevice device;
        public PicDevice Device { get { return device; } private set { device = value; } }
        short[] progMem;
        public short[] ProgMem { get { return progMem; } set { progMem = value; } }
        short[] dataMem;
        public short[] DataMem { get { return dataMem; } set { dataMem = value; } }
        short[] confMem;
        public short[] ConfMem { get { return confMem; } set { confMem = value; } }
        short[] calibDatas;
        public short[] CalibDatas { get { return calibDatas; } set { calibDatas = value; } }
        /// <summary>
        /// Store raises each of these to one past the highest offset written in its array; they
        /// never shrink.
        /// </summary>
        int m_codeSize = 0;
        int m_dataSize = 0;
        int m_configSize = 0;

        public PicMemory()
        {
            ProgMem = null;
            DataMem = null;
            ConfMem = null;
        }

        public PicMemory(PicDevice D)
        {
            Device = D;

            // Arrays are created only for nonzero sizes, so an absent region stays null and its
            // fill loop below runs zero times.
            if (Device.ProgSize > 0)
                ProgMem = new short[Device.ProgSize];
            if (Device.DataSize > 0)
                DataMem = new short[Device.DataSize];
            if (Device.ConfDspSize > 0)
                ConfMem = new short[Device.ConfDspSize];

            for (int i = 0; i < Device.ProgSize; i++) ProgMem[i] = Device.ProgMask;
            for (int i = 0; i < Device.DataSize; i++) DataMem[i] = Device.DataMask;
            // Configuration words are filled with ProgMask, not with a mask of their own.
            for (int i = 0; i < Device.ConfDspSize; i++) ConfMem[i] = Device.ProgMask;
            CalibDatas = new short[Device.CalibAddrs.Length];
        }

        public bool LoadFromFile(StreamReader sr)
        {
            HexLine hex = new HexLine(sr);
            int err = 0;

            // ReadWord returns 0 for each group, and the loop ends on any other code; only 1
            // counts as a normal end and yields true. A group that Store rejects ends the load
            // with false, and earlier words stay stored.
            while (err == 0)
            {
                uint haddr;
                short[] word;

                if ((err = hex.ReadWord(out haddr, out word)) == 0)
                {
                    if (!Store(haddr, word))
                        return false;
                }
            }
            if (err == 1)
                return true;
            else
                return false;
        }

        bool Store(uint addr, short[] word)
        {
            int offset, i;

            // Tests run from the top down, relying on DataAddr lying above IDAddr: with IDAddr
            // 0x2000 and DataAddr 0x2100, address 0x2007 lands in ConfMem at offset 7, and 0x0010
            // falls through to program memory.
            if (addr >= Device.DataAddr)
            {
                offset = (int)(addr - Device.DataAddr);

                if (offset < Device.DataSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        // A group that runs past the array end returns false, but the words before
                        // the end stay written.
                        if (offset >= Device.DataSize)
                            return false;
                        DataMem[offset++] = word[i];
                    }

                    if (offset > m_dataSize)
                    {
                        m_dataSize = offset;
                    }
                }
                else
                    return false;
            }
            else if (addr >= Device.IDAddr)
            {
                // Only word[0] is kept for this address, and m_configSize is not raised.
                if (Device.Family == PICFAMILY.PICBaseLineFamily
                  && addr == ConfigAddressBL)
                {
                    ConfMem[ConfMem.Length - 1] = word[0];
                }
                else
                {
                    offset = (int)(addr - Device.IDAddr);

                    if (offset < Device.ConfDspSize)
                    {
                        for (i = 0; i < word.Length; i++)
                        {
                            if (offset >= Device.ConfDspSize)
                                return false;
                            ConfMem[offset++] = word[i];
                        }

                        if (offset > m_configSize)
                        {
                            m_configSize = offset;
                        }
                    }
                    else
                        return false;
                }
            }
            else
            {
                offset = (int)addr;

                if (offset < Device.ProgSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        if (offset >= Device.ProgSize)
                            return false;
                        ProgMem[offset++] = word[i];
                    }

                    if (offset > m_codeSize)
                    {
                        m_codeSize = offset;
                    }
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Routes like Store but with fixed bases: 0xf000 and up is data, 0x8000 to 0xefff is
        /// configuration (0x8007 goes to ConfMem[7]), and lower addresses are program words.
        /// </summary>
        bool Store16E(uint addr, short[] word)
        {
            int offset, i;

            if (addr >= 0xf000)
            {
                offset = (int)(addr - 0xf000);

                if (offset < Device.DataSize)
                {
                    for (i = 0; i < word.Length; i++)
                        DataMem[offset++] = word[i];

                    if (offset > m_dataSize)
                    {
                        m_dataSize = offset;
                    }
                }
                else
                    return false;
            }
            else if (addr >= 0x8000)
            {
                offset = (int)(addr - 0x8000);

                if (offset < Device.ConfDspSize)
                {
                    for (i = 0; i < word.Length; i++)
                        ConfMem[offset++] = word[i];

                    if (offset > m_configSize)
                    {
                        m_configSize = offset;
                    }
                }
                else
                    return false;
            }
            else
            {
                offset = (int)addr;

                if (offset < Device.ProgSize)
                {
                    for (i = 0; i < word.Length; i++)
                    {
                        if (offset >= Device.ProgSize)
                            return false;
                        ProgMem[offset++] = word[i];
                    }

                    if (offset > m_codeSize)
                    {
                        m_codeSize = offset;
                    }
                }
                else
                    return false;
            }
            return true;
        }

        public bool saveToFile(StreamWriter sw)
        {
            HexLine hex = new HexLine(sw);
            int prog_size = ProgMem.Length;

            // A first calibration address from 1 to 0xfff drops the last program word from output,
            // so 0x400 program words are written as 0x3ff.
            if (Device.CalibAddrs.Length > 0)
                if (Device.CalibAddrs[0] > 0 && Device.CalibAddrs[0] < 0x1000)
                    prog_size--;
            WriteData(hex, 0x000, ProgMem, Device.ProgMask, 0, prog_size);
            // Writes four ID words from the start of ConfMem, masked with UIDMask.
            WriteData(hex,
              (uint)Device.IDAddr,
              ConfMem,
              Device.UIDMask,
              0,
              4);

            short[] conf = new short[2];
            int len = 1;

            // Each configuration word is read at its offset from IDAddr and ANDed with its
            // ConfMask; the second, if present, goes out at ConfAddr[0] + 1 because both are
            // written as one block.
            conf[0] = (short)(ConfMem[Device.ConfAddr[0] - Device.IDAddr]
              & Device.ConfMask[0]);
            if (Device.ConfAddr.Length > 1)
            {
                len++;
                conf[1] = (short)(ConfMem[Device.ConfAddr[1] - Device.IDAddr]
                  & Device.ConfMask[1]);
            }
            WriteData(hex, (uint)Device.ConfAddr[0], conf, Device.ProgMask, 0, len);
            if (Device.DataSize > 0)
                WriteData(hex, (uint)Device.DataAddr, DataMem, Device.DataMask, 0, 0);
            // The method returns true on every path that completes.
            sw.WriteLine(":00000001FF");

            return true;
        }

        void WriteData(
          HexLine hex,
          uint addr,
          short[] word,
          short mask,
          int ioffset,
          int size)
        {
            short[] woutl;
            bool ins;
            int ioff, iout, ofst;
            // Size 0 means the whole array; the buffer holds 8 words, or fewer when the total is
            // shorter.
            int lgsz = size == 0 ? word.Length : size;

            if (lgsz < 8)
                woutl = new short[lgsz];
            else
                woutl = new short[8];

            for (ioff = 0; ioff < lgsz; )
            {
                ofst = ioff;
                ins = true;
                for (iout = 0;
                  iout < 8 && ioff < lgsz;
                  ioff++, iout++)
                {
                    // A word is blank when all its mask bits are set; one non-blank word makes the
                    // whole group get written.
                    if ((word[ioff + ioffset] & mask) != mask)
                        ins = false;
                    woutl[iout] = (short)(word[ioff + ioffset] & mask);
                }

                if (ins == false)
                {
                    // A short final group is padded with the mask so the full buffer is written:
                    // 10 words give a group of 8, then 2 words plus 6 mask words at addr + 8.
                    // All-blank groups are skipped and leave address gaps.
                    if (iout < woutl.Length)
                    {
                        for (; iout < woutl.Length; iout++)
                            woutl[iout] = mask;
                    }

                    hex.writeWord((uint)(addr + ofst), woutl);
                }
            }
        }
    }
}
