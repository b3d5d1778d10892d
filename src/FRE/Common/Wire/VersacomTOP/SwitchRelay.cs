/*
 * Sets one relay of a unit to position A or B over a serial port. Execute opens the port, runs the
 * init sequence and chooses the AC60 or AB32 frame by asking the processor type. Both frames carry
 * the position, the relay id and a fixed 3, with a checksum in the last byte, and differ only in
 * the command byte. One reply byte is read with a timeout value of 200 and then checked.
 * Exceptions are logged and give false; the session is finished only if opened, and the port is
 * always closed.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Collections.Generic;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    // --------------------------------------
    public enum ERelayID
    {
        /// <summary>
        /// RELAY_0 is 0x00, while relays 1 to 6 are single bits 0x01 to 0x20; the value is sent as
        /// byte 2 of the frame.
        /// </summary>
        RELAY_0 = 0x00,
        RELAY_1 = 0x01,
        RELAY_2 = 0x02,
        RELAY_3 = 0x04,
        RELAY_4 = 0x08,
        RELAY_5 = 0x10,
        RELAY_6 = 0x20,
    }

    // --------------------------------------
    public enum ERelayPosition
    {
        A = 0x00,
        B = 0x01,
    }

    public class SwitchRelay : Command
    {
        public SwitchRelay (SerialPort comPort, List<int> lstPasswords) : base (comPort, lstPasswords, null) { }

        #region Execute

        //===========================================================================
        public bool Execute (ERelayID id, ERelayPosition pos)
        {
            bool bOk = false;
            bool bOpenSession = false;
            try
            {
                OpenComPort ();
                InitSequence (out bOpenSession);

                if (IsAC60Processor ())
                    bOk = SwitchRelay_AC60 (id, pos);
                else
                    bOk = SwitchRelay_AB32 (id, pos);

            }
            catch (Exception ex) { Debug.WriteLine ("\r\n" + ex.Message + "\r\n"); }
            finally
            {
                if (bOpenSession)
                    Finish (false);

                CloseComPort ();
            }

            return bOk;
        }
        #endregion

        #region SwitchRelay_AB32
        //===========================================================================
        private bool SwitchRelay_AB32 (ERelayID id, ERelayPosition pos)
        {
            const int CMD_SIZE = 1;

            byte[] msg;
            byte[] receiveBytes;
            msg = GetMsg_Relay_AB32 (id, pos);
            write (msg);
            read (out receiveBytes, CMD_SIZE, 200);

            return CheckMsg (receiveBytes);
        }
        #endregion

        #region SwitchRelay_AC60
        //===========================================================================
        private bool SwitchRelay_AC60 (ERelayID id, ERelayPosition pos)
        {
            const int CMD_SIZE = 1;

            byte[] msg;
            byte[] receiveBytes;
            msg = GetMsg_Relay_AC60 (id, pos);
            write (msg);
            read (out receiveBytes, CMD_SIZE, 200);

            return CheckMsg (receiveBytes);
        }
        #endregion


        // ----------------------------------------------------------------
        #region GetMsg_Relay_AB32
        //===========================================================================
        private byte[] GetMsg_Relay_AB32 (ERelayID id, ERelayPosition pos)
        {
            byte[] msg = new byte[ 8 ];
            msg[ 0 ] = 0x4E;
            msg[ 1 ] = (byte) pos;
            msg[ 2 ] = (byte) id;
            msg[ 3 ] = 3;
            // calc gets the frame and the count 7, so bytes 0 to 6 feed the checksum, which fills
            // byte 7. Any byte changed after this line would no longer match it.
            msg[ 7 ] = CFRE_Checksum.calc ( msg, 7 );

            return msg;
        }
        #endregion

        #region GetMsg_Relay_AC60
        //===========================================================================
        private byte[] GetMsg_Relay_AC60 (ERelayID id, ERelayPosition pos)
        {
            byte[] msg = new byte[ 8 ];
            // AC60 frames use command byte 0x02 instead of 0x4E; the rest of the layout matches
            // the AB32 frame.
            msg[ 0 ] = 0x02;
            msg[ 1 ] = (byte) pos;
            msg[ 2 ] = (byte) id;
            msg[ 3 ] = 3;
            msg[ 7 ] = CFRE_Checksum.calc ( msg, 7 );

            return msg;
        }
        #endregion
    }
}
