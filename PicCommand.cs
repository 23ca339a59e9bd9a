/*
 * Drives a serial-attached programmer to read, erase, write and verify a target chip's program,
 * data, user-ID and configuration memory. Every byte sent through SendCmd must come back as the
 * same byte, so each command is a chain of echoed bytes that stops at the first mismatch or
 * timeout. TargetDevice supplies sizes, masks, addresses and wait values, and Memory holds the
 * image being written or compared. The public operations each power the target on with PowerON and
 * off with PowerDown around their work. Within a power cycle, LoadConfig moves into the
 * configuration area and Increment steps the address forward.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace W509CS {
	/// <summary>
	/// Bundles a device description, a serial port and a memory image; the protected helpers build
	/// the public operations, and the virtual ones can be overridden by subclasses.
	/// </summary>
	class PicCommand {
		// ---------------------------------------------------------------
		// definition of command
		// ---------------------------------------------------------------
		protected const byte W_BASE         = 0x00;
		/// <summary>
		/// A W_ code is the first byte of each writer command and sets how the bytes after it are
		/// read, e.g. W_SENDDATA is followed by a programming command and a 16-bit value sent low
		/// byte first.
		/// </summary>
		protected const byte W_SINGLE       = 0x01;
		protected const byte W_RECDAT       = 0x02;
		protected const byte W_INTERNAL     = 0x03;
		protected const byte W_SENDDATA     = 0x04;
		protected const byte W_EXTERNAL     = 0x05;
		protected const byte W_SINGLE_N     = 0x06;
		protected const byte W_RECDAT_N     = 0x07;
		protected const byte W_ADVANC_W     = 0x08;
		protected const byte W_SEND20       = 0x09;
		protected const byte W_RECV8        = 0x0a;
		protected const byte W_ADDRSET24    = 0x0b;
		protected const byte W_TABLE_R_N    = 0x0c;
		protected const byte W_WDATA_7      = 0x0d;
		protected const byte W_EP_ADDR      = 0x0e;
		protected const byte W_EP_READ_N    = 0x0f;
		protected const byte W_EP_WRITE     = 0x10;
		// ---------------------------------------------------------------
		// definition of extended command
		// ---------------------------------------------------------------
		protected const byte W_EXP_BASE     = 0xff;
		/// <summary>
		/// PowerON and PowerDown send W_BASE and then one of these codes.
		/// </summary>
		protected const byte W2_VERSION     = 0x00;
		protected const byte W2_VDDUP       = 0x01;
		protected const byte W2_VDDDN       = 0x02;
		protected const byte W2_VDDUP2      = 0x03;
		protected const byte W2_VDDDN2      = 0x04;
		protected const byte W2_CHGBPS      = 0xff;
		// ---------------------------------------------------------------
		// definition of programming command
		// ---------------------------------------------------------------
		protected const byte P_LOAD_CONFIG  = 0x00;
		/// <summary>
		/// Programming commands go to the writer as the second byte after a W_ code.
		/// </summary>
		protected const byte P_LOAD_PRGMEM  = 0x02;
		protected const byte P_LOAD_DATMEM  = 0x03;
		protected const byte P_READ_PRGMEM  = 0x04;
		protected const byte P_READ_DATMEM  = 0x05;
		protected const byte P_INC_ADDR     = 0x06;
		protected const byte P_BEGIN_PROG   = 0x08;
		protected const byte P_ERASE_PGRMEM = 0x09;
		protected const byte P_ERASE_DATMEM = 0x0b;
		protected const byte PROG_VERIFY    = 0x20;
		// ---------------------------------------------------------------
		// member variables
		// ---------------------------------------------------------------
		private bool m_bExpWriter;

		private string m_StrVer;
		/// <summary>
		/// Filled by CheckWriter with whatever ASCII bytes the writer has queued after the
		/// handshake; cleared at the start of each check.
		/// </summary>
		public string StrVer {
			get { return m_StrVer; }
			protected set { m_StrVer = value; }
		}

		private bool m_bAdvance;
		/// <summary>
		/// When true, WriteBuffer tries multi-word block writes through LoadProgMemory4N before
		/// falling back to one word at a time; both constructors set it to true.
		/// </summary>
		public bool Advance {
			get { return m_bAdvance; }
			set { m_bAdvance = value; }
		}

		private PicDevice m_Device;
		public PicDevice TargetDevice {
			get { return m_Device; }
			set { m_Device = value; }
		}

		private SerialPort m_SerialPort;
		public SerialPort Serial {
			get { return m_SerialPort; }
			set { m_SerialPort = value; }
		}

		private PicMemory m_Memory;
		/// <summary>
		/// Image written by WriteBuffer and compared by VerifyBuffer; BackupCalib creates one if it
		/// is null, while ReadBuffer and WriteBuffer return false when it is null.
		/// </summary>
		public PicMemory Memory {
			get { return m_Memory; }
			set { m_Memory = value; }
		}

		// ---------------------------------------------------------------
		// construction / destruction
		// ---------------------------------------------------------------
		public PicCommand() {
			StrVer = String.Empty;
			Advance = true;
		}

		/// <summary>
		/// The command methods dereference TargetDevice and Serial, so both must be set before use;
		/// the parameterless constructor leaves them null.
		/// </summary>
		public PicCommand( PicDevice device, SerialPort serial ) {
			TargetDevice = device;
			Serial = serial;
			StrVer = String.Empty;
			Advance = true;
		}

		// ---------------------------------------------------------------
		// implement serial functions
		// ---------------------------------------------------------------

		protected bool SendCmd( byte Cmnd ) {
			// Writes one byte and reads one back, and succeeds only if the echo matches, e.g.
			// sending 0x04 needs 0x04 in return. A failed ReadByte (such as a timeout) yields
			// false. Write sits outside the try, so exceptions from it reach the caller.
			byte[] buffer = new byte [1]; 
			buffer [0] = Cmnd;

			Serial.Write( buffer, 0, 1 );

			try {
				buffer [0] = (byte) Serial.ReadByte();
			} catch {
				return false;
			}

			if ( buffer[0] == Cmnd ) return true;
			else return false;
		}

		/// <summary>
		/// On a read failure r is set to 0 and false is returned, so callers must check the result
		/// rather than the byte.
		/// </summary>
		protected bool RecvChar( out byte r ) {
			try {
				r = (byte) Serial.ReadByte();
			} catch {
				r = 0;
				return false;
			}
			return true;
		}

		// ---------------------------------------------------------------
		// Check Writer functions
		// ---------------------------------------------------------------
		public bool CheckWriter() {
			// Two echoed W_BASE bytes form the handshake. After that, only the bytes already
			// waiting in the port are taken as the version, without waiting for more.
			m_bExpWriter = false;
			StrVer = String.Empty;

			if ( !SendCmd( W_BASE ) ) return false;
			if ( !SendCmd( W_BASE ) ) return false;

			byte[] data = new byte[32];	// ASCII version data

			try {
				// More than 32 waiting bytes makes Read throw because the buffer is too small,
				// which the catch turns into false. Zero waiting bytes leaves StrVer empty and
				// still returns true.
				int n = Serial.BytesToRead;
				Serial.Read( data, 0, n );
				// Substring trims the unused zero bytes at the end of the 32-byte buffer.
				StrVer = System.Text.Encoding.ASCII.GetString( data ).Substring( 0, n );
			} catch {
				return false;
			}
			m_bExpWriter = true;
			return true;
		}

		// ---------------------------------------------------------------
		// power control functions
		// ---------------------------------------------------------------
		protected bool PowerON() {
			// The power-up order comes from TargetDevice.PowerUp. Callers mostly ignore the
			// result.
			if ( TargetDevice.PowerUp == PWTYPE.VddBeforeVpp ) {
				if ( SendCmd( W_BASE ) && SendCmd( W2_VDDUP ) ) return true;
			} else {
				if ( SendCmd( W_BASE ) && SendCmd( W2_VDDUP2 )) return true;
			}
			return false;
		}

		protected bool PowerDown() {
			if ( TargetDevice.PowerUp == PWTYPE.VddBeforeVpp ) {
				if ( SendCmd( W_BASE ) && SendCmd( W2_VDDDN ) ) return true;
			} else {
				if ( SendCmd( W_BASE ) && SendCmd( W2_VDDDN2 ) ) return true;
			}
			return false;
		}

		// ---------------------------------------------------------------
		// confirm device
		// ---------------------------------------------------------------
		public bool DeviceCheck() {

			// An IDword of 0 disables the check, so true is returned without touching the target.
			if ( TargetDevice.IDword == 0x0000 ) return true;

			PowerON();

			// The word compared is the one six increments past the start of the configuration
			// area.
			if ( !LoadConfig( 0 ) || !Increment( 6 ) ) {
				PowerDown();
				return false;
			}

			short buffer;

			ReadProgMemory( out buffer ); // read 1st word
			PowerDown();

			// The mask clears the low five bits before comparing, e.g. a read of 0x1234 becomes
			// 0x1220. A failed read leaves buffer at 0, which cannot match the nonzero IDword
			// here.
			if ( TargetDevice.IDword != ( buffer & 0x3FE0 ) ) {
				// ID word is mismatch
				return false;
			}
			return true;
		}

		// ---------------------------------------------------------------
		// backup calibration datas. call from ChipErase
		// ---------------------------------------------------------------
		protected virtual bool BackupCalib() {
			// Each address above IDAddr is reached by restarting at the configuration area and
			// stepping by its offset. An address between 1 and IDAddr is reached by
			// Increment(address) from wherever the address counter currently is, and entries of 0
			// are skipped. Memory.CalibDatas must have at least as many slots as CalibAddrs.
			if ( TargetDevice.CalibAddrs.Length == 0 ) return false;

			if ( Memory == null ) Memory = new PicMemory( TargetDevice );

			PowerON();

			short rd;
			for ( int i = 0; i < TargetDevice.CalibAddrs.Length; i++ ) {
				if ( TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr ) {
					LoadConfig( 0 );
					Increment( TargetDevice.CalibAddrs [ i ] - TargetDevice.IDAddr );
					if ( !ReadProgMemory( out rd ) ) {
						PowerDown();
						return false;
					}
					// Bits outside the calibration mask are forced to 1, then clipped to ProgMask,
					// e.g. rd 0x0C34, mask 0x00FF, ProgMask 0x3FFF gives 0x3F34.
					Memory.CalibDatas[ i ] = (short) ( ( rd | ~TargetDevice.CalibMasks [ i ] ) & TargetDevice.ProgMask );
				} else if ( TargetDevice.CalibAddrs[i] > 0 ) {
					Increment( TargetDevice.CalibAddrs [ i ] );
					if ( !ReadProgMemory( out rd ) ) {
						PowerDown();
						return false;
					}
					Memory.CalibDatas[ i ] = (short) ( ( rd | ~TargetDevice.CalibMasks [ i ] ) & TargetDevice.ProgMask );
				}
			}
			
			PowerDown();

			return true;
		}

		// ---------------------------------------------------------------
		// restore calibration datas. call from ChipErase
		// ---------------------------------------------------------------
		protected virtual bool RestoreCalib() {
			// Writes back the values BackupCalib stored, using the same address walk.
			// Configuration-area words are timed with WAIT_CONF and program-area words with
			// WAIT_PROG.
			if ( TargetDevice.CalibAddrs.Length == 0 ) return false;

			PowerON();

			for ( int i = 0; i < TargetDevice.CalibAddrs.Length; i++ ) {
				if ( TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr ) {
					LoadConfig( 0 );
					Increment( TargetDevice.CalibAddrs [ i ] - TargetDevice.IDAddr );
					if ( !LoadProgMemory( Memory.CalibDatas[ i ] ) || !SendBeginProg( WAITTYPE.WAIT_CONF ) ) {
						PowerDown();
						return false;
					}
				} else if ( TargetDevice.CalibAddrs[i] > 0 ) {
					Increment( TargetDevice.CalibAddrs [ i ] );
					if ( !LoadProgMemory( Memory.CalibDatas[ i ] ) || !SendBeginProg( WAITTYPE.WAIT_PROG ) ) {
						PowerDown();
						return false;
					}
				}
			}

			PowerDown();

			return true;
		}

		// ---------------------------------------------------------------
		// confrim calibration datas. call from ChipErase
		// ---------------------------------------------------------------
		protected bool ConfirmCalib() {
			// Re-reads each calibration address and applies the same mask formula as BackupCalib.
			// It fails on the first value that differs from Memory.CalibDatas, powering down
			// before returning.
			if ( TargetDevice.CalibAddrs.Length == 0 ) return false;

			PowerON();

			short rd;
			for ( int i = 0; i < TargetDevice.CalibAddrs.Length; i++ ) {
				if ( TargetDevice.CalibAddrs[i] > TargetDevice.IDAddr ) {
					LoadConfig( 0 );
					Increment( TargetDevice.CalibAddrs [ i ] - TargetDevice.IDAddr );
					if ( !ReadProgMemory( out rd ) ) {
						PowerDown();
						return false;
					}
					if ( Memory.CalibDatas[ i ] != (short) ( ( rd | ~TargetDevice.CalibMasks [ i ] ) & TargetDevice.ProgMask ) ) {
						PowerDown();
						return false;
					}
				} else if ( TargetDevice.CalibAddrs[i] > 0 ) {
					Increment( TargetDevice.CalibAddrs [ i ] );
					if ( !ReadProgMemory( out rd ) ) {
						PowerDown();
						return false;
					}
					if ( Memory.CalibDatas[ i ] != (short) ( ( rd | ~TargetDevice.CalibMasks [ i ] ) & TargetDevice.ProgMask ) ) {
						PowerDown();
						return false;
					}
				}
			}
			
			PowerDown();

			return true;
		}

		/// <summary>
		/// A timed command: W_INTERNAL, the programming command, then a wait byte, each echoed.
		/// </summary>
		protected bool InternalTime( byte c, byte t ) {
			if ( SendCmd( W_INTERNAL ) && SendCmd( c ) && SendCmd( t ) ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Like InternalTime but carries two command bytes before the wait byte.
		/// </summary>
		protected bool ExternalTime( byte c1, byte c2, byte t ) {
			if ( SendCmd( W_EXTERNAL ) && SendCmd( c1 ) && SendCmd( c2 ) && SendCmd( t ) ) {
				return true;
			}
			return false;
		}

		protected bool Increment() {
			if ( SendCmd( W_SINGLE ) && SendCmd( P_INC_ADDR ) ) return true;
			return false;
		}

		/// <summary>
		/// The count goes out as 16 bits, low byte first, e.g. 300 sends 0x2C then 0x01; bits above
		/// 16 are dropped. A count of 1 uses the shorter single-step form.
		/// </summary>
		protected bool Increment( int n ) {
			if ( n == 1 ) return Increment();

			if ( SendCmd( W_SINGLE_N ) &&
				SendCmd( P_INC_ADDR ) && 
				SendCmd( (byte) ( n & 0x00ff ) ) && 
				SendCmd( (byte) ( ( n >> 8 ) & 0x00ff ) ) ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends one programming command with no data or timing.
		/// </summary>
		protected bool Setup( byte c ) {
			if ( SendCmd( W_SINGLE ) && SendCmd( c ) ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// The value n is sent with the configuration command. Callers pass 0, 16383 or ProgMask.
		/// </summary>
		protected bool LoadConfig( short n ) {
			if ( SendCmd( W_SENDDATA ) && 
				 SendCmd( P_LOAD_CONFIG ) && 
				 SendCmd( (byte) ( n & 0x00ff ) ) && 
				 SendCmd( (byte) ( ( n >> 8 ) & 0x00ff ) ) ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// The reply is two bytes, low first, e.g. 0x34 then 0x12 gives 0x1234. The cast to short
		/// wraps when the high byte is 0x80 or more.
		/// </summary>
		protected bool ReadProgMemory( out short r ) {
			r = 0;
			byte b1, b2;

			if ( SendCmd( W_RECDAT ) && 
				 SendCmd( P_READ_PRGMEM ) && RecvChar( out b1 ) && RecvChar( out b2 ) ) {
				r = (short) ( ( b1 & 0x00ff ) + ( b2 * 256 ) );
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only loads the word; callers follow it with SendBeginProg to time the write.
		/// </summary>
		protected bool LoadProgMemory( short d ) {
			if ( SendCmd( W_SENDDATA ) &&
				 SendCmd( P_LOAD_PRGMEM ) &&
				 SendCmd( (byte) ( d & 0x00ff ) ) &&
				 SendCmd( (byte) ( ( d >> 8 ) & 0x00ff ) ) ) {
				return true;
			}
			return false;
		}
		// ---------------------------------------------------------------
		// for Advance Write function
		// ---------------------------------------------------------------
		protected bool AdvanceWrite4( short[] p, int iOffset, byte latchmask ) {
			// After an echoed W_ADVANC_W, a 13-byte frame goes out: command, two ProgType-specific
			// bytes, the ProgWait byte truncated to 8 bits, the latch mask, then four words low
			// byte first. The writer answers with one byte, and success requires that byte to
			// equal the frame's byte sum modulo 256, e.g. a sum of 0x3A7 needs 0xA7.
			if ( SendCmd( W_ADVANC_W ) ) {
				int i = 5;
				byte[] buffer = new byte [13];
				switch ( TargetDevice.ProgType ) {
				case PGTYPE.Internal08:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x08;
					buffer [2] = 0x00;
					break;
				case PGTYPE.Internal18:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x18;
					buffer [2] = 0x00;
					break;
				case PGTYPE.External08:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x08;
					buffer [2] = 0x0E;
					break;
				case PGTYPE.External18:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x18;
					buffer [2] = 0x17;
					break;
				case PGTYPE.External18A:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x18;
					buffer [2] = 0x0A;
					break;
				default:
					return false;
				}

				buffer [3] = (byte) TargetDevice.ProgWait;
				buffer [4] = latchmask;

				byte rc;
				for ( int n=0; n<4; n++ ) {
					// Reads p[iOffset] through p[iOffset+3], so the array must reach that far.
					buffer [ i++ ] = (byte) ( p[ iOffset + n ] & 0x00ff );
					buffer [ i++ ] = (byte) ( ( p[ iOffset + n ] >> 8 ) & 0x00ff );
				}
				Serial.Write( buffer, 0, 13 );
				RecvChar( out rc );
				i = 0;
				for ( int n=0; n<13; n++ ) {
					i = i + buffer[n];
				}
				i = i - rc;
				if ( ( i & 0x00ff ) == 0 ) return true;

			}
			return false;
		}

		/// <summary>
		/// Sends N four-word frames, stopping at the first failure. With ProgLatch up to 4 every
		/// frame carries ProgLatch-1 (4 gives 3). Above 4, the frame that opens each latch block
		/// carries 0xff and the others 0x03, e.g. ProgLatch 32 with N 8 gives 0xff then seven 0x03
		/// frames.
		/// </summary>
		protected bool LoadProgMemory4N( short[] p, int iOffset, int N ) {
			// ProgLatch : 4, 8, 32, 64
			
			byte latch = (byte) ( TargetDevice.ProgLatch - 1 );

			for ( int n=0; n<N; n++ ) {
				if ( TargetDevice.ProgLatch > 4 ) {
					if ( ( n * 4 ) % TargetDevice.ProgLatch == 0 ) latch = 0xff;
					else latch = 0x03;
				}
				if ( !AdvanceWrite4( p, iOffset+n*4, latch ) ) return false;
			}
			return true;
		}

		/// <summary>
		/// Sends eight words as two AdvanceWrite4-style frames. The latch byte is 0xff then 0x03
		/// when ProgLatch is 8, otherwise ProgLatch-1 in both. External18A falls to the default and
		/// returns false.
		/// </summary>
		protected bool LoadProgMemory8( short[] p, int iOffset ) {
			if ( SendCmd( W_ADVANC_W ) ) {
				int i = 5;
				byte[] buffer = new byte [13];
				switch ( TargetDevice.ProgType ) {
				case PGTYPE.Internal08:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x08;
					buffer [2] = 0x00;
					break;
				case PGTYPE.Internal18:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x18;
					buffer [2] = 0x00;
					break;
				case PGTYPE.External08:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x08;
					buffer [2] = 0x0E;
					break;
				case PGTYPE.External18:
					buffer [0] = P_LOAD_PRGMEM;
					buffer [1] = 0x18;
					buffer [2] = 0x17;
					break;
				default:
					return false;
				}

				buffer [3] = (byte) TargetDevice.ProgWait;
				if ( TargetDevice.ProgLatch == 8 ) buffer[4] = 0xff;
				else buffer[4] = (byte) (TargetDevice.ProgLatch - 1);

				byte rc;
				for ( int n=0; n<4; n++ ) {
					buffer [ i++ ] = (byte) ( p[ iOffset + n ] & 0x00ff );
					buffer [ i++ ] = (byte) ( ( p[ iOffset + n ] >> 8 ) & 0x00ff );
				}
				Serial.Write( buffer, 0, 13 );
				RecvChar( out rc );
				i = 0;
				for ( int n=0; n<13; n++ ) {
					i = i + buffer[n];
				}
				i = i - rc;
				if ( ( i & 0x00ff ) != 0 ) return false;

				// The second frame reuses header bytes 0 to 3 of the first and replaces only the
				// latch byte and the four words.
				if ( SendCmd( W_ADVANC_W ) ) {
					if ( TargetDevice.ProgLatch == 8 ) buffer[4] = 0x03;
					else buffer[4] = (byte) (TargetDevice.ProgLatch - 1);

					i = 5;
					for ( int n=4; n<8; n++ ) {
						buffer [ i++ ] = (byte) ( p[ iOffset + n ] & 0x00ff );
						buffer [ i++ ] = (byte) ( ( p[ iOffset + n ] >> 8 ) & 0x00ff );
					}
					Serial.Write( buffer, 0, 13 );
					RecvChar( out rc );
					i = 0;
					for ( int n=0; n<13; n++ ) {
						i = i + buffer[n];
					}
					i = i - rc;
					if ( ( i & 0x00ff ) != 0 ) return false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same two-byte, low-first reply as ReadProgMemory, but for data memory.
		/// </summary>
		protected bool ReadDataMemory( out short r ) {

			byte b1, b2;

			if ( SendCmd( W_RECDAT ) && 
				 SendCmd( P_READ_DATMEM ) && RecvChar( out b1 ) && RecvChar( out b2 ) ) {
				r = (short) ( ( b1 & 0x00ff ) + ( b2 * 256 ) );
				return true;
			} else {
				r = 0;
				return false;
			}
		}

		// ---------------------------------------------------------------
		// erase device
		// ---------------------------------------------------------------
		// F509, F5x9 series
		protected bool BulkeraseF509() {
			// The erase routines expect the target to be powered already; ChipErase turns power on
			// before calling them.
			return InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait );
		}

		// F675, F629 series
		protected bool BulkeraseF675() {
			// Moves into the configuration area first, then erases program memory and data memory.
			if ( LoadConfig( 0 ) && 
				 InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait ) &&
				 InternalTime( P_ERASE_DATMEM, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// F683 series
		protected bool BulkeraseF683() {
			// Erases program memory, then erases program and data memory again after entering the
			// configuration area.
			if ( InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait ) &&
				 LoadConfig( 0 ) &&
				 InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait ) &&
				 InternalTime( P_ERASE_DATMEM, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// F84 series
		protected bool BulkeraseF84() {
			// Raw command values 0x01, 0x07 and 24 are sent as they stand, in this order, between
			// the configuration load and the timed steps.
			if ( LoadConfig( 16383 ) && Increment( 7 ) &&
				 Setup( 0x01 ) && Setup( 0x07 ) &&
				 InternalTime( P_BEGIN_PROG, (byte) TargetDevice.EraseWait ) && 
				 Setup( 0x01 ) && Setup( 0x07 ) &&
				 Setup( P_ERASE_DATMEM ) &&
				 InternalTime( 24, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// F88, F87, F648A series
		protected bool BulkeraseF648A() {
			// Enters the configuration area with 16383, then erases program memory and data
			// memory.
			if ( LoadConfig( 16383 ) &&
				 InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait ) &&
				 InternalTime( P_ERASE_DATMEM, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// 16F88 series
		protected bool ChiperaseF88() {
			// A single timed command 31 after entering the configuration area.
			if ( LoadConfig( 16383 ) && InternalTime( 31, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// 16F77 series
		protected bool ChiperaseF77() {
			// Only program memory is erased, after entering the configuration area.
			if ( LoadConfig( 16383 ) && InternalTime( P_ERASE_PGRMEM, (byte) TargetDevice.EraseWait ) ) return true;
			return false;
		}

		// --------------
		public virtual bool ChipErase() {
			// A device with no calibration entries fails here before anything is erased. When the
			// first entry is nonzero, calibration is backed up before erasing, and BackupCalib
			// powers the target on and off itself.
			if ( TargetDevice.CalibAddrs.Length > 0 ) {
				if ( TargetDevice.CalibAddrs[0] != 0 )
					if ( !BackupCalib() ) return false;
			} else return false;

			PowerON();

			bool bRes = false;
			// An EraseType not listed leaves bRes false, but the target is still powered on and
			// off.
			switch ( TargetDevice.EraseType ) {
			case ESTYPE.BulkEraseF509:
				bRes = BulkeraseF509();
				break;
			case ESTYPE.BulkEraseF675:
				bRes = BulkeraseF675();
				break;
			case ESTYPE.BulkEraseF683:
				bRes = BulkeraseF683();
				break;
			case ESTYPE.BulkEraseF84:
				bRes = BulkeraseF84();
				break;
			case ESTYPE.BulkEraseF648A:
				bRes = BulkeraseF648A();
				break;
			case ESTYPE.ChipEraseF88:
				bRes = ChiperaseF88();
				break;
			case ESTYPE.ChipEraseF77:
				bRes = ChiperaseF77();
				break;
			}
			PowerDown();

			// restore calibration datas
			if ( TargetDevice.CalBackUp && TargetDevice.CalibAddrs.Length > 0 ) {
				if ( TargetDevice.CalibAddrs[0] != 0 ) bRes = bRes && RestoreCalib();
			} else {
				bRes = bRes && ConfirmCalib();
			}
			return bRes;
		}

		// ---------------------------------------------------------------
		// read all memory datas
		// ---------------------------------------------------------------
		public virtual bool ReadBuffer( PicMemory a_memory ) {
			// Requires the Memory property to be set even when filling a different image, as
			// VerifyBuffer does.
			if ( Memory == null ) return false;

			PowerON();

			int n = TargetDevice.ProgSize;
			int m = TargetDevice.ProgMask;
			short[] dst = a_memory.ProgMem;
			short buffer;


			// One bulk request asks for ProgSize words, which arrive as low/high byte pairs and
			// are each masked with ProgMask.
			if ( !( SendCmd( W_RECDAT_N ) && SendCmd( P_READ_PRGMEM ) && 
					SendCmd( (byte) ( n & 0x00ff ) ) && 
					SendCmd( (byte) ( ( n >> 8 ) & 0x00ff ) ) ) ) {
				PowerDown();
				return false;
			}
			
			byte b1, b2;
			for ( int i = 0; i < n; i++ ) {
				if ( RecvChar( out b1 ) && RecvChar( out b2 ) ) {
					dst[i] = (short) ( ( b2 * 256 + ( b1 & 0x00ff ) ) & m );
				} else {
					PowerDown();
					return false;
				}
			}
			// After the last word no further byte may arrive; success requires this read to time
			// out.
			if ( RecvChar( out b1 ) ) {
				PowerDown();
				return false;
			}

			// read data memory
			if ( TargetDevice.DataSize > 0 ) {
				n = TargetDevice.DataSize;
				m = TargetDevice.DataMask;
				dst = a_memory.DataMem;
				for ( int i = 0; i < n; i++ ) {
					if ( !ReadDataMemory( out buffer ) ) {
						PowerDown();
						return false;
					}
					dst[i] = (short) ( buffer & m );
					Increment();
				}
			}

			// read config memory
			n = TargetDevice.ConfDspSize;
			m = TargetDevice.ProgMask;
			dst = a_memory.ConfMem;
			// ConfDspSize consecutive words from the start of the configuration area go into
			// ConfMem, masked with ProgMask.
			if ( !LoadConfig( 0 ) ) {
				PowerDown();
				return false;
			}
			for ( int i = 0; i < n; i++ ) {
				if ( !ReadProgMemory( out buffer ) ) {
					PowerDown();
					return false;
				}
				dst[i] = (short) ( buffer & m );
				Increment();
			}
			PowerDown();
			return true;
		}

		public bool ReadBuffer() {
			return ReadBuffer( Memory );
		}

		/// <summary>
		/// The wait value is chosen by kind and truncated to a byte, e.g. 300 becomes 44. The
		/// begin-program command is then chosen by ProgType, and an unlisted type returns false.
		/// </summary>
		protected bool SendBeginProg( WAITTYPE eWait ) {
			int w;
			switch ( eWait ) {
			case WAITTYPE.WAIT_PROG:
				w = TargetDevice.ProgWait;
				break;
			case WAITTYPE.WAIT_DATA:
				w = TargetDevice.ProgWaitD;
				break;
			case WAITTYPE.WAIT_CONF:
				w = TargetDevice.ProgWaitC;
				break;
			default:
				return false;
			}

			bool bRes = false;
			switch ( TargetDevice.ProgType ) {
			case PGTYPE.Internal08:
				bRes = InternalTime( P_BEGIN_PROG, (byte) w );
				break;
			case PGTYPE.Internal18:
				bRes = InternalTime( 24, (byte) w );
				break;
			case PGTYPE.External08:
				bRes = ExternalTime( P_BEGIN_PROG, 14, (byte) w );
				break;
			case PGTYPE.External18:
				bRes = ExternalTime( 24, 23, (byte) w );
				break;
			case PGTYPE.External18A:
				bRes = ExternalTime( 24, 10, (byte) w );
				break;
			}

			return bRes;
		}

		/// <summary>
		/// Writes in three phases, each with its own power cycle: program memory, data memory, then
		/// user-ID and configuration words.
		/// </summary>
		public virtual bool WriteBuffer() {
			if ( Memory == null ) return false;

			PowerON();

			int n = TargetDevice.ProgSize;
			int m = TargetDevice.ProgMask;
			// When the first calibration address lies between 0 and IDAddr, n drops by one below,
			// so the final program word is never written.
			short[] src = Memory.ProgMem;

			// skip calibration address
			if ( TargetDevice.CalibAddrs.Length > 0 )
				if ( TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < TargetDevice.IDAddr )
					n--;

			bool bNoSend = Advance;	// valid advance write
			int bCount = 0;		// count for blank address

			// Block size is 4 for latches of 4 or less, otherwise ProgLatch; LoadProgMemory4N gets
			// latchlmt/4 frames, e.g. 32 gives 8.
			int latchlmt = TargetDevice.ProgLatch <= 4 ? 4 : TargetDevice.ProgLatch;
			// Words equal to ProgMask count as blank and are skipped. bCount grows on every step,
			// and the pending steps are sent with Increment only before the next written word. For
			// example, after writing word 1, blanks at 2 and 3 make Increment(3) before word 4.
			for ( int i=0; i<n; ) {
				if ( src[i] != m ) {
					if ( bCount > 0 ) {
						Increment( bCount );
						bCount = 0;
					}
					// A block starts only at a latch-aligned, nonblank word and never covers the
					// last block, e.g. n 1023 and latchlmt 8 allow blocks up to 1008. After a
					// block, i jumps ahead without touching bCount. One failed block disables
					// blocks for the rest of the write, and that word is written singly.
					if ( bNoSend && ( i % latchlmt ) == 0 && i < ( n - latchlmt ) ) {
						if ( LoadProgMemory4N( src, i, latchlmt / 4 ) ) {
							i += latchlmt;
							continue;
						}
						bNoSend = false;
					}
					if ( LoadProgMemory( src[i] ) ) {
						if ( !SendBeginProg( WAITTYPE.WAIT_PROG ) ) {
							PowerDown();
							return false;
						}
					} else {
						PowerDown();
						return false;
					}
				}
				i++;
				bCount++;
			}
			PowerDown();

			// store data memory
			
			if ( TargetDevice.DataSize > 0 ) {
				PowerON();
				n = TargetDevice.DataSize;
				m = TargetDevice.DataMask;
				src = Memory.DataMem;
				bCount = 0;
				// Uses the same lazy address stepping as the program loop, with DataMask marking
				// blank words and WAIT_DATA timing.
				for ( int i=0; i<n; i++ ) {
					if ( src[i] != m ) {
						if ( bCount > 0 ) {
							Increment( bCount );
							bCount = 0;
						}
						if ( !(
								 SendCmd( W_SENDDATA ) && 
								 SendCmd( P_LOAD_DATMEM ) && 
								 SendCmd( (byte) ( src[ i ] & 0x00ff ) ) && 
								 SendCmd( (byte) ( ( src[ i ] >> 8 ) & 0x00ff ) ) ) ) {
							PowerDown();
							return false;
						}
						if ( !SendBeginProg( WAITTYPE.WAIT_DATA ) ) {
							PowerDown();
							return false;
						}
					}
					bCount++;
				}
				PowerDown();
			}

			// store config memory
			// write user data
			System.Threading.Thread.Sleep( 10 );

			// A 10 ms pause comes before this final power cycle.
			PowerON();

			n = TargetDevice.ConfDspSize;
			src = Memory.ConfMem;

			// The first four ConfMem words are user IDs. One whose UIDMask bits are all set is
			// skipped, but the address still steps past it.
			LoadConfig( TargetDevice.ProgMask );
			// write user data ( 4 words )
			for ( int i = 0; i < 4; i ++ ) {
				short rw = (short) ( src[i] & TargetDevice.UIDMask );
				if ( rw != TargetDevice.UIDMask ) {
					if ( !LoadProgMemory( rw ) ) {
						PowerDown();
						return false;
					}
					if ( !SendBeginProg( WAITTYPE.WAIT_CONF ) ) {
						PowerDown();
						return false;
					}
				}
				Increment();
			}

			// write config data
			int j = TargetDevice.ConfAddr[0] - TargetDevice.IDAddr;
			// j is the first configuration word's offset from IDAddr. Four steps have already been
			// taken, e.g. ConfAddr[0] 0x2007 with IDAddr 0x2000 gives j 7 and Increment(3).
			Increment( ( j - 4 ) );
			// Treats the entries as consecutive addresses from ConfAddr[0]. Each current word is
			// read and then merged, with masked bits taken from the image and the rest kept from
			// the device.
			for ( int i = 0; i < TargetDevice.ConfAddr.Length; i++ ) {
				short rw;
				if ( !ReadProgMemory( out rw ) ) {
					PowerDown();
					return false;
				}
				
				// e.g. image 0x0024, device 0x3FFF and mask 0x00FF give 0x3F24.
				rw = (short) ( ( src[j] & TargetDevice.ConfMask[i] ) |
					( rw & ~TargetDevice.ConfMask[i] ) );
				if ( !LoadProgMemory( rw ) ) {
					PowerDown();
					return false;
				}
				if ( !SendBeginProg( WAITTYPE.WAIT_CONF ) ) {
					PowerDown();
					return false;
				}
				Increment();
				j++;
			}

			PowerDown();
			return true;
		}

		// ---------------------------------------------------------------
		// compare writedata
		// ---------------------------------------------------------------
		//
		// return : -1 : error else status
		//
		public int VerifyBuffer() {

			// Reads the target into a fresh image and compares it with Memory, returning -1 if the
			// read fails. Otherwise it ORs bits for differences: 1 for program, 2 for data, 4 for
			// user ID and 8 for configuration, e.g. 5 means program and ID differ.
			int n, m;
			short[] mem, buf;
			PicMemory new_memory = new PicMemory( TargetDevice );

			if ( !ReadBuffer( new_memory ) ) return -1;

			int status = 0;

			// check program memory area
			n = TargetDevice.ProgSize;
			m = TargetDevice.ProgMask;
			mem = Memory.ProgMem;
			buf = new_memory.ProgMem;

			// Leaves out the same final program word that WriteBuffer skips.
			if ( TargetDevice.CalibAddrs.Length > 0 )
				if ( TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < TargetDevice.IDAddr )
					n--;

			for ( int i = 0; i < n; i++ ) {
				if ( mem[i] != buf[i] ) {
					status |= 1;
				}
			}

			// check data memory area
			if ( TargetDevice.DataSize > 0 ) {
				n = TargetDevice.DataSize;
				m = TargetDevice.DataMask;
				mem = Memory.DataMem;
				buf = new_memory.DataMem;
				for ( int i = 0; i < n; i++ ) {
					if ( mem[i] != buf[i] ) {
						status |= 2;
					}
				}
			}

			// check ID area
			n = TargetDevice.ConfDspSize;
			mem = Memory.ConfMem;
			buf = new_memory.ConfMem;
			for ( int i = 0; i < 4; i++ ) {
				if ( ( buf[i] & TargetDevice.UIDMask ) != ( mem[i] & TargetDevice.UIDMask ) ) {
					status |= 4;
				}
			}

            // check config memory
            for ( int i = 0; i < TargetDevice.ConfAddr.Length; i++ ) {
                // Only entries above 8192 are compared, each at index address minus IDAddr, e.g.
                // 0x2007 with IDAddr 0x2000 is index 7.
                if ( TargetDevice.ConfAddr[i] > 8192 ) {
                    int WdA = TargetDevice.ConfAddr[i] - TargetDevice.IDAddr;
                    
                    if ( ( buf[ WdA ] & TargetDevice.ConfMask[i] ) != ( mem[ WdA ] & TargetDevice.ConfMask[i] ) ) {
                        status |= 8;    // write unsuccessful
                    }
                }
            }
				return status;
		}
	}
}
