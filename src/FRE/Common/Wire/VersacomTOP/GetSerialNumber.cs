/*
 * Reads a 24-bit serial number from a unit over a serial port. Execute opens the port and runs the
 * init sequence, then CheckFeature throws for devices that are neither EK793 nor EK794 and lack an
 * AC60 processor; the catch turns this into false. The 8-byte 0x57 request expects a 10-byte reply
 * whose header must match a per-device pair of codes, and bytes 6 to 8 then form the number. The
 * session is finished only if one was opened, and the port is always closed.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Collections.Generic;


namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    /// <summary>
    ///  Versacom-SerialNumber
    /// </summary>
    public class GetSerialNumber : Command
    {
        public GetSerialNumber (SerialPort comPort, List<int> lstPasswords) : base (comPort, lstPasswords, null) { }

        #region Execute
        //===========================================================================
        public bool Execute (out uint iNumber)
        {
            iNumber = 0;
            bool bOk = false;
            bool bOpenSession = false;
            try
            {
                OpenComPort ();
                InitSequence (out bOpenSession);

                CheckFeature ();

                bOk = SerialNumber (out iNumber);

                Debug.WriteLine ("FREVersacom SerialNumber=" + iNumber.ToString ("00000000"));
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

        #region CheckFeature
        //===========================================================================
        private void CheckFeature ()
        {
            // EK793 and EK794 skip the processor check; every other type must report an AC60
            // processor.
            if ((FREType == EFREDevice.EK793) || (FREType == EFREDevice.EK794))
                return;

            // AC60 ist korrekt?
            if (!IsAC60Processor ())
            {
                LastError = EFREError.UnsupportedFeature;
                // Execute catches this exception, so the caller sees only false, with LastError
                // left as UnsupportedFeature.
                throw new Exception ("PushButtonActive Error: Code=" + LastError);
            }
        }
        #endregion
        // --------------------------------------------------------------
        #region SerialNumber
        //===========================================================================
        private bool SerialNumber (out uint iNumber)
        {
            const int CMD_SIZE = 10;

            byte[] msg;
            byte[] receiveBytes;
            msg = GetMessage ();
            write (msg);
            readIndefinite (out receiveBytes, CMD_SIZE, TIMEOUT);

            return CheckMessage (receiveBytes, out iNumber);
        }
        #endregion

        // ---------------------------------------------------------------------
        #region GetMessage
        //===========================================================================
        private byte[] GetMessage ()
        {
            byte[] msg = new byte[8];
            msg[0] = 0x57;
            msg[7] = 0x57;

            return msg;
        }
        #endregion

        // --------------------------------------------------------------
        #region CheckMessage
        //===========================================================================
        private bool CheckMessage (byte[] ba, out uint iNumber)
        {
            iNumber = 0;
            byte iGP32Code = 0;
            byte iAC60Code = 0;
            // Only EK793 and EK794A set expected header codes; any other type keeps both at zero,
            // so its reply passes only if it starts 0x57, 0x00, 0x00.
            if (FREType == EFREDevice.EK793)
            {
                iGP32Code = 0x03;
                iAC60Code = 0x19;
            }
            else if (FREType == EFREDevice.EK794A)
            {
                iGP32Code = 0x03;
                iAC60Code = 0x1A;
            }
            if ((ba[0] != 0x57) || (ba[1] != iGP32Code) || (ba[2] != iAC60Code))
                return false;

            uint i1, i2, i3;
            // The number is assembled big-endian: bytes 6, 7, 8 = 0x01, 0x02, 0x03 give 0x010203 =
            // 66051. Bytes 3 to 5 and byte 9 are ignored.
            i1 = ((uint) ba[6]) << 16;
            i2 = ((uint) ba[7]) << 8;
            i3 = ba[8];
            iNumber = i1 + i2 + i3;

            return true;
        }
        #endregion
    }
}
