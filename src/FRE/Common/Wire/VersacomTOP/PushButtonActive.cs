/*
 * Asks a device on a serial port whether its push-button test is active. Execute opens the port,
 * runs the init sequence and checks the device type. It then sends one 8-byte request and reads a
 * one-byte reply. Finish runs only if the init sequence reported a start, and the port is closed
 * in every case, so any exception becomes a false return.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using Brivetec.FRE.Common;
using Brivetec.FRE.Common.Wire.VersacomTOP;
namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public class PushButtonActive : Command
    {
        public PushButtonActive(SerialPort comPort, List<int> lstPasswords)
            : base(comPort, lstPasswords, null)
        {
        }
        /// <summary>
        /// Returns true only when the whole exchange completed; bPressed holds the reply check and
        /// stays false on any failure.
        /// </summary>
        public bool Execute(out bool bPressed)
        {
            bool bRetVal=false;
            bool bStarted=false;
            bPressed = false;
            try
            {
                OpenComPort();
                InitSequence(out bStarted);
                CheckFeature();
                bPressed = PushButtonTestActive();
                bRetVal = true;
            }
            catch (Exception e)
            {
                bRetVal = false;
                Debug.WriteLine("\r\n" + e.Message + "\r\n");
            } 
            finally
            {
                if(bStarted)
                    Finish(false);
                CloseComPort();
            }
            return bRetVal;
        }
        private void CheckFeature()
        {
            // EK793 and EK794 skip the processor check; every other device type must report an
            // AC60 processor or the feature is refused.
            if (FREType == EFREDevice.EK793 || FREType == EFREDevice.EK794)
                return;
            if (IsAC60Processor() == false)
            {
                LastError = EFREError.UnsupportedFeature;
                throw new Exception("PushButtonActive Error: Code=" + LastError);
            }
        }
        private bool PushButtonTestActive()
        {
            byte[] recData;

            byte[] msg = GetMsg_PushButtonTestActive();

            write(msg);
            read(out recData, 1, 200);
            return CheckMsg(recData);
        }
        //_________________________________________________________________________
        // 
        //             Message - Handling
        //_________________________________________________________________________
        private byte[] GetMsg_PushButtonTestActive()
        {
            // Bytes 1 to 6 stay zero, so the trailing 'd' also equals the byte sum of bytes 0 to
            // 6, the same value CFRE_Checksum.calc would give.
            byte[] msg = new byte[8];

            msg[0] = (byte)'d';
            msg[7] = (byte)'d';

            return msg;
        }
    }
}
