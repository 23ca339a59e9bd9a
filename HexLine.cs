/*
 * Reads and writes Intel HEX text one record at a time for an image of 16-bit words. Reading keeps
 * an upper address taken from segment or linear records and adds it to each data record's 16-bit
 * offset before halving it. Writing emits a linear record only when the upper 16 bits of the byte
 * address change. An instance reads or writes depending on which constructor built it.
 */
using System.IO;
using System.Globalization;

namespace W509CS
{
    // Intel HEX records. Addresses are PIC word addresses (byte address / 2),
    // a word is two bytes, low byte first.
    class HexLine
    {
        const byte DataRecord = 0x00;
        const byte EndRecord = 0x01;
        const byte SegmentRecord = 0x02;
        const byte LinearRecord = 0x04;

        StreamReader reader;
        StreamWriter writer;
        /// <summary>
        /// Starts at 0 in both fields, so a file without extended records covers byte addresses 0
        /// to FFFF, and a writer emits no linear record below byte address 10000.
        /// </summary>
        uint upperAddr;
        uint lastUpper;

        public HexLine(StreamReader sr)
        {
            reader = sr;
        }

        public HexLine(StreamWriter sw)
        {
            writer = sw;
        }

        // return : 0 data record, 1 end record, -1 error
        public int ReadWord(out uint addr, out short[] word)
        {
            string ln;

            addr = 0;
            word = null;

            while ((ln = reader.ReadLine()) != null)
            {
                // An empty line gives (0 - 1) / 2 = 0 in integer division, so it reaches the
                // checks below and returns -1. Example: ":0400000005280000CF" is 19 characters,
                // giving 9 bytes.
                byte[] rec = new byte[(ln.Length - 1) / 2];
                int sum = 0;

                // Five bytes is the minimum record: count, two address bytes, type and checksum.
                if (!ln.StartsWith(":") || ln.Length % 2 != 1 || rec.Length < 5)
                    return -1;
                for (int i = 0; i < rec.Length; i++)
                {
                    if (!byte.TryParse(ln.Substring(1 + i * 2, 2), NumberStyles.AllowHexSpecifier, null, out rec[i]))
                        return -1;
                    sum += rec[i];
                }
                // The count must match the line length, and all bytes including the checksum must
                // sum to 0 in the low byte: 04+05+28+CF = 100 for the example.
                if (rec.Length != rec[0] + 5 || (sum & 0xff) != 0)
                    return -1;

                // Types other than the four constants are skipped and the loop moves to the next
                // line.
                switch (rec[3])
                {
                    case DataRecord:
                        if (rec[0] % 2 != 0)
                            return -1;
                        // Example: after a linear record of 0001, offset 400E gives (10000 + 400E)
                        // / 2 = word address 8007, and bytes 05 28 give the word 2805.
                        addr = (upperAddr + (uint)(rec[1] << 8 | rec[2])) / 2;
                        word = new short[rec[0] / 2];
                        for (int i = 0; i < word.Length; i++)
                            word[i] = (short)(rec[4 + i * 2] | rec[5 + i * 2] << 8);
                        return 0;
                    case EndRecord:
                        return 1;
                    case SegmentRecord:
                        // Example: segment value 1000 shifted by 4 gives base 10000.
                        upperAddr = (uint)(rec[4] << 8 | rec[5]) << 4;
                        break;
                    case LinearRecord:
                        upperAddr = (uint)(rec[4] << 8 | rec[5]) << 16;
                        break;
                }
            }
            // Reaching the end of the file without an end record counts as an error.
            return -1;
        }

        public void writeWord(uint addr, short[] word)
        {
            uint byteAddr = addr * 2;
            byte[] data = new byte[word.Length * 2];

            // Example: word address 8007 is byte 1000E; its upper half 1 differs from 0, so
            // ":020000040001F9" is written before the data record at offset 000E.
            if (byteAddr >> 16 != lastUpper)
            {
                lastUpper = byteAddr >> 16;
                WriteRecord(0, LinearRecord, new byte[] { (byte)(lastUpper >> 8), (byte)lastUpper });
            }
            for (int i = 0; i < word.Length; i++)
            {
                data[i * 2] = (byte)word[i];
                data[i * 2 + 1] = (byte)(word[i] >> 8);
            }
            WriteRecord(byteAddr & 0xffff, DataRecord, data);
        }

        void WriteRecord(uint addr, byte type, byte[] data)
        {
            // The checksum is the two's complement of the byte sum, taken in the low byte by the
            // cast to byte.
            int sum = data.Length + (int)(addr >> 8) + (int)(addr & 0xff) + type;
            string ln = ":" + data.Length.ToString("X2") + addr.ToString("X4") + type.ToString("X2");

            foreach (byte b in data)
            {
                ln += b.ToString("X2");
                sum += b;
            }
            writer.WriteLine(ln + ((byte)-sum).ToString("X2"));
        }
    }
}
