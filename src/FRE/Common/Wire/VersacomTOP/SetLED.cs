/*
 * Switches one LED of the device on or off. Execute opens the port, runs InitSequence, checks
 * support, sends one 8-byte request and validates the one-byte reply, then calls Finish without
 * restart and closes the port. Any exception is logged and Execute returns false.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
 
namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public class SetLED : Command
    {
        public SetLED(SerialPort comPort, List<int> lstPasswords) 
            : base(comPort, lstPasswords, null)
        {
        }

        public bool Execute(ELED led, bool bOn)
        {
            bool bSuccess = false;
            bool bInitSuccess = false;
            try
            {
                OpenComPort();
                InitSequence(out bInitSuccess);
                CheckFeature();
                bSuccess = Set(led, bOn);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("\r\n" + ex.Message + "\r\n");
            }
            finally
            {
                if (bInitSuccess)
                    Finish(false);
                CloseComPort();
            }
            return bSuccess;
        }

        private void CheckFeature()
        {
            // EK793 and EK794 pass without the processor check. Every other type must report an
            // AC60 processor, or UnsupportedFeature is thrown.
            if (FREType == EFREDevice.EK793 || FREType == EFREDevice.EK794)
                return;

            if (!IsAC60Processor())
            {
                LastError = EFREError.UnsupportedFeature;
                throw new Exception("PushButtonIdle Error: Code=" + LastError);
            }
        }

        private bool Set(ELED led, bool bOn)
        {
            byte[] baResponse;
            byte[] baSetMsg = GetMsg_SetLED(led, bOn);
            write(baSetMsg);
            // Waits with a timeout argument of 200 for a single-byte acknowledgement.
            read(out baResponse, 1, 200);
            return CheckMsg(baResponse);
        }

        private byte[] GetMsg_SetLED(ELED led, bool bOn)
        {
            // The frame is 'X', the LED id, 1 for on or 0 for off, zero padding, and in byte 7 a
            // checksum over bytes 0 to 6.
            byte[] ba = new byte[8] { (byte)'X', 0, 0, 0, 0, 0, 0, 0 };
            ba[1] = (byte)led;
            ba[2] = bOn ? (byte)1 : (byte)0;
            ba[7] = CFRE_Checksum.calc(ba, 7);
            return ba;
        }
    }
}
