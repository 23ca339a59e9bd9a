using System.IO.Ports;

namespace W509CS {
	// baseline family ( PIC10F, PIC12F5xx, PIC16F5x ): no Load Configuration command.
	// at power-up the counter is on the configuration word, one increment takes it to address 0.
	class PicCommandBL : PicCommand {
		// ---------------------------------------------------------------
		// construction / destruction
		// ---------------------------------------------------------------
		public PicCommandBL( PicDevice device, SerialPort serial ) : base( device, serial ) {
		}

		// ---------------------------------------------------------------
		// backup calibration datas. call from ChipErase
		// ---------------------------------------------------------------
		protected override bool BackupCalib() {
			// Devices without calibration words report failure here, so callers get false rather
			// than an empty backup.
			if ( TargetDevice.CalibAddrs.Length == 0 ) return false;

			if ( Memory == null ) Memory = new PicMemory( TargetDevice );

			short rd;
			// Each word gets its own power cycle because power-up parks the counter on the
			// configuration word, and the counter is only ever moved forward here.
			for ( int i = 0; i < TargetDevice.CalibAddrs.Length; i++ ) {
				PowerON();
				// One increment reaches address 0, so address A needs A + 1 increments; a
				// calibration word at 0x1FF takes 0x200.
				Increment( TargetDevice.CalibAddrs [ i ] + 1 );
				if ( !ReadProgMemory( out rd ) ) {
					PowerDown();
					return false;
				}
				// Bits outside the calibration mask are forced to 1 and the result is cut to the
				// word width, e.g. rd 0x0C25, mask 0x0FF, ProgMask 0xFFF gives 0xF25.
				Memory.CalibDatas[ i ] = (short) ( ( rd | ~TargetDevice.CalibMasks [ i ] ) & TargetDevice.ProgMask );
				PowerDown();
			}
			return true;
		}

		// ---------------------------------------------------------------
		// restore calibration datas. call from ChipErase
		// ---------------------------------------------------------------
		protected override bool RestoreCalib() {
			if ( TargetDevice.CalibAddrs.Length == 0 ) return false;

			for ( int i = 0; i < TargetDevice.CalibAddrs.Length; i++ ) {
				PowerON();
				// Same counter arithmetic as in BackupCalib: A + 1 increments from the
				// configuration word.
				Increment( TargetDevice.CalibAddrs [ i ] + 1 );
				if ( !LoadProgMemory( Memory.CalibDatas[ i ] ) || !SendBeginProg( WAITTYPE.WAIT_PROG ) ) {
					PowerDown();
					return false;
				}
				PowerDown();
			}
			return true;
		}

		// ---------------------------------------------------------------
		// read all memory datas
		// ---------------------------------------------------------------
		public override bool ReadBuffer( PicMemory a_memory ) {
			if ( Memory == null ) return false;

			PowerON();

			int n = TargetDevice.ProgSize;
			int m = TargetDevice.ProgMask;
			// The configuration word goes into the last ConfMem slot; the words read after program
			// memory fill the slots before it.
			short[] dst = a_memory.ConfMem;
			short buffer;

			// read config word, then go to address 0
			if ( !ReadProgMemory( out buffer ) || !Increment() ) {
				PowerDown();
				return false;
			}
			dst[ dst.Length - 1 ] = (short) ( buffer & m );

			// read program memory
			if ( !( SendCmd( W_RECDAT_N ) && SendCmd( P_READ_PRGMEM ) && 
					SendCmd( (byte) ( n & 0x00ff ) ) && 
					SendCmd( (byte) ( ( n >> 8 ) & 0x00ff ) ) ) ) {
				PowerDown();
				return false;
			}

			// The bulk read above sends the word count low byte first, and each word comes back
			// low byte then high byte; b1 0x3C, b2 0x0A gives 0x0A3C before masking.
			byte b1, b2;
			dst = a_memory.ProgMem;
			for ( int i = 0; i < n; i++ ) {
				if ( RecvChar( out b1 ) && RecvChar( out b2 ) ) {
					dst[i] = (short) ( ( b2 * 256 + ( b1 & 0x00ff ) ) & m );
				} else {
					PowerDown();
					return false;
				}
			}

			// read user IDs and backup calibration word, they follow program memory
			n = TargetDevice.ConfDspSize - 1;
			// ConfDspSize counts the configuration slot, which was filled first, so one fewer word
			// is read here.
			dst = a_memory.ConfMem;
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

		public override bool WriteBuffer() {
			if ( Memory == null ) return false;

			PowerON();
			// From the configuration word one increment reaches address 0.
			Increment();

			// n drops by one below when the first calibration address lies between 0 and IDAddr,
			// so the last program word is never written.
			int n = TargetDevice.ProgSize;
			int m = TargetDevice.ProgMask;
			short[] src = Memory.ProgMem;

			// skip calibration address
			if ( TargetDevice.CalibAddrs.Length > 0 )
				if ( TargetDevice.CalibAddrs[0] > 0 && TargetDevice.CalibAddrs[0] < TargetDevice.IDAddr )
					n--;

			// bCount is the number of increments still owed to reach address i; programming does
			// not move the counter, so it is 1 right after a written word and grows across blank
			// words.
			int bCount = 0;		// count for blank address
			for ( int i = 0; i < n; i++ ) {
				// A word equal to ProgMask is the erased value and is left unprogrammed.
				if ( src[i] != m ) {
					if ( bCount > 0 ) {
						Increment( bCount );
						bCount = 0;
					}
					if ( !LoadProgMemory( src[i] ) || !SendBeginProg( WAITTYPE.WAIT_PROG ) ) {
						PowerDown();
						return false;
					}
				}
				bCount++;
			}

			// write user data ( 4 words ), not the backup calibration word after them
			src = Memory.ConfMem;
			// After the loop the counter sits at n - bCount, so this lands on IDAddr; e.g. n 511,
			// last written word at 509 gives bCount 2, and 512 - 511 + 2 = 3 increments from 509.
			Increment( TargetDevice.IDAddr - n + bCount );
			for ( int i = 0; i < 4; i++ ) {
				short rw = (short) ( src[i] & TargetDevice.UIDMask );
				// An ID word equal to UIDMask after masking counts as blank and is skipped, but
				// the counter still advances past it.
				if ( rw != TargetDevice.UIDMask ) {
					if ( !LoadProgMemory( rw ) || !SendBeginProg( WAITTYPE.WAIT_CONF ) ) {
						PowerDown();
						return false;
					}
				}
				Increment();
			}
			// Power is cycled so the counter returns to the configuration word.
			PowerDown();

			// write config data, the counter is back on it after power-up
			PowerON();
			short cw;
			if ( !ReadProgMemory( out cw ) ) {
				PowerDown();
				return false;
			}
			// Only bits inside ConfMask[0] come from the buffer; all other bits keep what the chip
			// already holds.
			cw = (short) ( ( src[ src.Length - 1 ] & TargetDevice.ConfMask[0] ) |
				( cw & ~TargetDevice.ConfMask[0] ) );
			if ( !LoadProgMemory( cw ) || !SendBeginProg( WAITTYPE.WAIT_CONF ) ) {
				PowerDown();
				return false;
			}
			PowerDown();
			return true;
		}
	}
}
