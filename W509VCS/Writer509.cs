/*
 * Front end for the writer hardware: it keeps the selected device and a PicMemory image and drives
 * PicCommand for each operation. Every chip operation follows one order: set the command's
 * TargetDevice and Memory, call PortOpen and DeviceCheck, run the operation, then call PortClose
 * on every path. MyMemory is the image shared between calls: LoadHex and ReadFromChip replace it,
 * while SaveHex, WriteChip, VerifyChip(false) and MemoryDump need it to be set.
 */
using System;
using System.IO;

namespace W509VCS {

    enum OptCommand { Read, Save, Verify, Erase, BlankCheck, DumpMemory };

    internal class Writer509 {

        PicCommand MyCommand;
        PicMemory MyMemory;

        public string PortName {
            get { return MyCommand.Serial.PortName; }
            set { MyCommand.Serial.PortName = value; }
        }
        public string StrVer { get { return MyCommand.StrVer; } }
        public PicDevice TargetDevice { get; set; }
        public string StrLog { get; private set; }

        // Initialize my member variables
        public Writer509()
        {
            MyCommand = new PicCommand();
            StrLog = String.Empty;
        }

        public bool CheckVer()
        {
            // PortClose runs even when PortOpen failed.
            bool ret = MyCommand.PortOpen() && MyCommand.CheckWriter();
            MyCommand.PortClose();
            return ret;
        }

        public bool CheckChip(PicDevice TargetDevice)
        {
            // Uses the parameter, which hides the TargetDevice property, and not the property
            // itself.
            MyCommand.TargetDevice = TargetDevice;
            bool ret = MyCommand.PortOpen() && MyCommand.DeviceCheck();
            MyCommand.PortClose();
            return ret;
        }

        public bool LoadHex(StreamReader srHexFile)
        {
            if (TargetDevice == null)
                return false;

            // The image is replaced before loading, so a failed load still leaves the new, partly
            // filled image in MyMemory. The reader is closed whatever the result.
            MyMemory = new PicMemory(TargetDevice);

            bool ret = MyMemory.LoadFromFile(srHexFile);

            srHexFile.Close();

            return ret;

        }

        public bool SaveHex(StreamWriter swHexFile)
        {
            if (MyMemory == null)
                return false;

            bool ret = MyMemory.saveToFile(swHexFile);
            swHexFile.Close();
            return ret;
        }


        public bool WriteChip(bool DoErase)
        {
            if (TargetDevice == null || MyMemory == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            MyCommand.Memory = MyMemory;


            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.DeviceCheck();

            // Nothing is written unless the port opens and DeviceCheck passes, and the port is
            // closed before returning.
            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            // A failed erase sets ret to false, so the write and the verify are skipped.
            if (DoErase)
            {
                ret = MyCommand.ChipErase();
            }

            ret = ret && MyCommand.WriteBuffer();
            // Verify runs only after a successful write and compares the chip against the same
            // MyMemory image.
            ret = ret && MyCommand.VerifyBuffer();

            MyCommand.PortClose();

            return ret;
        }

        public bool ReadFromChip()
        {
            if (TargetDevice == null)
                return false;

            // A fresh image is assigned to MyMemory and to the command before ReadBuffer runs, so
            // the old image is dropped even if the read fails.
            MyMemory = new PicMemory(TargetDevice);
            MyCommand.TargetDevice = TargetDevice;
            MyCommand.Memory = MyMemory;

            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.DeviceCheck();
            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            ret = MyCommand.ReadBuffer();

            MyCommand.PortClose();

            return ret;
        }

        public bool EraseChip()
        {
            if (TargetDevice == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            // The erase gets a fresh blank image rather than MyMemory, so a loaded image is left
            // untouched.
            MyCommand.Memory = new PicMemory(TargetDevice);
            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.DeviceCheck();
            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }

            ret = MyCommand.ChipErase();

            MyCommand.PortClose();

            return ret;
        }

        public bool VerifyChip(bool isBlank)
        {
            if (TargetDevice == null)
                return false;

            MyCommand.TargetDevice = TargetDevice;
            // A blank check verifies against a fresh PicMemory that holds only the blank fill
            // values.
            if (isBlank)
                MyCommand.Memory = new PicMemory(TargetDevice);
            else
            {
                if (MyMemory == null)
                    return false;
                MyCommand.Memory = MyMemory;
            }
            bool ret = MyCommand.PortOpen();
            ret = ret && MyCommand.DeviceCheck();
            if (!ret)
            {
                MyCommand.PortClose();
                return false;
            }
            ret = ret && MyCommand.VerifyBuffer();

            MyCommand.PortClose();

            return ret;
        }

        public string MemoryDump()
        {
            if (MyMemory == null)
                return String.Empty;

            string tmp = "Code:" + Environment.NewLine;
            // Sizes come from TargetDevice, so it must be the device that MyMemory was built for.
            // Each row holds eight values and starts with the array offset in hex, not the device
            // address, so ID/config row 0000 corresponds to IDAddr.
            int MemSize = TargetDevice.ProgSize;
            int MemMask = TargetDevice.ProgMask;
            short[] Mem = MyMemory.ProgMem;
            for (int i = 0; i < MemSize; )
            {
                tmp = tmp + i.ToString("X4") + ":\t";
                for (int j = 0; j < 8 && i < MemSize; ++j)
                {
                    int val = Mem[i++] & MemMask;
                    tmp = tmp + val.ToString("X4") + "  ";
                }

                tmp += Environment.NewLine;
            }
            tmp += Environment.NewLine + "Data:" + Environment.NewLine;

            // Data Memory may not be presented.
            MemSize = TargetDevice.DataSize;
            MemMask = TargetDevice.DataMask;
            Mem = MyMemory.DataMem;

            if (MemSize > 0)
            {
                for (int i = 0; i < MemSize; )
                {
                    tmp = tmp + i.ToString("X4") + ":\t";
                    for (int j = 0; j < 8 && i < MemSize; ++j)
                    {
                        int val = Mem[i++] & MemMask;
                        // Data cells print as two hex digits because DataMask is 0xFF.
                        tmp = tmp + val.ToString("X2") + "  ";
                    }

                    tmp += Environment.NewLine;
                }
            }
            tmp += Environment.NewLine + "ID & Configuration:" + Environment.NewLine;
            MemSize = TargetDevice.ConfDspSize;
            // Config words are masked with ProgMask, not with their config masks.
            MemMask = TargetDevice.ProgMask;
            Mem = MyMemory.ConfMem;

            for (int i = 0; i < MemSize; )
            {
                tmp = tmp + i.ToString("X4") + ":\t";
                for (int j = 0; j < 8 && i < MemSize; ++j)
                {
                    int val = Mem[i++] & MemMask;
                    tmp = tmp + val.ToString("X4") + "  ";
                }

                tmp += Environment.NewLine;
            }

            return tmp;
        }

    }
}
