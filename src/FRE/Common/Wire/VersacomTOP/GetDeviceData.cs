/*
 * Reads the device data record from a unit over a serial port. Execute opens the port and runs the
 * init sequence. It then picks the reply layout from FirmwareVersion, sends an 8-byte request and
 * passes a reply that starts with 0x48 to DeviceData.Init. The session is finished only when the
 * init sequence reported one open, and the port is closed in every case. Any exception is written
 * to debug output and gives false.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Collections.Generic;


namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    /// <summary>
    ///  Versacom-DeviceData
    /// </summary>
    public class GetDeviceData : Command
    {
        public GetDeviceData (SerialPort comPort, List<int> lstPasswords) : base ( comPort, lstPasswords, null )
        {
            Data = new DeviceData ();
        }

        #region Execute

        //===========================================================================
        public bool Execute (out DeviceData deviceData)
        {
            deviceData = null;
            bool bOk = false;
            bool bOpenSession = false;
            try
            {
                OpenComPort ();
                InitSequence (out bOpenSession);

                // Firmware versions above 2 send the longer reply of 0x24 (36) bytes instead of
                // 0x1E (30).
                NewFirmware = FirmwareVersion > 2;

                bOk = DeviceData ();
                // deviceData is handed out even when the check failed, so callers must test the
                // return value; after an earlier exception it stays null.
                deviceData = Data;

                Data.Dump ();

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

        #region private-fields
        DeviceData Data;
        bool NewFirmware;
        #endregion private-fields

        #region Functions

        #region DeviceData
        //===========================================================================
        private bool DeviceData ()
        {
            byte[] msg;
            byte[] receiveBytes;
            msg = GetMessage ();
            write (msg);
            readIndefinite (out receiveBytes, NewFirmware ? 0x24 : 0x1E, TIMEOUT); // 36byte
            return CheckMessage (receiveBytes);
        }
        #endregion

        // ---------------------------------------------------------------------
        #region GetMessage
        //===========================================================================
        private byte[] GetMessage ()
        {
            // The request frame is 8 bytes with the same command byte first and last and zeros
            // between.
            byte[] msg = new byte[ 8 ];
            msg[ 0 ] = 0x4D;
            msg[ 7 ] = 0x4D;

            return msg;
        }
        #endregion

        // --------------------------------------------------------------
        #region CheckMessage
        //===========================================================================
        private bool CheckMessage (byte[] ba)
        {
            // Only the leading byte is checked before the whole buffer is parsed.
            if (ba[ 0 ] != 0x48)
                return false;

            // Parsing depends on NewFirmware, which Execute must set first; the device type is
            // then copied from the command, not from the reply.
            Data.Init (ba, NewFirmware);

            // Copy the type
            Data.DeviceType = FREType;

            return true;
        }
        #endregion

        #endregion Functions
    }
}
