/*
 * Declares the internal enums shared by this namespace, for erase styles, wait kinds, PIC device
 * families, programming modes, power-up order and command-line operations, plus a delegate that
 * takes one log string.
 */
namespace W509CS
{
    internal enum ESTYPE
    {
        BulkEraseF509,
        BulkEraseF675,
        BulkEraseF683,
        BulkEraseF84,
        BulkEraseF648A,
        ChipEraseF88,
        ChipEraseF77,
    }

    internal enum WAITTYPE
    {
        WAIT_PROG,
        WAIT_DATA,
        WAIT_CONF,
    }

    internal enum PICFAMILY
    {
        PICBaseLineFamily,
        PIC16Family,
        PIC16EnhFamily,
        PIC18Family,
        PIC24Family,
        dsPICFamily,
    }

    internal enum PGTYPE
    {
        Internal08,
        Internal18,
        External08,
        External18,
        External18A,
    }

    /// <summary>
    /// The two members name which supply is raised first: Vdd before Vpp, or Vpp before Vdd.
    /// </summary>
    internal enum PWTYPE
    {
        VddBeforeVpp,
        VppBeforeVdd
    }

    internal delegate void DelegLog(string strLog);

    internal enum OptCommand
    {
        Read,
        Save,
        Verify,
        Erase,
        BlankCheck,
        DumpMemory
    }
}
