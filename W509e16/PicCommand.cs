/*
 * Drives a writer on a serial port to erase, read, write and verify a target device described by
 * TargetDevice, using Memory as the data buffer. Every exchange is built from SendCmd, which sends
 * one byte and expects it echoed, and RecvChar, which reads one data byte. Public device
 * operations bracket their steps with PowerON and PowerDown. No call sets the device address
 * directly: code reaches a location with LoadConfig, which the arithmetic here treats as IDAddr,
 * followed by Increment steps, so each step depends on where the previous one left it.
 * TargetDevice, Memory and an open Serial must be set first.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace W509e16
{
	class PicCommand
	{
		const int TRYTIME = 4;
		/// <summary>
		/// W_ values are the first byte of a writer command, and the bytes that follow depend on
		/// it. For example, W_SINGLE takes one P_ code, and W_SENDDATA takes a P_ code plus a
		/// 16-bit word sent low byte first.
		/// </summary>
		const byte W_BASE		  = 0x00;
		const byte W_SINGLE       = 0x01;
		const byte W_RECDAT       = 0x02;
		const byte W_INTERNAL     = 0x03;
		const byte W_SENDDATA     = 0x04;
		const byte W_EXTERNAL     = 0x05;
		const byte W_SINGLE_N     = 0x06;
		const byte W_RECDAT_N     = 0x07;
		const byte W_ADVANC_W     = 0x08;
		const byte W_SEND20       = 0x09;
		const byte W_RECV8        = 0x0A;
		const byte W_ADDRSET24    = 0x0B;
		const byte W_TABLE_R_N    = 0x0C;
		const byte W_WDATA_7      = 0x0D;
		const byte W_EP_ADDR      = 0x0E;
		const byte W_EP_READ_N    = 0x0F;
		const byte W_EP_WRITE     = 0x10;
		const byte W_EXP_BASE     = 0xFF;
		/*W代替コマンド印字*/
		const byte W2_VERSION     = 0x00;
		/// <summary>
		/// W2_ values are sent only as the byte after W_BASE, as PowerON and PowerDown do.
		/// </summary>
		const byte W2_VDDUP       = 0x01;
		const byte W2_VDDDN       = 0x02;
		const byte W2_VDDUP2      = 0x03;
		const byte W2_VDDDN2      = 0x04;
		const byte W2_CHGBPS      = 0xFF;
		/*PICライタ用標準コマンド*/
		const byte P_LOAD_CONFIG	= 0x00;
		/// <summary>
		/// P_ values are sent as the operand byte after a W_ command. The erase and begin-program
		/// codes are also passed to InternalTime and ExternalTime.
		/// </summary>
		const byte P_LOAD_PRGMEM	= 0x02;
		const byte P_LOAD_DATMEM	= 0x03;
		const byte P_READ_PRGMEM	= 0x04;
		const byte P_READ_DATMEM	= 0x05;
		const byte P_INC_ADDR 		= 0x06;
		const byte P_BEGIN_PROG		= 0x08;
		const byte P_ERASE_PGRMEM	= 0x09;
		const byte P_ERASE_DATMEM 	= 0x0B;
		/*拡張コマンド*/
		const byte PROG_VERIFY		= 0x20;
		/// <summary>
		/// Becomes true only when CheckWriter gets both W_BASE echoes and reads the version bytes.
		/// It is cleared at the start of every CheckWriter call.
		/// </summary>
		private bool m_bExpWriter;

		private string m_strVer;
		public string StrVer
		{
			get { return m_strVer; }
			private set { m_strVer = value; }
		}
		/// <summary>
		/// When true, WriteBuffer first tries block writes through LoadProgMemory4N before falling
		/// back to one word at a time.
		/// </summary>
		private bool m_bAdvance;
		public bool Advance
		{
			get { return m_bAdvance; }
			set { m_bAdvance = value; }
		}
		private PicDevice m_targetDevice;
		public PicDevice TargetDevice
		{
			get { return m_targetDevice; }
			set { m_targetDevice = value; }
		}
		private SerialPort m_serial;
		public SerialPort Serial
		{
			get { return m_serial; }
			set { m_serial = value; }
		}
		private PicMemory m_memory;
		public PicMemory Memory
		{
			get { return m_memory; }
			set { m_memory = value; }
		}
		/// <summary>
		/// The port is set to 9600 baud with 8 data bits, no parity and one stop bit. The 100 ms
		/// read timeout bounds each wait for an echo or data byte. The port name is not set here.
		/// </summary>
		public PicCommand()
		{
			StrVer = string.Empty;
			Advance = true;
			Serial = new SerialPort();

			Serial.StopBits = StopBits.One;
			Serial.DataBits = 8;
			Serial.Parity = Parity.None;
			Serial.BaudRate = 9600;
			Serial.WriteTimeout = 100;
			Serial.ReadTimeout = 100;
		}
		/// <summary>
		/// Returns true only when the writer echoes the same byte back. A read timeout or other
		/// read exception gives false, while an exception from Write reaches the caller.
		/// </summary>
		private bool SendCmd(byte Cmnd)
		{
			byte[] c = new byte[1];
			c[0] = Cmnd;
			Serial.Write(c, 0, 1);
			try
			{
				c[0] = (byte)Serial.ReadByte();
			}
			catch
			{
				return false;
			}
			if (c[0] == Cmnd)
				return true;
			else	return false;
		}
		/// <summary>
		/// On a timeout r is 0 and the result is false, so callers chain it with &amp;&amp; to stop
		/// at the first byte that does not arrive.
		/// </summary>
		private bool RecvChar(out byte r)
		{
			try
			{
				r = (byte)Serial.ReadByte();
			}
			catch
			{
				r = 0;
				return false;
			}
			return true;
		}
		/// <summary>
		/// Any exception from Open becomes false, so the caller gets no reason for the failure.
		/// </summary>
		public bool PortOpen()
		{
			try
			{
				Serial.Open();
			}
			catch
			{
				return false;
			}
			return true;
		}
		public bool PortClose()
		{
			try
			{
				Serial.Close();
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Two W_BASE echoes confirm that the writer is responding. Whatever bytes are waiting
		/// after that are taken as the ASCII version text.
		/// </summary>
		public bool CheckWriter()
		{
			m_bExpWriter = false;
			StrVer = string.Empty;
			if (!SendCmd(W_BASE))
				return false;
			else if (!SendCmd(W_BASE))
				return false;
			else
			{
				byte[] bVer = new byte[32];
				try
				{
					// Only bytes already buffered at this moment are read, so version text still
					// arriving is cut short. More than 32 waiting bytes makes Read throw, which
					// returns false.
					int nBytes = Serial.BytesToRead;
					Serial.Read(bVer, 0, nBytes);
					StrVer = (new ASCIIEncoding()).GetString(bVer).Substring(0, nBytes);
				}
				catch
				{
					return false;
				}
				m_bExpWriter = true;
				return true;
			}
		}
		/// <summary>
		/// PowerUp selects which W2_ code follows W_BASE. PowerDown makes the same choice, so power
		/// switched on with one sequence is switched off with its matching one.
		/// </summary>
		private bool PowerON()
		{
			if (TargetDevice.PowerUp == PWTYPE.VddBeforeVpp)
			{
				if (SendCmd(W_BASE) && SendCmd(W2_VDDUP))
					return true;
			}
			else
			{
				if (SendCmd(W_BASE) && SendCmd(W2_VDDUP2))
					return true;
			}
			return false;
		}
		private bool PowerDown()
		{
			if (TargetDevice.PowerUp == PWTYPE.VddBeforeVpp)
			{
				if (SendCmd(W_BASE) && SendCmd(W2_VDDDN))
					return true;
			}
			else
			{
				if (SendCmd(W_BASE) && SendCmd(W2_VDDDN2))
					return true;
			}
			return false;
		}
		/// <summary>
		/// An IDword of 0 skips the check and returns true without powering the device. Otherwise
		/// the word six steps past the LoadConfig position is read and compared.
		/// </summary>
		public bool DeviceCheck()
		{
			if (TargetDevice.IDword == 0)
				return true;
			PowerON();
			if (!LoadConfig(0) ||
				!Increment(6))
			{
				PowerDown();
				return false;
			}
			short c;
			ReadProgMemory(out c);
			PowerDown();
			// The mask drops the low five bits before comparing, e.g. a read of 0x2725 compares as
			// 0x2720. A failed read leaves c at 0, which cannot equal the nonzero IDword.
			if (TargetDevice.IDword != (c & 0x3FE0))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Reads each calibration word into Memory.CalibDatas at the same index and skips entries
		/// whose address is 0. Returns false when the device lists no calibration addresses or when
		/// a read fails.
		/// </summary>
		private bool BackupCalib()
		{
			if (TargetDevice.CalibAddrs.Length == 0)
				return false;
			PowerON();
			short c;
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++)
			{
				// Addresses above IDAddr are reached by LoadConfig plus the difference, e.g.
				// IDAddr 0x2000 and address 0x2008 give eight Increment steps.
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr)
				{
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (!ReadProgMemory(out c))
					{
						PowerDown();
						return false;
					}
					// Bits outside CalibMasks are forced to 1 and the result is limited to
					// ProgMask, e.g. a read of 0x3412 with mask 0x00FF and ProgMask 0x3FFF gives
					// 0x3F12. ConfirmCalib compares against this same form.
					Memory.CalibDatas[i] = (short)((c | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask);
				}
				else if (TargetDevice.CalibAddrs[i] > 0)
				{
					//F648用（Config領域）
					if (TargetDevice.ConfAddr1 < 0x1000)
						Increment();
					// Program-area entries are reached without a LoadConfig, so the count starts
					// from wherever the address counter stands at this point.
					Increment(TargetDevice.CalibAddrs[i]);	//インタフェース形式の違いによりDatasheetから－１はしない
					if (!ReadProgMemory(out c))
					{
						PowerDown();
						return false;
					}
					Memory.CalibDatas[i] = (short)((c | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask);
				}
			}
			PowerDown();
			return true;
		}
		/// <summary>
		/// Writes each CalibDatas value back to the address BackupCalib read it from.
		/// Configuration-area words use WAIT_CONF timing and program-area words use WAIT_PROG, and
		/// the first failure powers down and returns false.
		/// </summary>
		private bool RestoreCalib()
		{
			if (TargetDevice.CalibAddrs.Length == 0)
				return false;
			PowerON();
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++)
			{
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr)
				{
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (!LoadProgMemory(Memory.CalibDatas[i]) ||
						!SendBeginProg(WAITTYPE.WAIT_CONF))
					{
						PowerDown();
						return false;
					}
				}
				else if (TargetDevice.CalibAddrs[i] > 0)
				{
					//F648用（Config領域）
					if (TargetDevice.ConfAddr1 < 0x1000)
						Increment();
					Increment(TargetDevice.CalibAddrs[i]);	//インタフェース形式の違いによりDatasheetから－１はしない
					if (!LoadProgMemory(Memory.CalibDatas[i]) ||
						!SendBeginProg(WAITTYPE.WAIT_PROG))
					{
						PowerDown();
						return false;
					}
				}
			}
			PowerDown();
			return true;
		}
		/// <summary>
		/// Re-reads each calibration word, normalizes it as BackupCalib does, and returns false at
		/// the first mismatch with CalibDatas.
		/// </summary>
		private bool ConfirmCalib()
		{
			if (TargetDevice.CalibAddrs.Length == 0)
				return false;
			PowerON();
			short c;
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++)
			{
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr)
				{
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (!ReadProgMemory(out c))
					{
						PowerDown();
						return false;
					}
					if (Memory.CalibDatas[i] != ((c | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask))
					{
						PowerDown();
						return false;
					}
				}
				else if (TargetDevice.CalibAddrs[i] > 0)
				{
					//F648用（Config領域）
					if (TargetDevice.ConfAddr1 < 0x1000)
						Increment();
					Increment(TargetDevice.CalibAddrs[i]);	//インタフェース形式の違いによりDatasheetから－１はしない
					if (!ReadProgMemory(out c))
					{
						PowerDown();
						return false;
					}
					if (Memory.CalibDatas[i] != ((c | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask))
					{
						PowerDown();
						return false;
					}
				}
			}
			PowerDown();
			return true;
		}
		/// <summary>
		/// Sends W_INTERNAL, the operation code and the wait value. Callers pass int waits cast to
		/// byte, so only the low eight bits reach the writer.
		/// </summary>
		private bool InternalTime(byte c, byte t)
		{
			if (SendCmd(W_INTERNAL) &&
				SendCmd(c) &&
				SendCmd(t))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Works like InternalTime but sends two operation bytes before the wait value.
		/// </summary>
		private bool ExternalTime(byte c1, byte c2, byte t)
		{
			if (SendCmd(W_EXTERNAL) &&
				SendCmd(c1) &&
				SendCmd(c2) &&
				SendCmd(t))
			{
				return true;
			}
			return false;
		}
		private bool Increment()
		{
			if (SendCmd(W_SINGLE) &&
				SendCmd(P_INC_ADDR))
				return true;
			return false;
		}
		/// <summary>
		/// The count is sent low byte first, e.g. 0x0123 goes out as 0x23 then 0x01. A count of 1
		/// uses the shorter W_SINGLE form.
		/// </summary>
		private bool Increment(int n)
		{
			if (n == 1)
				return Increment();
			if (SendCmd(W_SINGLE_N) &&
				SendCmd(P_INC_ADDR) &&
				SendCmd((byte)(n & 0xFF)) &&
				SendCmd((byte)((n >> 8) & 0xFF)))
			{
				return true;
			}
			return false;
		}
		private bool Setup(byte c)
		{
			if (SendCmd(W_SINGLE) &&
				SendCmd(c))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Sends LOAD_CONFIG with n as a 16-bit word, low byte first. Callers use it to reach the
		/// configuration area, and WriteBuffer also passes p[0] as the data.
		/// </summary>
		private bool LoadConfig(short n)
		{
			if (SendCmd(W_SENDDATA) &&
				SendCmd(P_LOAD_CONFIG) &&
				SendCmd((byte)(n & 0xFF)) &&
				SendCmd((byte)((n >> 8) & 0xFF)))
			{
				return true;
			}
			return false;
		}
		private bool ReadProgMemory(out short r)
		{
			r = 0;
			byte a,b;
			if (SendCmd(W_RECDAT) &&
				SendCmd(P_READ_PRGMEM) &&
				RecvChar(out a) &&
				RecvChar(out b))
			{
				// The low byte arrives first, and the short cast keeps the 16-bit pattern, e.g.
				// 0x34 then 0x12 give 0x1234.
				r = (short)((a & 0xFF) + (b * 256));
				return true;
			}
			return false;
		}
		/// <summary>
		/// Only loads the word; every caller follows it with SendBeginProg so that the word is
		/// programmed.
		/// </summary>
		private bool LoadProgMemory(short d)
		{
			if (SendCmd(W_SENDDATA) &&
				SendCmd(P_LOAD_PRGMEM) &&
				SendCmd((byte)(d & 0xFF)) &&
				SendCmd((byte)((d >> 8) & 0xFF)))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// After the W_ADVANC_W echo, sends one 13-byte block carrying four words. The writer
		/// answers with a single checksum byte rather than echoing each byte.
		/// </summary>
		private bool AdvanceWrite4(short[] p,int iOffset,byte latchmask)
		{
			if (SendCmd(W_ADVANC_W))
			{
				int CheckSum = 0;
				byte[] bCmndBlck = new byte[13];
				switch (TargetDevice.ProgType)
				{
					// Bytes 1 and 2 match the operation codes SendBeginProg sends for the same
					// ProgType. External18A and any other type return false, so block writes are
					// not available for them.
					case PGTYPE.Internal08:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x08;
					    bCmndBlck[2] = 0x00;
						break;
					case PGTYPE.Internal18:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x18;
					    bCmndBlck[2] = 0x00;
						break;
					case PGTYPE.External08:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x08;
					    bCmndBlck[2] = 0x0E;
						break;
					case PGTYPE.External18:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x18;
					    bCmndBlck[2] = 0x17;
						break;
					default:
						return false;
				}
			    // Byte 3 is ProgWait cut to eight bits and byte 4 is the latch mask. Bytes 5 to 12
			    // hold the four words, low byte first.
			    bCmndBlck[3] = (Byte)TargetDevice.ProgWait;
				bCmndBlck[4] = latchmask;

				byte CheckSum_R;
				int j,i = 0;
				for (j = 5; i < 4; i++)
				{
					bCmndBlck[j++] = (byte)(p[iOffset + i] & 0xFF);
					bCmndBlck[j++] = (byte)((p[iOffset + i] >> 8) & 0xFF);
				}
				Serial.Write(bCmndBlck, 0, 13);
				// If the reply times out, CheckSum_R stays 0, and the check below then passes only
				// if the block happens to sum to a multiple of 256.
				RecvChar(out CheckSum_R);
				for (i = 0; i < 13; i++)
				{
					CheckSum += bCmndBlck[i];
				}
				// The block is accepted when the low eight bits of its byte sum equal the reply,
				// e.g. a sum of 0x1A3 needs a reply of 0xA3.
				CheckSum -= CheckSum_R;
				if ((CheckSum & 0xFF) == 0)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Sends N consecutive four-word blocks starting at iOffset and stops at the first rejected
		/// block. p must hold at least iOffset + 4N words.
		/// </summary>
		private bool LoadProgMemory4N(short[] p,int iOffset,int N)
		{
			byte latchmask = (byte)(TargetDevice.ProgLatch - 1);
			for (int i = 0; i < N; i++)
			{
				if (TargetDevice.ProgLatch > 4)
				{
					// With a latch wider than four words, the block that opens each latch-sized
					// group gets 0xFF and the others get 0x03, so ProgLatch 8 gives 0xFF, 0x03,
					// 0xFF and so on. With ProgLatch 4 or less, every block uses ProgLatch - 1,
					// e.g. 3 for a latch of 4.
					if ((i * 4) % TargetDevice.ProgLatch == 0)
						latchmask = 0xFF;
					else	latchmask = 0x03;
				}
				if (!AdvanceWrite4(p, iOffset + i * 4, latchmask))
					return false;
			}
			return true;
		}
		/// <summary>
		/// Sends eight words as two blocks built like AdvanceWrite4's. With an eight-word latch the
		/// first block's mask is 0xFF and the second's is 0x03.
		/// </summary>
		private bool LoadProgMemory8(short[] p,int iOffset)
		{
			if (SendCmd(W_ADVANC_W))
			{
				int CheckSum = 0;
				byte[] bCmndBlck = new byte[13];

				switch (TargetDevice.ProgType)
				{
					case PGTYPE.Internal08:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x08;
					    bCmndBlck[2] = 0x00;
						break;
					case PGTYPE.Internal18:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x18;
					    bCmndBlck[2] = 0x00;
						break;
					case PGTYPE.External08:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x08;
					    bCmndBlck[2] = 0x0E;
						break;
					case PGTYPE.External18:
					    bCmndBlck[0] = P_LOAD_PRGMEM;
					    bCmndBlck[1] = 0x18;
					    bCmndBlck[2] = 0x17;
						break;
					default:
						return false;
				}
			    bCmndBlck[3] = (Byte)TargetDevice.ProgWait;
				if (TargetDevice.ProgLatch == 8)
				    bCmndBlck[4] = 0xFF;
				else	bCmndBlck[4] = (byte)(TargetDevice.ProgLatch - 1);
				byte CheckSum_R;
				int j, i = 0;
				for (j = 5; i < 4; i++)
				{
					bCmndBlck[j++] = (byte)(p[iOffset + i] & 0xFF);
					bCmndBlck[j++] = (byte)((p[iOffset + i] >> 8) & 0xFF);
				}
				Serial.Write(bCmndBlck, 0, 13);
				RecvChar(out CheckSum_R);
				for (i = 0; i < 13; i++)
				{
					CheckSum += bCmndBlck[i];
				}
				CheckSum -= CheckSum_R;
				if ((CheckSum & 0xFF) != 0)
					return false;
				if (SendCmd(W_ADVANC_W))
				{
					if (TargetDevice.ProgLatch == 8)
					    bCmndBlck[4] = 0x03;
					else	bCmndBlck[4] = (byte)(TargetDevice.ProgLatch - 1);
					for (j = 5, i = 4; i < 8; i++)
					{
						bCmndBlck[j++] = (byte)(p[iOffset + i] & 0xFF);
						bCmndBlck[j++] = (byte)((p[iOffset + i] >> 8) & 0xff);
					}
					Serial.Write(bCmndBlck, 0, 13);
					RecvChar(out CheckSum_R);
					for (i = 0; i < 13; i++)
					{
						CheckSum += bCmndBlck[i];
					}
					CheckSum -= CheckSum_R;
					if ((CheckSum & 0xFF) != 0)
						return false;
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// The same exchange as ReadProgMemory but with P_READ_DATMEM. The caller advances the
		/// address itself.
		/// </summary>
		private bool ReadDataMemory(out short r)
		{
			byte a,b;
			if (SendCmd(W_RECDAT) &&
				SendCmd(P_READ_DATMEM) &&
				RecvChar(out a) &&
				RecvChar(out b))
			{
				r = (short)((a & 0xFF) + b * 256);
				return true;
			}
			else
			{
				r = 0;
				return false;
			}
		}
		/// <summary>
		/// The erase variants differ in the order of LoadConfig, Setup and timed operations, and
		/// each passes EraseWait as the timing byte. Because the steps are chained with &amp;&amp;,
		/// the first missing echo skips the rest.
		/// </summary>
		private bool BulkeraseF509()
		{
			return InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait);
		}
		private bool BulkeraseF675()
		{
			if (LoadConfig(0) &&
				InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait) &&
				InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait))
				return true;
			return false;
		}
		private bool BulkeraseF683()
		{
			if (InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait) &&
				LoadConfig(0) &&
				InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait) &&
				InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait))
				return true;
			return false;
		}
		private bool BulkeraseF84()
		{
			if (LoadConfig(0x3FFF) && //Write 8x00 Erase userID & 8x3FF
				Increment(0x07) &&
				Setup(0x01) &&
				Setup(0x07) &&
				InternalTime(P_BEGIN_PROG, (byte)TargetDevice.EraseWait) && //Erase Program
				Setup(0x01) &&
				Setup(0x07) &&
				Setup(P_ERASE_DATMEM) &&
				InternalTime(0x18, (byte)TargetDevice.EraseWait))  //Erase EEPROM
				return true;
			return false;
		}
		private bool BulkeraseF648A()
		{
			if (LoadConfig(0x3FFF) && //Write 8x00 Erase userID & 8x3FF
				InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait) && //Erase Program
				InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait))  //Erase EEPROM
				return true;
			return false;
		}
		/// <summary>
		/// Follows the same order as ChiperaseF77 but sends operation 0x1F instead of
		/// P_ERASE_PGRMEM.
		/// </summary>
		private bool ChiperaseF88()
		{
			if (LoadConfig(0x3FFF) && //Write 8x00 Erase userID & 8x3FF
				InternalTime(0x1F, (byte)TargetDevice.EraseWait))
				return true;
			return false;
		}
		private bool ChiperaseF77()
		{
			if (LoadConfig(0x3FFF) && //Write 8x00 Erase userID & 8x3FF
				InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait))
				return true;
			return false;
		}
		/// <summary>
		/// Backs up calibration words, erases by EraseType, then restores or checks them. A device
		/// with no calibration entries returns false before power-up, and a first entry of 0 skips
		/// the backup.
		/// </summary>
		public bool ChipErase()
		{
			if (TargetDevice.CalibAddrs.Length > 0)
			{
				if (TargetDevice.CalibAddrs[0] != 0)	//0でない場合先頭デバイスのみ
					if (!BackupCalib())
						return false;
			}
			else	return false;
			PowerON();
			bool r = false;
			// An EraseType not listed here leaves r false, although the device is still powered up
			// and down.
			switch (TargetDevice.EraseType)
			{
				case ESTYPE.BulkEraseF509:
				    r = BulkeraseF509();
					break;
				case ESTYPE.BulkEraseF675:
				    r = BulkeraseF675();
					break;
				case ESTYPE.BulkEraseF683:
				    r = BulkeraseF683();
					break;
				case ESTYPE.BulkEraseF84:
				    r = BulkeraseF84();
					break;
				case ESTYPE.BulkEraseF648A:
				    r = BulkeraseF648A();
					break;
				case ESTYPE.ChipEraseF88:
				    r = ChiperaseF88();
						break;
				case ESTYPE.ChipEraseF77:
				    r = ChiperaseF77();
					break;
			}
			PowerDown();
			// The && keeps a failed erase from writing calibration back. With CalBackUp set and a
			// first entry of 0, neither restore nor check runs; with CalBackUp clear, the words
			// are compared with CalibDatas.
			if (TargetDevice.CalBackUp &&
				TargetDevice.CalibAddrs.Length > 0)
			{
				if (TargetDevice.CalibAddrs[0] != 0)	//0でない場合先頭デバイスのみ
					r = r && RestoreCalib();
			}
			else
			{
				r = r && ConfirmCalib();
			}
			return r;
		}
		/// <summary>
		/// Fills a_memory from the device in one power cycle. The program area comes in one bulk
		/// read, the data area word by word, and the configuration words from the LoadConfig
		/// position.
		/// </summary>
		public bool ReadBuffer(PicMemory a_memory)
		{
			PowerON();
			int leng = TargetDevice.ProgSize;
			int mask = TargetDevice.ProgMask;
			short[] p = a_memory.ProgMem;
			// The bulk command carries the word count low byte first, e.g. 1024 words as 0x00 then
			// 0x04. The writer then streams two bytes per word.
			if (!SendCmd(W_RECDAT_N) ||
				!SendCmd(P_READ_PRGMEM) ||
				!SendCmd((byte)(leng & 0xFF)) ||
				!SendCmd((byte)((leng >> 8) & 0xFF)))
			{
				PowerDown();
				return false;
			}
			byte a,b;
			for (int i = 0; i < leng; i++)
			{
				if (RecvChar(out a) && RecvChar(out b))
				{
					// Each word is masked to ProgMask, so bytes 0xFF and 0xFF become 0x3FFF when
					// the mask is 0x3FFF.
					p[i] = (short)(((b * 256) + (a & 0xFF)) & mask);
				}
				else
				{
					PowerDown();
					return false;
				}
			}
			// The stream must end exactly after leng words. Any extra byte that arrives within the
			// read timeout fails the read.
			if (RecvChar(out a))
			{
				PowerDown();
				return false;
			}
			short r;
			if (TargetDevice.DataSize > 0)
			{
				leng = TargetDevice.DataSize;
				mask = TargetDevice.DataMask;
				p = a_memory.DataMem;
				for (int i = 0; i < leng; i++)
				{
					if (!ReadDataMemory(out r))
					{
						PowerDown();
						return false;
					}
					p[i] = (short)(r & mask);
					Increment();
				}
			}
			// Reads ConfDspSize words from the LoadConfig position into ConfMem, each masked with
			// ProgMask.
			leng = TargetDevice.ConfDspSize;	/*Config領域は組み込みプロ専用*/
			mask = TargetDevice.ProgMask;
			p = a_memory.ConfMem;
			if (!LoadConfig(0))
			{
				PowerDown();
				return false;
			}
			for (int i = 0; i < leng; i++)
			{
				if (!ReadProgMemory(out r))
				{
					PowerDown();
					return false;
				}
				p[i] = (short)(r & mask);
				Increment();
			}
			PowerDown();
			return true;
		}
		public bool ReadBuffer()
		{
			return ReadBuffer(Memory);
		}
		/// <summary>
		/// Maps the wait kind to ProgWait, ProgWaitD or ProgWaitC and sends the begin-program
		/// operation for ProgType. An unlisted wait kind or ProgType returns false.
		/// </summary>
		private bool SendBeginProg(WAITTYPE eWait)
		{
			int waittime;
			switch (eWait)
			{
				case WAITTYPE.WAIT_PROG:
				    waittime = TargetDevice.ProgWait;
					break;
				case WAITTYPE.WAIT_DATA:
				    waittime = TargetDevice.ProgWaitD;
					break;
				case WAITTYPE.WAIT_CONF:
				    waittime = TargetDevice.ProgWaitC;
					break;
				default:
					return false;
			}
			bool ret = false;
			switch (TargetDevice.ProgType)
			{
				case PGTYPE.Internal08:
				    ret = InternalTime(P_BEGIN_PROG, (byte)waittime);
					break;
				case PGTYPE.Internal18:
				    ret = InternalTime(0x18, (byte)waittime);
					break;
				case PGTYPE.External08:
				    ret = ExternalTime(P_BEGIN_PROG, 0x0E, (byte)waittime);
					break;
				case PGTYPE.External18:
				    ret = ExternalTime(0x18, 0x17, (byte)waittime);
					break;
				case PGTYPE.External18A:
				    ret = ExternalTime(0x18, 0x0A, (byte)waittime);
					break;
			}
			return ret;
		}
		/// <summary>
		/// Programs Memory into the device in order: program area, data area, then user ID and
		/// configuration words. It powers down and returns false at the first failed exchange.
		/// </summary>
		public bool WriteBuffer()
		{
			PowerON();
			int leng = TargetDevice.ProgSize;
			int mask = TargetDevice.ProgMask;
			short[] p = Memory.ProgMem;
			// When the first calibration address lies in the program area, the last program word
			// is left out of the write.
			if (TargetDevice.CalibAddrs.Length > 0)
				if (TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < 0x1000)
					leng--;
			/*プログラム領域*/
			bool bWriteEn = Advance;
			// Blank words are not written. countSkip counts how far the address must move before
			// the next non-blank word, and that distance is sent as one Increment.
			int countSkip = 0;
			// The block width is 4 words, or ProgLatch when the latch is larger, e.g. ProgLatch 8
			// writes two four-word blocks per call.
			int width = (TargetDevice.ProgLatch <= 4) ? 4 : TargetDevice.ProgLatch;
			for (int i = 0; i < leng;)
			{
				// A word equal to the mask counts as blank.
				if (p[i] != mask)
				{
					if (countSkip > 0)
						{
						    Increment(countSkip);
							countSkip = 0;
						}
					// A block starts only at a width-aligned, non-blank index strictly before the
					// last block, e.g. with leng 1024 and width 4, index 1020 goes word by word.
					// Later words in a block are written even if they are blank.
					if (bWriteEn && (i % width == 0) && (i < leng - width))
					{
						if (LoadProgMemory4N(p, i, width / 4))
						{
						    // No Increment follows a block and countSkip stays 0, so the code
						    // depends on the writer leaving the address just past the block.
						    i += width;
							continue;
						}
						// After one rejected block, block writes stay off for the rest of the
						// program area, and the current word goes through the single-word path.
						bWriteEn = false;	//エラー発生時4byte　writeに切り替える
					}
					if (LoadProgMemory(p[i]))
					{
						if (!SendBeginProg(WAITTYPE.WAIT_PROG))
						{
							PowerDown();
							return false;
						}
					}
					else
					{
						PowerDown();
						return false;
					}
				}
				// countSkip also counts a written word, so the next non-blank word first sends
				// Increment(1) to move past it.
				i++;
				countSkip++;
			}
			/*データ領域*/
			if (TargetDevice.DataSize > 0)
			{
				leng = TargetDevice.DataSize;
				mask = TargetDevice.DataMask;
				p = Memory.DataMem;
				countSkip = 0;
				// Data words use the same skip counting, with WAIT_DATA timing after each load.
				for (int i = 0; i < leng; i++)
				{
					if (p[i] != mask)
					{
						if (countSkip > 0)
							{
							    Increment(countSkip);
								countSkip = 0;
							}
							/*何故か？SENDDATAコマンド書き込みエラー対策*/
					    if (!SendCmd(W_SENDDATA) ||
						    !SendCmd(P_LOAD_DATMEM) ||
						    !SendCmd((byte)(p[i] & 0xFF)) ||
						    !SendCmd((byte)((p[i] >> 8) & 0xFF)))
						{
							PowerDown();
							return false;
						}
						if (!SendBeginProg(WAITTYPE.WAIT_DATA))
						{
							PowerDown();
							return false;
						}
					}
					countSkip++;
				}
			}
			/*Configuration領域*/
			leng = TargetDevice.ConfDspSize;
			mask = TargetDevice.ConfMask1;
			p = Memory.ConfMem;
			
			// LoadConfig moves the address to the configuration start. The four user ID words are
			// then each masked by UIDMask, programmed, and stepped past.
			LoadConfig(p[0]);
			for (int i = 0; i < 4; i++)
			{
				if (!LoadProgMemory((short)(p[i] & TargetDevice.UIDMask)))
				{
					PowerDown();
					return false;
				}
				if (!SendBeginProg(WAITTYPE.WAIT_CONF))
				{
					PowerDown();
					return false;
				}
				Increment();
			}

			// After four steps the address is at IDAddr + 4, so n - 4 more steps reach ConfAddr1,
			// e.g. IDAddr 0x2000 and ConfAddr1 0x2007 give n = 7 and three steps. n also indexes
			// ConfMem.
			int n = TargetDevice.ConfAddr1 - TargetDevice.IDAddr;
			Increment(n - 4);
			short r;
			if (!ReadProgMemory(out r))
			{
				PowerDown();
				return false;
			}
			// Bits inside ConfMask1 come from the buffer and the rest from the device, e.g. mask
			// 0x00FF, buffer 0x1234 and device 0x3F00 give 0x3F34.
			r = (short)((p[n] & TargetDevice.ConfMask1) | (r & ~TargetDevice.ConfMask1));
			if (!LoadProgMemory(r))
			{
				PowerDown();
				return false;
			}
			if (!SendBeginProg(WAITTYPE.WAIT_CONF))
			{
				PowerDown();
				return false;
			}
			// One Increment reaches the second word, so ConfAddr2 must directly follow ConfAddr1.
			// Its value is the buffer word masked by ConfMask2, with no merge from the device.
			if (TargetDevice.ConfAddr2 > 0)
			{
				n = TargetDevice.ConfAddr2 - TargetDevice.IDAddr;
				Increment();
				r = (short)(p[n] & TargetDevice.ConfMask2);
				if (!LoadProgMemory(r))
				{
					PowerDown();
					return false;
				}
				if (!SendBeginProg(WAITTYPE.WAIT_CONF))
				{
					PowerDown();
					return false;
				}
			}
			PowerDown();
			return true;
		}
		/// <summary>
		/// Reads the device into a new PicMemory with ReadBuffer and compares it with Memory,
		/// returning false at the first difference.
		/// </summary>
		public bool VerifyBuffer()
		{
			int leng;
			int mask;
			short[] memBase;
			short[] memComp;

			PicMemory memRead = new PicMemory(TargetDevice);
			if (!ReadBuffer(memRead))
				return false;
			leng = TargetDevice.ProgSize;
			mask = TargetDevice.ProgMask;
			memBase = Memory.ProgMem;
			memComp = memRead.ProgMem;
			/*Verify File Overlap Checking*/
			if (TargetDevice.CalibAddrs.Length > 0)
				if (TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < 0x1000)
					leng--;
			// Program words are compared exactly, over the same shortened length WriteBuffer uses.
			for (int i = 0; i < leng; i++)
			{
				if (memBase[i] != memComp[i])
				{
					return false;
				}
			}
			if (TargetDevice.DataSize > 0)
			{
				leng = TargetDevice.DataSize;
				mask = TargetDevice.DataMask;
				memBase = Memory.DataMem;
				memComp = memRead.DataMem;
				for (int i = 0; i < leng; i++)
				{
					if (memBase[i] != memComp[i])
					{
						return false;
					}
				}
			}
			leng = TargetDevice.ConfDspSize;
			memBase = Memory.ConfMem;
			memComp = memRead.ConfMem;
			// User ID words are compared under UIDMask only.
			for (int i = 0; i < 4; i++)
			{
				if (((memComp[i] & TargetDevice.UIDMask) != (memBase[i] & TargetDevice.UIDMask)))
				{
					return false;
				}
			}
			// Each configuration word is compared under its own mask, and only when its address is
			// above 0x2000.
			if (TargetDevice.ConfAddr1 > 0x2000)
			{
				int n = TargetDevice.ConfAddr1 - TargetDevice.IDAddr;
				if (((memComp[n] & TargetDevice.ConfMask1) != (memBase[n] & TargetDevice.ConfMask1)))
				{
					return false;
				}
			}
			if (TargetDevice.ConfAddr2 > 0x2000)
			{
				int n = TargetDevice.ConfAddr2 - TargetDevice.IDAddr;
				if (((memComp[n] & TargetDevice.ConfMask2) != (memBase[n] & TargetDevice.ConfMask2)))
				{
					return false;
				}
			}
			return true;
		}
	}
}
