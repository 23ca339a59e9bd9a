/*
 * Drives a serial-attached PIC writer by sending single-byte commands that the writer echoes back,
 * and builds device reads, writes, erases, calibration handling and verification on top of them.
 * Each protocol byte goes through SendCmd, so most higher steps chain echoed bytes and stop at the
 * first mismatch or timeout. Device operations bracket their work between PowerON and PowerDown,
 * and TargetDevice supplies every size, mask, address and wait they use. ReadBuffer fills a
 * PicMemory, WriteBuffer sends Memory to the device, and VerifyBuffer reads back into a fresh
 * PicMemory and compares it with Memory. The port must be opened with PortOpen first, because the
 * helpers write to Serial directly.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace W509VCS {
	class PicCommand {

		#region Constant
		const int TRYTIME = 4;
		/// <summary>
		/// Writer-level command codes, sent as the first byte of a sequence; the P_ codes are then
		/// sent as the next byte to select the target operation, as in W_SINGLE followed by
		/// P_INC_ADDR.
		/// </summary>
		const byte W_BASE = 0;
		const byte W_SINGLE = 1;
		const byte W_RECDAT = 2;
		const byte W_INTERNAL = 3;
		const byte W_SENDDATA = 4;
		const byte W_EXTERNAL = 5;
		const byte W_SINGLE_N = 6;
		const byte W_RECDAT_N = 7;
		const byte W_ADVANC_W = 8;
		const byte W_SEND20 = 9;
		const byte W_RECV8 = 10;
		const byte W_ADDRSET24 = 11;
		const byte W_TABLE_R_N = 12;
		const byte W_WDATA_7 = 13;
		const byte W_EP_ADDR = 14;
		const byte W_EP_READ_N = 15;
		const byte W_EP_WRITE = 16;

		const byte W_EXP_BASE = 255;

		/// <summary>
		/// Codes sent after W_BASE to switch target power; PowerON and PowerDown use the ...2
		/// variants for devices whose PowerUp is not VddBeforeVpp.
		/// </summary>
		const byte W2_VERSION = 0;
		const byte W2_VDDUP = 1;
		const byte W2_VDDDN = 2;
		const byte W2_VDDUP2 = 3;
		const byte W2_VDDDN2 = 4;
		const byte W2_CHGBPS = 255;

		const byte P_LOAD_CONFIG = 0;
		const byte P_LOAD_PRGMEM = 2;
		const byte P_LOAD_DATMEM = 3;
		const byte P_READ_PRGMEM = 4;
		const byte P_READ_DATMEM = 5;
		const byte P_INC_ADDR = 6;
		const byte P_BEGIN_PROG = 8;
		const byte P_ERASE_PGRMEM = 9;
		const byte P_ERASE_DATMEM = 11;
		const byte PROG_VERIFY = 0x20;
		#endregion

		/// <summary>
		/// Text the writer returns after a reset in CheckWriter; it is set to empty at the start of
		/// each check, so it stays empty after a failed one.
		/// </summary>
		public string StrVer {
			get;
			private set;
		}
		/// <summary>
		/// When true, WriteBuffer tries multi-word block writes through LoadProgMemory4N before
		/// falling back to single words.
		/// </summary>
		public bool Advance {
			get;
			set;
		}
		public PicDevice TargetDevice {
			get;
			set;
		}
		public SerialPort Serial {
			get;
			set;
		}
		public PicMemory Memory {
			get;
			set;
		}

		// EXPレギュレータの対応フラグ
		private bool m_bExpWriter;

		// コンストラクタ
		public PicCommand() {
			StrVer = string.Empty;
			Advance = true;
			// シリアルポート
			Serial = new SerialPort();
			// 9600 baud, 8 data bits, no parity, one stop bit; the 100 ms timeouts bound every
			// echo wait, so a silent writer makes ReadByte throw, which SendCmd and RecvChar turn
			// into false.
			Serial.StopBits = StopBits.One;
			Serial.DataBits = 8;
			Serial.Parity = Parity.None;
			Serial.BaudRate = 9600;
			Serial.WriteTimeout = 100;
			Serial.ReadTimeout = 100;
		}

		#region Private Function
		/// <summary>
		/// Writes one byte, reads one back and returns true only when the reply equals the byte
		/// sent; e.g. sending 1 and receiving 1 is true, receiving anything else or nothing is
		/// false. The write sits outside the try, so a write failure throws to the caller.
		/// </summary>
		bool SendCmd(byte Cmnd) {
			byte[] Data = new byte[1];
			Data[0] = Cmnd;
			Serial.Write(Data, 0, 1);
			try {
				Data[0] = (byte)Serial.ReadByte();
			}
			catch {
				return false;
			}
			if (Data[0] == Cmnd) {
				return true;
			}
			else {
				return false;
			}
		}
		/// <summary>
		/// Reads one byte; on a timeout or other read exception r is set to 0 and false is
		/// returned, so callers must use the return value rather than r to tell a real zero byte
		/// from no data.
		/// </summary>
		bool RecvChar(out byte r) {
			try {
				r = (byte)Serial.ReadByte();
			}
			catch {
				r = 0;
				return false;
			}
			return true;
		}
		#endregion

		#region Public Function
		/// <summary>
		/// Any exception from opening the port is reported as false.
		/// </summary>
		public bool PortOpen() {
			try {
				Serial.Open();
			}
			catch {
				return false;
			}
			return true;
		}
		public bool PortClose() {
			try {
				Serial.Close();
			}
			catch {
				return false;
			}
			return true;
		}

		// ライタ認識
		public bool CheckWriter() {
			// Resets the writer with two echoed W_BASE commands and then treats whatever bytes are
			// already buffered as the version text.
			m_bExpWriter = false;
			StrVer = string.Empty;
			// リセット
			if (SendCmd(W_BASE) == false) {
				return false;
			}
			if (SendCmd(W_BASE) == false) {
				return false;
			}
			// バージョンアップ情報の取得
			byte[] Data = new byte[32];
			try {
				// Only bytes already waiting are read; more than 32 makes Read throw, which
				// returns false, and Substring trims the unused zero bytes of the array.
				int Size = Serial.BytesToRead;
				Serial.Read(Data, 0, Size);
				StrVer = ASCIIEncoding.ASCII.GetString(Data).Substring(0, Size);
			}
			catch {
				return false;
			}
			// The flag is set only after the reset and version read both succeed.
			m_bExpWriter = true;
			return true;
		}

		// 電源ON
		bool PowerON() {
			// Sends W_BASE then the power-up code that matches the device's power order; the &&
			// stops at the first byte that is not echoed.
			if (TargetDevice.PowerUp == PWTYPE.VddBeforeVpp) {
				if (SendCmd(W_BASE) && SendCmd(W2_VDDUP)) {
					return true;
				}
			}
			else if (SendCmd(W_BASE) && SendCmd(W2_VDDUP2)) {
				return true;
			}
			return false;
		}
		// 電源OFF
		bool PowerDown() {
			// Mirrors PowerON with the matching power-down code.
			if (TargetDevice.PowerUp == PWTYPE.VddBeforeVpp) {
				if (SendCmd(W_BASE) && SendCmd(W2_VDDDN)) {
					return true;
				}
			}
			else if (SendCmd(W_BASE) && SendCmd(W2_VDDDN2)) {
				return true;
			}
			return false;
		}

		// デバイスチェック
		public bool DeviceCheck() {
			// IDアドレスが0ならチェックしない
			if (TargetDevice.IDword == 0) {
				return true;
			}
			// Device ID check runs in its own power cycle; a zero IDword skips it entirely and
			// counts as a match.
			PowerON();
			// データアドレスがあるので、コンフィグモード
			if (LoadConfig(0) == false) {
				PowerDown();
				return false;
			}
			if (Increment(6) == false) {		// IDはアドレス6
				PowerDown();
				return false;
			}
			short Word;
			ReadProgMemory(out Word);
			PowerDown();
			// The low five bits of the read word are ignored; e.g. a read of 0x0FC3 becomes 0x0FC0
			// before the comparison with IDword.
			if (TargetDevice.IDword != (Word & 0x3FE0)) {
				return false;
			}
			return true;
		}
		// キャリブレーションデータのバックアップ
		bool BackupCalib() {
			// Returns false when the device lists no calibration addresses; otherwise reads each
			// listed word into Memory.CalibDatas at the same index.
			if (TargetDevice.CalibAddrs.Length == 0) {
				return false;
			}
			PowerON();
			short Word = 0;
			// Addresses above IDAddr are reached by entering config space with LoadConfig(0) and
			// stepping the difference, e.g. IDAddr 0x2000 and address 0x2008 gives Increment(8);
			// other nonzero addresses are reached by stepping from program space, and zero entries
			// are skipped.
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++) {
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr) {
					// データアドレスがあるので、コンフィグモード
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (ReadProgMemory(out Word) == false) {
						PowerDown();
						return false;
					}
					// Bits outside the calibration mask are forced to 1, then the word is clipped
					// to ProgMask; e.g. word 0x3412, mask 0x03FF, ProgMask 0x3FFF gives 0x3C12.
					Memory.CalibDatas[i] = (short)((Word | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask);
				}
				else if (TargetDevice.CalibAddrs[i] > 0) {
					// When ConfAddr1 is below 0x1000 one extra single step is sent first, so the
					// total step count is the address plus one.
					if (TargetDevice.ConfAddr1 < 0x1000) {
						Increment();
					}
					Increment(TargetDevice.CalibAddrs[i]);
					if (ReadProgMemory(out Word) == false) {
						PowerDown();
						return false;
					}
					Memory.CalibDatas[i] = (short)((Word | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask);
				}
			}

			PowerDown();

			return true;
		}
		// キャリブレーションデータのリストア
		bool RestoreCalib() {
			// Writes each saved calibration word back at the address BackupCalib read it from,
			// using the config wait in config space and the program wait in program space; any
			// failed load or program step powers down and returns false.
			if (TargetDevice.CalibAddrs.Length == 0) {
				return false;
			}
			PowerON();
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++) {
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr) {
					// データアドレスがあるので、コンフィグモード
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (LoadProgMemory(Memory.CalibDatas[i]) == false || SendBeginProg(WAITTYPE.WAIT_CONF) == false) {
						PowerDown();
						return false;
					}
				}
				else if (TargetDevice.CalibAddrs[i] > 0) {
					if (TargetDevice.ConfAddr1 < 0x1000) {
						Increment();
					}
					Increment(TargetDevice.CalibAddrs[i]);
					if (LoadProgMemory(Memory.CalibDatas[i]) == false || SendBeginProg(WAITTYPE.WAIT_PROG) == false) {
						PowerDown();
						return false;
					}
				}
			}
			PowerDown();
			return true;
		}
		// キャリブレーションデータの確認
		bool ConfirmCalib() {
			// Re-reads each calibration word with the same masking as BackupCalib, so it passes
			// only when every word equals the value held in Memory.CalibDatas.
			if (TargetDevice.CalibAddrs.Length == 0) {
				return false;
			}
			PowerON();
			short Word = 0;
			for (int i = 0; i < TargetDevice.CalibAddrs.Length; i++) {
				if (TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr) {
					// データアドレスがあるので、コンフィグモード
					LoadConfig(0);
					Increment(TargetDevice.CalibAddrs[i] - TargetDevice.IDAddr);
					if (ReadProgMemory(out Word) == false) {
						PowerDown();
						return false;
					}
					if (Memory.CalibDatas[i] != (short)((Word | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask)) {
						PowerDown();
						return false;
					}
				}
				else if (TargetDevice.CalibAddrs[i] > 0) {
					if (TargetDevice.ConfAddr1 < 0x1000) {
						Increment();
					}
					Increment(TargetDevice.CalibAddrs[i]);
					if (ReadProgMemory(out Word) == false) {
						PowerDown();
						return false;
					}
					if (Memory.CalibDatas[i] != (short)((Word | ~TargetDevice.CalibMasks[i]) & TargetDevice.ProgMask)) {
						PowerDown();
						return false;
					}
				}
			}

			PowerDown();

			return true;
		}

		/// <summary>
		/// Timed operation: echoes W_INTERNAL, the operation code c and the wait value t, in that
		/// order.
		/// </summary>
		bool InternalTime(byte c, byte t) {
			if (SendCmd(W_INTERNAL) == false) {
				return false;
			}
			if (SendCmd(c) == false) {
				return false;
			}
			if (SendCmd(t) == false) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Same as InternalTime but with two operation codes before the wait value.
		/// </summary>
		bool ExternalTime(byte c1, byte c2, byte t) {
			if (SendCmd(W_EXTERNAL) == false) {
				return false;
			}
			if (SendCmd(c1) == false) {
				return false;
			}
			if (SendCmd(c2) == false) {
				return false;
			}
			if (SendCmd(t) == false) {
				return false;
			}
			return true;
		}
		bool Increment() {
			if (SendCmd(W_SINGLE) == false) {
				return false;
			}
			if (SendCmd(P_INC_ADDR) == false) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// A count of one uses the single-step command; otherwise the count goes as low byte then
		/// high byte, e.g. 300 (0x012C) is sent as 0x2C, 0x01, and bits above 16 are dropped.
		/// </summary>
		bool Increment(int n) {
			if (n == 1) {
				return Increment();
			}
			if (SendCmd(W_SINGLE_N) == false) {
				return false;
			}
			if (SendCmd(P_INC_ADDR) == false) {
				return false;
			}
			if (SendCmd((byte)(n & 0xFF)) == false) {
				return false;
			}
			if (SendCmd((byte)((n >> 8) & 0xFF)) == false) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends an arbitrary single target command code after W_SINGLE.
		/// </summary>
		bool Setup(byte c) {
			if (SendCmd(W_SINGLE) == false) {
				return false;
			}
			if (SendCmd(c) == false) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// The config value is sent low byte first; e.g. 0x3FFF goes as 0xFF, 0x3F.
		/// </summary>
		bool LoadConfig(short n) {
			if (SendCmd(W_SENDDATA) == false) {
				return false;
			}
			if (SendCmd(P_LOAD_CONFIG) == false) {
				return false;
			}
			if (SendCmd((byte)(n & 0xFF)) == false) {
				return false;
			}
			if (SendCmd((byte)((n >> 8) & 0xFF)) == false) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// The word arrives low byte first; e.g. l 0x34 and h 0x12 give 0x1234. r stays 0 on any
		/// failure.
		/// </summary>
		bool ReadProgMemory(out short r) {
			byte l, h;
			r = 0;
			if (SendCmd(W_RECDAT) == false) {
				return false;
			}
			if (SendCmd(P_READ_PRGMEM) == false) {
				return false;
			}
			if (RecvChar(out l) == false) {
				return false;
			}
			if (RecvChar(out h) == false) {
				return false;
			}
			r = (short)(((h * 256) + l) & 0xFFFF);
			return true;
		}
		/// <summary>
		/// Sends the word low byte first after the load command.
		/// </summary>
		bool LoadProgMemory(short d) {
			if (SendCmd(W_SENDDATA) == false) {
				return false;
			}
			if (SendCmd(P_LOAD_PRGMEM) == false) {
				return false;
			}
			if (SendCmd((byte)(d & 0xFF)) == false) {
				return false;
			}
			if (SendCmd((byte)((d >> 8) & 0xFF)) == false) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Builds a 13-byte packet: load code, two bytes chosen by ProgType, the program wait, the
		/// latch mask and four little-endian words. The writer replies with one byte, and the
		/// packet is accepted only when that byte equals the low eight bits of the sum of all 13
		/// bytes, e.g. a sum of 0x2A5 needs a reply of 0xA5.
		/// </summary>
		bool AdvanceWrite4(short[] p, int iOffset, byte latchmask) {
			if (SendCmd(W_ADVANC_W) == false) {
				return false;
			}
			// データを4ワードずつ書き換える
			int Sum = 0;
			byte[] Data = new byte[13];
			switch (TargetDevice.ProgType) {
			case PGTYPE.Internal08:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 8;
				Data[2] = 0;
				break;
			case PGTYPE.Internal18:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 24;
				Data[2] = 0;
				break;
			case PGTYPE.External08:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 8;
				Data[2] = 14;
				break;
			case PGTYPE.External18:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 24;
				Data[2] = 23;
				break;
			case PGTYPE.External18A:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 24;
				Data[2] = 10;
				break;
			// An unknown ProgType returns false after W_ADVANC_W has already been echoed, with no
			// packet sent.
			default:
				return false;
			}
			Data[3] = (byte)TargetDevice.ProgWait;
			Data[4] = latchmask;
			int k = 5;
			// Reads p[iOffset] through p[iOffset + 3], so the caller must keep four words
			// available from iOffset.
			for (int i = 0; i < 4; i++) {
				Data[k++] = (byte)(p[iOffset + i] & 0xFF);
				Data[k++] = (byte)((p[iOffset + i] >> 8) & 0xFF);
			}
			Serial.Write(Data, 0, 13);
			byte d;
			RecvChar(out d);
			for (int i = 0; i < 13; i++) {
				Sum += Data[i];
			}
			Sum -= d;
			if ((Sum & 0xFF) == 0) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Sends N consecutive four-word packets starting at iOffset and stops at the first
		/// rejected one. For ProgLatch up to 4 every packet carries ProgLatch - 1; above 4 the
		/// packet that starts a latch group carries 0xFF and the others 0x03, e.g. ProgLatch 8 and
		/// N 2 gives 0xFF then 0x03.
		/// </summary>
		bool LoadProgMemory4N(short[] p, int iOffset, int N) {
			byte latchmask;
			latchmask = (byte)(TargetDevice.ProgLatch - 1);
			for (int i = 0; i < N; i++) {
				if (TargetDevice.ProgLatch > 4) {
					if (((i * 4) % TargetDevice.ProgLatch) == 0) {
						latchmask = 0xFF;
					}
					else {
						latchmask = 0x03;
					}
				}
				if (AdvanceWrite4(p, iOffset + i * 4, latchmask) == false) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Sends eight words as two packets of the AdvanceWrite4 format; External18A is not handled
		/// here and returns false.
		/// </summary>
		bool LoadProgMemory8(short[] p, int iOffset) {
			if (SendCmd(W_ADVANC_W) == false) {
				return false;
			}
			// データを8ワードずつ書き換える
			int Sum = 0;
			byte[] Data = new byte[13];
			switch (TargetDevice.ProgType) {
			case PGTYPE.Internal08:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 8;
				Data[2] = 0;
				break;
			case PGTYPE.Internal18:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 24;
				Data[2] = 0;
				break;
			case PGTYPE.External08:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 8;
				Data[2] = 14;
				break;
			case PGTYPE.External18:
				Data[0] = P_LOAD_PRGMEM;
				Data[1] = 24;
				Data[2] = 23;
				break;
			default:
				return false;
			}
			Data[3] = (byte)TargetDevice.ProgWait;
			if (TargetDevice.ProgLatch == 8) {
				Data[4] = 0xFF;
			}
			else {
				Data[4] = (byte)(TargetDevice.ProgLatch - 1);
			}
			int k = 5;
			for (int i = 0; i < 4; i++) {
				Data[k++] = (byte)(p[iOffset + i] & 0xFF);
				Data[k++] = (byte)((p[iOffset + i] >> 8) & 0xFF);
			}
			Serial.Write(Data, 0, 13);
			byte d;
			RecvChar(out d);
			for (int i = 0; i < 13; i++) {
				Sum += Data[i];
			}
			// Sum is not reset before the second packet, but after this check its low byte is
			// zero, so the later test checks only the second packet's bytes against its reply.
			Sum -= d;
			if ((Sum & 0xFF) != 0) {
				return false;
			}
			if (SendCmd(W_ADVANC_W)) {
				if (TargetDevice.ProgLatch == 8) {
					Data[4] = 0x03;
				}
				else {
					Data[4] = (byte)(TargetDevice.ProgLatch - 1);
				}
				k = 5;
				for (int i = 4; i < 8; i++) {
					Data[k++] = (byte)(p[iOffset + i] & 0xFF);
					Data[k++] = (byte)((p[iOffset + i] >> 8) & 0xFF);
				}
				Serial.Write(Data, 0, 13);
				RecvChar(out d);
				for (int i = 0; i < 13; i++) {
					Sum += Data[i];
				}
				Sum -= d;
				if ((Sum & 0xFF) != 0) {
					return false;
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Reads a data-memory word low byte first; r is 0 on every failure path.
		/// </summary>
		bool ReadDataMemory(out short r) {
			byte l, h;
			if (SendCmd(W_RECDAT) == false) {
				r = 0;
				return false;
			}
			if (SendCmd(P_READ_DATMEM) == false) {
				r = 0;
				return false;
			}
			if (RecvChar(out l) == false) {
				r = 0;
				return false;
			}
			if (RecvChar(out h) == false) {
				r = 0;
				return false;
			}
			r = (short)((l & 0xFF) + (h * 256));
			return true;
		}

#region PIC mathine dependent
		/// <summary>
		/// Erase sequences chosen in ChipErase by EraseType; each is a fixed chain of echoed
		/// commands that uses EraseWait for every timed step and stops at the first failure.
		/// </summary>
		bool BulkeraseF509() {
			return InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait);
		}
		bool BulkeraseF675() {
			if (LoadConfig(0) && InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait)
				&& InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
		bool BulkeraseF683() {
			if (InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait)
				&& LoadConfig(0)
				&& InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait)
				&& InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Steps seven addresses past LoadConfig(0x3FFF) before sending the raw Setup codes and the
		/// two timed steps.
		/// </summary>
		bool BulkeraseF84() {
			if (LoadConfig(0x3FFF)
				&& Increment(7)
				&& Setup(1)
				&& Setup(7)
				&& InternalTime(P_BEGIN_PROG, (byte)TargetDevice.EraseWait)
				&& Setup(1)
				&& Setup(7)
				&& Setup(P_ERASE_DATMEM)
				&& InternalTime(24, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
		bool BulkeraseF648A() {
			if (LoadConfig(0x3FFF)
				&& InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait)
				&& InternalTime(P_ERASE_DATMEM, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
		bool ChiperaseF88() {
			if (LoadConfig(0x3FFF)
				&& InternalTime(31, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
		bool ChiperaseF77() {
			if (LoadConfig(0x3FFF)
				&& InternalTime(P_ERASE_PGRMEM, (byte)TargetDevice.EraseWait)) {
				return true;
			}
			return false;
		}
#endregion
		/// <summary>
		/// Returns false without erasing when the device lists no calibration addresses; a nonzero
		/// first address triggers a backup before the erase, in a separate power cycle.
		/// </summary>
		public bool ChipErase() {
			// calib. data backup from device
			if (TargetDevice.CalibAddrs.Length > 0) {
				if (TargetDevice.CalibAddrs[0] != 0 && !BackupCalib()) {
					return false;
				}
			}
			else {
				return false;
			}

			// erase device
			PowerON();
			bool ok = false;
			// An EraseType not listed leaves ok false, but power is still switched off below.
			switch (TargetDevice.EraseType) {
			case ESTYPE.BulkEraseF509:
				ok = BulkeraseF509();
				break;
			case ESTYPE.BulkEraseF675:
				ok = BulkeraseF675();
				break;
			case ESTYPE.BulkEraseF683:
				ok = BulkeraseF683();
				break;
			case ESTYPE.BulkEraseF84:
				ok = BulkeraseF84();
				break;
			case ESTYPE.BulkEraseF648A:
				ok = BulkeraseF648A();
				break;
			case ESTYPE.ChipEraseF88:
				ok = ChiperaseF88();
				break;
			case ESTYPE.ChipEraseF77:
				ok = ChiperaseF77();
				break;
			}
			PowerDown();

			// calib. data restore or check
			if (TargetDevice.CalBackUp && TargetDevice.CalibAddrs.Length > 0) {
				// With CalBackUp set and a nonzero first address the saved words are rewritten;
				// with a zero first address ok is left as the erase result. The && skips the
				// restore after a failed erase.
				if (TargetDevice.CalibAddrs[0] != 0) {
					ok = ok && RestoreCalib();
				}
			}
			else {
				// Without CalBackUp nothing is rewritten; ConfirmCalib instead requires the device
				// to already hold the values in Memory.CalibDatas.
				ok = ok && ConfirmCalib();
			}

			return ok;
		}
		/// <summary>
		/// Reads program memory, data memory and the config area into a_memory in one power cycle;
		/// any failure powers down and returns false.
		/// </summary>
		public bool ReadBuffer(PicMemory a_memory) {
			PowerON();

			// プログラムメモリの読み出し
			int iSize = TargetDevice.ProgSize;
			int iMask = TargetDevice.ProgMask;
			short[] pWord = a_memory.ProgMem;
			// Bulk read: the word count is sent low byte first, after which the writer streams two
			// bytes per word.
			if (SendCmd(W_RECDAT_N) == false || SendCmd(P_READ_PRGMEM) == false
				|| SendCmd((byte)(iSize & 0xFF)) == false || SendCmd((byte)((iSize >> 8) & 0xFF)) == false) {
				PowerDown();
				return false;
			}
			byte l, h;
			for (int n = 0; n < iSize; n++) {
				if (RecvChar(out l) == false || RecvChar(out h) == false) {
					PowerDown();
					return false;
				}
				pWord[n] = (short)(((h * 256) + l) & iMask);
			}
			// 余分なデータが届けばエラー
			if (RecvChar(out l)) {
				PowerDown();
				return false;
			}

			short s;
			// データメモリの読み出し
			if (TargetDevice.DataSize > 0) {
				iSize = TargetDevice.DataSize;
				iMask = TargetDevice.DataMask;
				pWord = a_memory.DataMem;
				// Data memory is read one word at a time, stepping the address after each word and
				// masking with DataMask.
				for (int n = 0; n < iSize; n++) {
					if (ReadDataMemory(out s) == false) {
						PowerDown();
						return false;
					}
					pWord[n] = (short)(s & iMask);
					Increment();
				}
			}

			// コンフィグの読み出し
			iSize = TargetDevice.ConfDspSize;
			iMask = TargetDevice.ProgMask;
			pWord = a_memory.ConfMem;
			// Config space is read from its start for ConfDspSize words, each masked with
			// ProgMask.
			if (LoadConfig(0) == false) {
				PowerDown();
				return false;
			}
			for (int n = 0; n < iSize; n++) {
				if (ReadProgMemory(out s) == false) {
					PowerDown();
					return false;
				}
				pWord[n] = (short)(s & iMask);
				Increment();
			}

			PowerDown();
			return true;
		}
		
		/// <summary>
		/// Reads the device into Memory.
		/// </summary>
		public bool ReadBuffer() {
			return ReadBuffer(Memory);
		}
		/// <summary>
		/// Picks the wait value by kind, then starts the timed program step with the internal or
		/// external form chosen by ProgType; an unknown kind or ProgType gives false.
		/// </summary>
		bool SendBeginProg(WAITTYPE eWait) {
			byte t;

			switch (eWait) {
			case WAITTYPE.WAIT_PROG:
				t = (byte)TargetDevice.ProgWait;
				break;
			case WAITTYPE.WAIT_DATA:
				t = (byte)TargetDevice.ProgWaitD;
				break;
			case WAITTYPE.WAIT_CONF:
				t = (byte)TargetDevice.ProgWaitC;
				break;
			default:
				return false;
			}
			bool ok = false;
			switch (TargetDevice.ProgType) {
			case PGTYPE.Internal08:
				ok = InternalTime(P_BEGIN_PROG, t);
				break;
			case PGTYPE.Internal18:
				ok = InternalTime(24, t);
				break;
			case PGTYPE.External08:
				ok = ExternalTime(P_BEGIN_PROG, 14, t);
				break;
			case PGTYPE.External18:
				ok = ExternalTime(24, 23, t);
				break;
			case PGTYPE.External18A:
				ok = ExternalTime(24, 10, t);
				break;
			default:
				break;
			}
			return ok;
		}
		/// <summary>
		/// Writes Memory to the device: program memory, then data memory, each in its own power
		/// cycle, then ID and config words. Words equal to the blank mask are not sent; their
		/// address steps accumulate in iIncrement and go out as one Increment before the next word
		/// written, e.g. words 0 to 2 blank and word 3 set gives Increment(3) then the write.
		/// </summary>
		public bool WriteBuffer() {
			PowerON();
			
			int iSize = TargetDevice.ProgSize;
			int iMask = TargetDevice.ProgMask;
			short[] pWord = Memory.ProgMem;

			// プログラムメモリの書き込み
			if (TargetDevice.CalibAddrs.Length > 0 && TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < 0x1000) { iSize--; }
			// iSize was reduced by one just above when the first calibration address is in program
			// space (1 to 0xFFF), so the last program word is not written.
			bool bAdvance = Advance;
			int iIncrement = 0;
			// The block size is ProgLatch words, but never fewer than 4.
			int iLatch = (TargetDevice.ProgLatch <= 4) ? 4 : TargetDevice.ProgLatch;
			for (int i = 0; i < iSize; i++) {
				if (pWord[i] != iMask) {
					if (iIncrement > 0) {
						Increment(iIncrement);
						iIncrement = 0;
					}
					// Blocks start only at latch-aligned indexes and only while i is below iSize -
					// iLatch; e.g. iSize 1024 and iLatch 8 make 1008 the last block start, and
					// words 1016 to 1023 go singly. After a block, continue skips the iIncrement
					// step, so no address steps are counted for block-written words.
					if (bAdvance && ((i % iLatch) == 0) && (i < iSize - iLatch)) {
						if (LoadProgMemory4N(pWord, i, iLatch / 4)) {
							i += iLatch - 1;
							continue;
						}
						else {
							bAdvance = false; // エラーになれば、その後はプログラムmemoryのみ通常書き込み
						}
					}
					// Single-word path: load the word, then the timed program step with the
					// program wait.
					if (LoadProgMemory(pWord[i])) {
						if (SendBeginProg(WAITTYPE.WAIT_PROG) == false) {
							PowerDown();
							return false;
						}
					}
					else {
						PowerDown();
						return false;
					}
				}
				iIncrement += 1;
			}
			PowerDown();

			int n;

			// データメモリの書き込み
			if (TargetDevice.DataSize > 0) {
				// Data memory uses the same skipping as program memory, with DataMask as the blank
				// value, the data load code and the data wait.
				PowerON();
				
				iSize = TargetDevice.DataSize;
				iMask = TargetDevice.DataMask;
				pWord = Memory.DataMem;

				iIncrement = 0;
				for (n = 0; n < iSize; n++) {
					if (pWord[n] != iMask) {
						if (iIncrement > 0) {
							Increment(iIncrement);
							iIncrement = 0;
						}
						if (SendCmd(W_SENDDATA) == false || SendCmd(P_LOAD_DATMEM) == false || SendCmd((byte)(pWord[n] & 0xFF)) == false
						    || SendCmd((byte)((pWord[n] >> 8) & 0xFF)) == false) {
							PowerDown();
							return false;
						}
						if (SendBeginProg(WAITTYPE.WAIT_DATA) == false) {
							PowerDown();
							return false;
						}
					}

					iIncrement += 1;
				}
				PowerDown();
			}
			PowerON();

			// フューズビットの書き込み
			iSize = TargetDevice.ConfDspSize;
			iMask = TargetDevice.ConfMask1;
			pWord = Memory.ConfMem;

			// IDのプログラム
			LoadConfig(TargetDevice.ProgMask);
			// Four ID words are masked with UIDMask; a word equal to UIDMask is not written, but
			// the address still advances so the next word lands at the next address.
			for (n = 0; n < 4; n++) {
				short s = (short)(pWord[n] & TargetDevice.UIDMask);
				if (s != TargetDevice.UIDMask) {
					if (LoadProgMemory(s) == false) {
						PowerDown();
						return false;
					}
					if (SendBeginProg(WAITTYPE.WAIT_CONF) == false) {
						PowerDown();
						return false;
					}
				}
				Increment();
			}

			// コンフィグビットのプログラム
			iIncrement = TargetDevice.ConfAddr1 - TargetDevice.IDAddr;
			// After the four ID steps the address is IDAddr + 4, so four fewer steps reach
			// ConfAddr1; e.g. IDAddr 0x2000 and ConfAddr1 0x2007 give Increment(3). The same
			// offset indexes ConfMem.
			Increment(iIncrement - 4);
			short c;
			if (ReadProgMemory(out c) == false) {
				PowerDown();
				return false;
			}
			// Bits inside ConfMask1 come from the buffer and all other bits keep the value just
			// read from the device.
			c = (short)((pWord[iIncrement] & TargetDevice.ConfMask1) | (c & ~TargetDevice.ConfMask1));
			if (LoadProgMemory(c) == false) {
				PowerDown();
				return false;
			}
			if (SendBeginProg(WAITTYPE.WAIT_CONF) == false) {
				PowerDown();
				return false;
			}

			// A single step reaches ConfAddr1 + 1, while the buffer index comes from ConfAddr2;
			// this word is masked with ConfMask2 and not merged with device bits.
			if (TargetDevice.ConfAddr2 > 0) {
				iIncrement = TargetDevice.ConfAddr2 - TargetDevice.IDAddr;
				Increment();
				c = (short)(pWord[iIncrement] & TargetDevice.ConfMask2);
				if (LoadProgMemory(c) == false) {
					PowerDown();
					return false;
				}
				if (SendBeginProg(WAITTYPE.WAIT_CONF) == false) {
					PowerDown();
					return false;
				}
			}
			PowerDown();
			return true;
		}
		/// <summary>
		/// Reads the device into a fresh PicMemory built for TargetDevice and compares it with
		/// Memory, returning false at the first difference.
		/// </summary>
		public bool VerifyBuffer() {
			PicMemory tMemory = new PicMemory(TargetDevice);
			if (ReadBuffer(tMemory) == false) {
				return false;
			}
			int iSize = TargetDevice.ProgSize;
			int iMask = TargetDevice.ProgMask;
			short[] pChkWord = Memory.ProgMem;
			short[] pRdWord = tMemory.ProgMem;
			// プログラム
			if (TargetDevice.CalibAddrs.Length > 0 && TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < 0x1000) {
				iSize--;
			}
			for (int n = 0; n < iSize; n++) {
				if (pChkWord[n] != pRdWord[n]) {
					return false;
				}
			}
			// データ
			if (TargetDevice.DataSize > 0) {
				iSize = TargetDevice.DataSize;
				iMask = TargetDevice.DataMask;
				pChkWord = Memory.DataMem;
				pRdWord = tMemory.DataMem;
				for (int n = 0; n < iSize; n++) {
					if (pChkWord[n] != pRdWord[n]) {
						return false;
					}
				}
			}
			// コンフィグビット
			iSize = TargetDevice.ConfDspSize;
			pChkWord = Memory.ConfMem;
			pRdWord = tMemory.ConfMem;
			// ID words are compared only under UIDMask.
			for (int n = 0; n < 4; n++) {
				if ((pRdWord[n] & TargetDevice.UIDMask) != (pChkWord[n] & TargetDevice.UIDMask)) {
					return false;
				}
			}
			// Each config word is compared under its mask, and only when its address is above
			// 0x2000.
			if (TargetDevice.ConfAddr1 > 0x2000) {
				int n = TargetDevice.ConfAddr1 - TargetDevice.IDAddr;
				if ((pRdWord[n] & TargetDevice.ConfMask1) != (pChkWord[n] & TargetDevice.ConfMask1)) {
					return false;
				}
			}
			if (TargetDevice.ConfAddr2 > 0x2000) {
				int n = TargetDevice.ConfAddr2 - TargetDevice.IDAddr;
				if ((pRdWord[n] & TargetDevice.ConfMask2) != (pChkWord[n] & TargetDevice.ConfMask2)) {
					return false;
				}
			}
			return true;
		}
		#endregion
	}
}
