/*
 * Asks the device to write its default parameters. Execute opens the port, runs InitSequence,
 * checks support, sends one 8-byte request and checks the one-byte reply. Finish receives the
 * restart flag given to the constructor. Errors are logged and Execute returns false.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public class WriteDefaultParams : Command
    {
        /// <summary>
        /// Passed to Finish after a successful InitSequence, even when the write itself fails.
        /// </summary>
        private bool m_bRestart;

        public WriteDefaultParams(SerialPort comPort, List<int> lstPasswords, bool _bRestart)
            : base(comPort, lstPasswords, null)
        {
            m_bRestart = _bRestart;
        }

        public bool Execute()
        {
            bool bSuccess = false;
            bool bInitSuccess = false;
            try
            {
                OpenComPort();
                InitSequence(out bInitSuccess);
                CheckFeature();
                bSuccess = WriteParams();
            }
            catch (Exception ex)
            {
                bSuccess = false;
                Debug.WriteLine("\r\n" + ex.Message + "\r\n");
            }
            finally
            {
                if (bInitSuccess)
                    Finish(m_bRestart);
                CloseComPort();
            }
            return bSuccess;
        }

        private void CheckFeature()
        {
            if (FREType == EFREDevice.EK793 || FREType == EFREDevice.EK794)
                return;

            if (!IsAC60Processor())
            {
                LastError = EFREError.UnsupportedFeature;
                throw new Exception("WriteDefaultParams Error: Code=" + LastError);
            }
        }

        private bool WriteParams()
        {
            byte[] baResponse;
            byte[] baSetMsg = GetMsg_WriteDefaultParams();
            write(baSetMsg);
            // Allows a timeout argument of 2000 for the reply, ten times the wait used by SetLED.
            read(out baResponse, 1, 2000);
            return CheckMsg(baResponse);
        }

        private byte[] GetMsg_WriteDefaultParams()
        {
            // The frame is 'Y' in byte 0 and byte 7 with zeros between. Byte 7 is this fixed
            // value, not a CFRE_Checksum result.
            byte[] ba = new byte[8] { (byte)'Y', 0, 0, 0, 0, 0, 0, (byte)'Y' };
            return ba;
        }
    }
}
