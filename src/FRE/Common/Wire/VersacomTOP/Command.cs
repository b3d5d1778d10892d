/*
 * Talks to a field device over a serial port with a byte-level request/reply protocol. Command
 * owns the port I/O and the handshake that every operation runs first: Start() identifies the
 * device from one reply byte, then Security() tries the stored passwords until one is accepted.
 * Subclasses such as ReadTime, SetTime and PushButtonIdle each run the sequence open port,
 * InitSequence, their own request, Finish (only if the handshake succeeded), close port.
 * CFREVersacom is the facade that sets up the port and password list and builds a new command
 * object per call. EEPManager groups bytes into numbered EEPBlock objects.
 */
using System;
using System.IO.Ports;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public class Command
    {
        /// <summary>
        /// Reply timeout in milliseconds, used for the handshake and Finish replies; some
        /// single-byte acknowledgements pass 200 instead.
        /// </summary>
        internal const int TIMEOUT = 1000;

        /// <summary>
        /// Progress callback; CFREVersacom subscribes UpdateStatus to it, which forwards
        /// percentages to a BackgroundWorker.
        /// </summary>
        public UpdateProgress UpdateProgress;

        private int _FirmwareVersion;
        public int FirmwareVersion { get => _FirmwareVersion; set => _FirmwareVersion = value; }

        private EEPSize _EEPROMSizeDevice;
        public EEPSize EEPROMSizeDevice { get => _EEPROMSizeDevice; set => _EEPROMSizeDevice = value; }

        private EFREDevice _FREType;
        public EFREDevice FREType { get => _FREType; set => _FREType = value; }

        private SerialPort _ComPort;
        internal SerialPort ComPort { get => _ComPort; set => _ComPort = value; }

        /// <summary>
        /// The reference passed to the constructor is stored, not copied, so changes made here,
        /// such as the default entry the constructor adds, appear in the caller's list.
        /// </summary>
        private System.Collections.Generic.List<int> _Passwords;
        internal System.Collections.Generic.List<int> Passwords { get => _Passwords; set => _Passwords = value; }

        /// <summary>
        /// When null, Start() accepts any device type that CheckMsg_Start recognises; every
        /// subclass shown here passes null.
        /// </summary>
        private System.Collections.Generic.List<EFREDevice> _DevicesSupported;
        internal System.Collections.Generic.List<EFREDevice> DevicesSupported { get => _DevicesSupported; set => _DevicesSupported = value; }

        /// <summary>
        /// Set by the handshake and command steps; InitSequence and CheckFeature put its name into
        /// the exceptions they throw.
        /// </summary>
        private EFREError _LastError;
        public EFREError LastError { get => _LastError; set => _LastError = value; }

        /// <summary>
        /// Error codes as the device sends them in a reply byte; CheckMsg_Error casts a reply byte
        /// to this enum only after Enum.IsDefined confirms it, and GetFREError maps it to
        /// EFREError.
        /// </summary>
        private enum EReplyError
        {
            NoOrUnknown = 0,
            RS232_Timeout = 0x31,
            Checksum = 0x32,
            DataTransfer = 0x33,
            EEPROMAccess = 0x36,
            WrongPassword = 0x37,
        }


        /// <summary>
        /// lstPasswords must not be null, because its Count is read straight away.
        /// </summary>
        public Command(SerialPort comPort, System.Collections.Generic.List<int> lstPasswords, System.Collections.Generic.List<EFREDevice> lstDevicesSupported)
        {
            ComPort = comPort;
            Passwords = lstPasswords;
            DevicesSupported = lstDevicesSupported;

            // Ensures InitSequence runs at least one Start/Security round; with an empty list it
            // would go straight to NoValidPasswords.
            if (Passwords.Count == 0)
            {
                Passwords.Add(0);
            }

            FREType = EFREDevice.None;
            LastError = EFREError.NoError;
        }

        /// <summary>
        /// Throws, and sets LastError, if the port name is empty or the port is already open.
        /// Because of this, two commands cannot share an open port, and each Execute closes it in
        /// its finally block.
        /// </summary>
        public void OpenComPort()
        {
            if (string.IsNullOrEmpty(ComPort.PortName) == true)
            {
                LastError = EFREError.ComPortNotAvailable;
                throw new Exception("FREVersacom COMPORT Open Error: Empty ComPort Name");
            }

            if (ComPort.IsOpen == false)
            {
                ComPort.Open();
                // Drops any bytes received before this session so they are not read as part of the
                // first reply.
                ComPort.DiscardInBuffer();
                System.Diagnostics.Debug.WriteLine("\r\nFREVersacom COMPORT Opened\r\n");
            }
            else
            {
                LastError = EFREError.ComPortOpen;
                throw new Exception("FREVersacom COMPORT Open Error: Port already open.");
            }
        }

        public void CloseComPort()
        {
            if (ComPort.IsOpen == true)
            {
                ComPort.Close();
                System.Diagnostics.Debug.WriteLine("\r\nFREVersacom COMPORT Closed\r\n");
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("\r\nFREVersacom COMPORT Close Error: Port not open.\r\n");
            }
        }

        // Sendet Testmeldung auf dem COMPORT
        public void write(byte[] msg)
        {
            // Stale input is cleared before every request so that the following read sees only the
            // reply to this message.
            ComPort.DiscardInBuffer();
            ComPort.Write(msg, 0, msg.Length);
            string writebin = BitConverter.ToString(msg, 0, msg.Length);
            System.Diagnostics.Debug.WriteLine("\r\nWRITE_BIN: " + writebin);

        }


        /// <summary>
        /// Strict read: a timeout before len bytes arrive is rethrown, with response still set to
        /// the partly filled buffer.
        /// </summary>
        public void read(out byte[] response, int len, int timeOut)
        {
            int lenResponse = 0;
            readResponse(out response, out lenResponse, len, timeOut, false);
        }

        // Liest Test von COMPORT
        public void readIndefinite(out byte[] response, int lenMax, int timeOut)
        {
            int lenResponse = 0;
            readResponse(out response, out lenResponse, lenMax, timeOut, true);
        }

        /// <summary>
        /// Tolerant read: a timeout just ends the read; lenResponse gives the number of bytes
        /// actually received, and the rest of the buffer stays zero.
        /// </summary>
        public void readIndefinite(out byte[] response, out int lenResponse, int lenMax, int timeOut)
        {
            readResponse(out response, out lenResponse, lenMax, timeOut, true);
        }

        /// <summary>
        /// Always allocates exactly len bytes, so callers can index up to len-1 without a bounds
        /// check even after a short reply; unreceived bytes read as zero.
        /// </summary>
        private void readResponse(out byte[] response, out int lenResponse, int len, int timeOut, bool bIndefinite)
        {
            byte[] rv = new byte[len];

            ComPort.ReadTimeout = timeOut;
            lenResponse = 0;

            try
            {
                int iOffset = 0;
                int iLen = 0;

                // SerialPort.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full. ReadTimeout applies to each Read call, so the total
                // wait can be longer than timeOut.
                while (iOffset < len)
                {
                    iLen = ComPort.Read(rv, iOffset, len - iOffset);
                    iOffset += iLen;
                    lenResponse = iOffset;
                    System.Diagnostics.Debug.WriteLine("read:" + iLen + " iOffset=" + iOffset);
                }

                string readbin = BitConverter.ToString(rv, 0, iOffset);
                System.Diagnostics.Debug.WriteLine("READ_BIN: " + readbin);
            }
            catch (TimeoutException e)
            {
                // In indefinite mode the timeout is the normal end of a reply that is shorter than
                // lenMax, so it is logged and the partial buffer is returned.
                if (bIndefinite)
                {
                    System.Diagnostics.Debug.WriteLine("FREVersacom ReadIndefinite TimeOutException timeout=" + timeOut);
                }
                else
                {
                    response = rv;
                    throw e;
                }
            }

            response = rv;
        }

        /// <summary>
        /// Handshake that all commands need before any other request. For each password it sends
        /// Start again and then Security. Only a wrong-password result moves on to the next
        /// password; any other failure stops the loop. bStarted is true only after a password was
        /// accepted, and callers use it to decide whether to send Finish.
        /// </summary>
        public void InitSequence(out bool bStarted)
        {
            bool bSecured = false;
            bool bErrorOccurred = false;
            bStarted = false;

            // Passwörter durchprobieren, bis Erfolg oder Security-Error
            foreach (int iPassword in Passwords)
            {
                // Start failing (no reply, unknown or unsupported device) ends the attempt at
                // once; LastError already holds the reason.
                if (Start() == false)
                {
                    bErrorOccurred = true;
                    break;
                }

                // Security returns false only for EFREError.Password. Any other outcome, success
                // or another error, ends the loop here.
                if (Security(iPassword) == true) // Prozedur beenden,wenn Security versucht wurde
                {
                    if (LastError == EFREError.NoError)
                    {
                        bSecured = true;
                        bStarted = true;
                    }
                    else
                        bErrorOccurred = true;

                    break;
                }
            }

            // Reached when every password was rejected: the loop ran to the end with neither
            // success nor another error.
            if (!bSecured && !bErrorOccurred)
            {
                LastError = EFREError.NoValidPasswords;
                bErrorOccurred = true;
            }

            if (bErrorOccurred == true)
                throw new Exception("Security Error: Code=" + LastError.ToString());

        }

        /// <summary>
        /// Any reply code without a case here, including NoOrUnknown, maps to EFREError.Unknown.
        /// </summary>
        private EFREError GetFREError(EReplyError replyError)
        {
            EFREError err = EFREError.Unknown;

            switch (replyError)
            {
                case EReplyError.RS232_Timeout:
                    err = EFREError.RS232_Timeout;
                    break;

                case EReplyError.Checksum:
                    err = EFREError.Checksum;
                    break;

                case EReplyError.DataTransfer:
                    err = EFREError.DataTransfer;
                    break;

                case EReplyError.EEPROMAccess:
                    err = EFREError.EEPROMAccess;
                    break;

                case EReplyError.WrongPassword:
                    err = EFREError.Password;
                    break;
            }

            return err;
        }

        /// <summary>
        /// Turns the size byte from the security reply into EEPSize. The accepted bytes 1, 2, 8 and
        /// 32 match the check in CheckMsg_Security. Any other value, including the 0 that Security
        /// passes after a failed check, falls to the default case and gives SIZE_16K.
        /// </summary>
        private EEPSize GetEEPSize(int iSize)
        {
            EEPSize size;

            switch (iSize)
            {
                case 1:
                    size = EEPSize.SIZE_8K;
                    break;

                default:
                case 2:
                    size = EEPSize.SIZE_16K;
                    break;

                case 8:
                    size = EEPSize.SIZE_64K;
                    break;

                case 32:
                    size = EEPSize.SIZE_256K;
                    break;
            }

            return size;
        }

        /// <summary>
        /// Lists the device types that use the AC60 message set, for example in PushButtonIdle;
        /// FREType must first have been set by Start().
        /// </summary>
        public bool IsAC60Processor()
        {
            return FREType == EFREDevice.EK793A || FREType == EFREDevice.EK794A_EEG || FREType == EFREDevice.EK893A_EEG || FREType == EFREDevice.EK593A ||
                 FREType == EFREDevice.EK794A || FREType == EFREDevice.EK893A || FREType == EFREDevice.EK417_Testsystem_AC60;
        }

        /// <summary>
        /// Sends the one-byte start request and reads a one-byte reply whose value identifies the
        /// device type. Returns false with LastError set when there is no reply, the type is
        /// unknown, or the type is missing from a non-null DevicesSupported list.
        /// </summary>
        public bool Start()
        {
            bool bOk = false;
            byte[] response;
            EFREDevice device = EFREDevice.None;

            byte[] msg_start = GetMsg_Start();

            try
            {
                write(msg_start);
                // Strict read, so a device that stays silent raises TimeoutException and is
                // reported as NoDeviceCommunication rather than as a bad reply.
                read(out response, 1, TIMEOUT);
            }
            catch (TimeoutException) // lt. Spezifikation für die Erkennung der Versacom Seriennummer ertmals Start ohne Antwort ok.
            {
                LastError = EFREError.NoDeviceCommunication;
                return false;
            }

            // Lesen
            bOk = CheckMsg_Start(response, out device);
            // FREType is stored even when the device is rejected below, so callers can see what
            // answered.
            FREType = device;

            if (FREType == EFREDevice.None)
            {
                LastError = EFREError.UnknownDevice;
            }
            else
            {
                // A null list disables the filter; only a non-null list that lacks the type makes
                // the device unsupported.
                if (DevicesSupported != null && DevicesSupported.Contains(FREType) == false)
                {
                    LastError = EFREError.UnsupportedDevice;
                    bOk = false;
                }
            }

            return bOk;
        }

        /// <summary>
        /// Sends one password and parses the reply into LastError, FirmwareVersion and
        /// EEPROMSizeDevice. Returns false only when the device rejected the password; every other
        /// outcome returns true, and the caller checks LastError.
        /// </summary>
        private bool Security(int iPassword)
        {
            bool b = true;
            byte[] response = null;
            byte[] msg_security = GetMsg_Security(iPassword);
            int iFWVersion = 0, iEEPROMSize = 0;

            write(msg_security);
            // The reply is read in tolerant mode into a five-byte buffer, so short error replies
            // are still parsed; bytes that never arrived read as zero.
            readIndefinite(out response, 5, TIMEOUT);
            LastError = CheckMsg_Security(response, out iFWVersion, out iEEPROMSize);
            FirmwareVersion = iFWVersion;
            // Runs even when the check failed: the outputs are then 0, so the size falls back to
            // the default SIZE_16K.
            EEPROMSizeDevice = GetEEPSize(iEEPROMSize);

            System.Diagnostics.Debug.WriteLine("Check Security LastError=" + LastError);
            // The "HF" checksum reply is turned into WrongPassword by CheckMsg_Error and into
            // EFREError.Password by GetFREError, so it also makes InitSequence try the next
            // password.
            if (LastError == EFREError.Password)
                b = false;

            return b;

        }

        /// <summary>
        /// Ends the session, either with the restart message or the plain finish message, and
        /// reports whether the one-byte acknowledgement matched. A read error is only logged. After
        /// a timeout, response holds the zero-filled buffer the strict read left behind, so
        /// CheckMsg returns false.
        /// </summary>
        public bool Finish(bool bRestart)
        {
            byte[] response = new byte[1];
            byte[] msg2;

            if (bRestart == true)
                msg2 = GetMsg_Restart();
            else
                msg2 = GetMsg_Finish();

            write(msg2);

            try
            {
                read(out response, 1, TIMEOUT);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("\r\nFREVersacom Finish exception: " + e.Message + "\r\n");
            }
            return CheckMsg(response);
        }

        /// <summary>
        /// Positive acknowledgement test on the first reply byte; ba must have at least one
        /// element.
        /// </summary>
        public bool CheckMsg(byte[] ba)
        {
            return ba[0] == 0x49;
        }

        private byte[] GetMsg_Start()
        {
            byte[] b = new byte[1];
            b[0] = 0x53;
            return b;
        }

        /// <summary>
        /// A reply byte counts as a device only if it is a defined EFREDevice value; otherwise
        /// FREDevice stays None and the method returns false.
        /// </summary>
        private bool CheckMsg_Start(byte[] ba, out EFREDevice FREDevice)
        {
            bool b = false;

            FREDevice = EFREDevice.None;
            if (System.Enum.IsDefined(typeof(EFREDevice), (int)ba[0]) == true)
            {
                FREDevice = (EFREDevice)ba[0];
                b = true;
            }
            System.Diagnostics.Debug.WriteLine("CheckMsg_Start FREDevice=" + FREDevice);
            return b;
        }

        /// <summary>
        /// Builds the eight-byte security request: the password as a 24-bit big-endian value in
        /// bytes 0 to 2, the constant 0x02 in byte 3, zeros in bytes 4 to 6, and a checksum in byte
        /// 7.
        /// </summary>
        private byte[] GetMsg_Security(int iPassword)
        {
            byte[] b = new byte[8];
            // Only the low 24 bits of the password are sent; for example 0x123456 gives bytes
            // 0x12, 0x34, 0x56.
            b[0] = (byte)(iPassword >> 16);
            b[1] = (byte)(iPassword >> 8);
            b[2] = (byte)(iPassword);
            b[3] = 0x02;
            // The checksum is computed by CFRE_Checksum.calc over the first seven bytes and stored
            // in the last byte.
            b[7] = CFRE_Checksum.calc(b, 7);
            return b;
        }

        /// <summary>
        /// Parses a reply of the form 'H', 'V', firmware version, EEPROM size byte. Error replies
        /// are checked first; the outputs are left at 0 unless the whole reply is valid.
        /// </summary>
        private EFREError CheckMsg_Security(byte[] ba, out int iFWVersion, out int iEEPROMSize)
        {
            iFWVersion = 0;
            iEEPROMSize = 0;

            if (ba == null)
                return EFREError.Security;


            EReplyError eReplyError = CheckMsg_Error(ba);

            if (eReplyError != EReplyError.NoOrUnknown)
            {
                System.Diagnostics.Debug.WriteLine("CheckMsg_Security Error=" + eReplyError);
                return GetFREError(eReplyError);
            }

            // A reply that is neither a known error nor starts with "HV" is treated as a general
            // security failure.
            if (ba[0] != 'H' || ba[1] != 'V')
            {
                System.Diagnostics.Debug.WriteLine("CheckMsg_Security ErrorH=" + ba[0] + " ErrorV=" + ba[1]);
                return EFREError.Security;
            }

            // Only the four size bytes that GetEEPSize maps explicitly are accepted; for example
            // 0x08 later becomes SIZE_64K.
            if (ba[3] != 0x01 && ba[3] != 0x02 && ba[3] != 0x08 && ba[3] != 0x20)
            {
                System.Diagnostics.Debug.WriteLine("CheckMsg_Security ErrorSize =" + ba[3]);
                return EFREError.EEPromSize;
            }

            iFWVersion = ba[2];
            iEEPROMSize = ba[3];
            System.Diagnostics.Debug.WriteLine("CheckMsg_Security FWVersion=" + iFWVersion + " EEPROMSize=" + iEEPROMSize);
            return EFREError.NoError;
        }

        /// <summary>
        /// Recognises two error reply forms: a code byte followed by 0x00, or 'H', 'F', code byte.
        /// Codes that are not defined in EReplyError give NoOrUnknown, which means no error.
        /// </summary>
        private EReplyError CheckMsg_Error(byte[] ba)
        {
            EReplyError eReplyError = EReplyError.NoOrUnknown;

            // Meldung H 0x00
            if (ba[0] != 'H' && ba[1] == 0x00)
            {
                // First form: a first byte other than 'H' is the code itself, but only when the
                // second byte is 0x00.
                if (Enum.IsDefined(typeof(EReplyError), (int)ba[0]))
                {
                    eReplyError = (EReplyError)ba[0];
                }
            }

            // Meldung HF x
            if (ba[0] == 'H' && ba[1] == 'F')
            {
                // Second form: after "HF" the code is in the third byte.
                if (Enum.IsDefined(typeof(EReplyError), (int)ba[2]))
                {
                    eReplyError = (EReplyError)ba[2];
                    // In the "HF" form a checksum code is taken to mean that the password was
                    // rejected, so the caller moves on to the next password.
                    if (eReplyError == EReplyError.Checksum)
                        eReplyError = EReplyError.WrongPassword;
                }
            }

            System.Diagnostics.Debug.WriteLine("CheckMsg_Error error=" + eReplyError);
            return eReplyError;
        }

        /// <summary>
        /// Restart and finish requests are eight bytes with the same command byte at both ends and
        /// zeros between.
        /// </summary>
        private byte[] GetMsg_Restart()
        {
            byte[] b = new byte[8];
            b[0] = 0x43;
            b[7] = 0x43;
            return b;
        }

        private byte[] GetMsg_Finish()
        {
            byte[] b = new byte[8];
            b[0] = 0x42;
            b[7] = 0x42;
            return b;
        }

    }

    /// <summary>
    /// Reads the device clock and returns it as a DateTime, together with a German status text in
    /// fehler.
    /// </summary>
    public class ReadTime : Command
    {
        public ReadTime(SerialPort comPort, System.Collections.Generic.List<int> lstPasswords)
            : base(comPort, lstPasswords, null)
        {
        }

        /// <summary>
        /// Returns true only when a clock reply was parsed and its weekday matches the decoded
        /// date. Any exception, from the port or from the handshake, is logged and gives false,
        /// with date and fehler left at their initial values.
        /// </summary>
        public bool Execute(out DateTime date, out string fehler)
        {
            // Initial values of the out parameters, returned unchanged if anything fails before
            // ReadTimeFRE sets them.
            date = new DateTime(2014, 10, 26, 10, 30, 50);
            fehler = "Start Zeit lesen";
            bool b = false;
            bool bStarted = false;

            try
            {
                OpenComPort();
                InitSequence(out bStarted);
                b = ReadTimeFRE(out date, out fehler);
                System.Diagnostics.Debug.WriteLine("FREVersacom SerialNumber=" + date.ToString("00000000"));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("\r\n" + e.Message + "\r\n");
            }
            finally
            {
                // Finish is sent only after a successful handshake; the port is closed in every
                // case.
                if (bStarted == true)
                    Finish(false);
                CloseComPort();
              
            }

            return b;
        }

        /// <summary>
        /// Sends the clock request and reads up to 15 bytes in tolerant mode, so a short reply
        /// still reaches CheckMessage with zero padding.
        /// </summary>
        private bool ReadTimeFRE(out DateTime date, out string fehler)
        {
            byte[] response;


            byte[] msg_time = GetMessage();

            write(msg_time);
            // The buffer is always 15 bytes, so CheckMessage can index bytes 1 to 7 without a
            // length check.
            readIndefinite(out response, 15, TIMEOUT);


            return CheckMessage(response, out date, out fehler);
        }

        private byte[] GetMessage()
        {
            byte[] b = new byte[8];
            b[0] = 0x47;
            b[7] = 0x47;
            return b;
        }


        /// <summary>
        /// Decodes the clock reply: bytes 1 and 2 are minutes of the day (big-endian), the low six
        /// bits of byte 3 are seconds, byte 4 is the weekday, bytes 5 and 6 are the day of the year
        /// (big-endian), and byte 7 is the year offset from 2000.
        /// </summary>
        private bool CheckMessage(byte[] ba, out DateTime date, out string fehler)
        {
            byte[] data = new byte[2];
            date = new DateTime(2020, 12, 12, 12, 12, 12);

            if (ba[0] == 'H')
            {
                // The day of the year is assembled big-endian; for example bytes 0x00, 0x2D give
                // 45, which Monat_Monatstag turns into month 2, day 14.
                int i = ba[6];

                i |= ba[5] << 8;
                Monat_Monatstag(data, i, ba[7]);
                System.Diagnostics.Debug.WriteLine("Jahr:" + ba[7] + "\n");
                int iYear = ba[7] + 2000;
                int j = ba[2];
                j |= ba[1] << 8;
                // Minutes of the day become hours and minutes; for example 0x026C = 620 gives
                // 10:20. Values that do not form a valid date make the DateTime constructor throw,
                // which ReadTime.Execute catches.
                date = new DateTime(iYear, data[1], data[0], j / 60, j % 60, ba[3] & 0x3f);

                int iWoTag = 0;
                // The device counts the weekday from Monday = 0 to Sunday = 6; this maps it to
                // .NET DayOfWeek (Sunday = 0). It is the reverse of the encoding in
                // SetTime.GetMsg_SetTime.
                if (ba[4] == 6)
                    iWoTag = 0;
                else
                    iWoTag = ba[4] + 1;
                System.Diagnostics.Debug.WriteLine("Wochentag:" + iWoTag + "  " + date.DayOfWeek);

                // The weekday is used as a consistency check: on a mismatch the decoded date is
                // still returned, but with false and an error text.
                if (iWoTag == (int)date.DayOfWeek)
                {
                    fehler = "OK";
                    return true;
                }
                else
                {
                    fehler = "Falscher Wochentag";
                    return false;
                }
            }
            else
            {
                fehler = "Kein 'H'";
                return false;
            }
        }

        /// <summary>
        /// Turns a 1-based day of the year into month (data[1]) and day (data[0]). It subtracts
        /// month lengths until the remainder is zero or less; tag keeps the value from before the
        /// last subtraction. February counts as 29 days and drops to 28 when jahr % 4 is not zero.
        /// Example: day 45 in year 21 leaves 14 after January, then 14 - 29 + 1 = -14, giving month
        /// 2, day 14.
        /// </summary>
        private void Monat_Monatstag(byte[] data, int jahrtag, byte jahr)
        {
            ushort[] monatstage = { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            byte tag = 0;
            byte monat = 1;

            // monat is still the month that made the remainder zero or less when the loop breaks,
            // so it is the result directly.
            for (; monat <= 13; monat++)
            {
                tag = (byte)jahrtag;
                jahrtag -= monatstage[monat - 1];
                if (monat == 2 && jahr % 4 > 0)
                    jahrtag++;
                if (jahrtag <= 0)
                    break;
            }

            // data must hold at least two bytes; the caller passes a two-byte array.
            data[1] = monat;
            data[0] = tag;
        }
    }

    /// <summary>
    /// Facade for the application. It sets up the serial port and the password list once, and each
    /// public method builds a fresh Command subclass that opens and closes the port itself. It also
    /// keeps the EEPROM images: WriteEEProm, loaded from files, and ReadEEProm, read from the
    /// device, which SaveParams compares.
    /// </summary>
    public class CFREVersacom
    {
        private System.ComponentModel.BackgroundWorker worker;

        // COMPORT 
        private SerialPort _ComPort;
        internal SerialPort ComPort { get => _ComPort; set => _ComPort = value; }

        public WriteEEProm WriteEEProm { get; set; }

        public ReadEEProm ReadEEProm { get; set; }

        // Die Baureihe 100 hat ein Embridge der AC32-Familie im Gerät. Lt. Versacom-Doku Build:81, V0.07 gibt es hier ein Master- und ein Level1-Passwort. 
        // Die Baureihe 200 hat ein Embridge der AC60-Familie im Gerät. Lt. Versacom-Doku Build:7, V0.05 gibt es hier ein Master- und ein Level1-Passwort.

        System.Collections.Generic.List<int> Passwords = new System.Collections.Generic.List<int>();

        // Constructor für Nicht-Baureihe 100
        public CFREVersacom(string comPort)
        {
            // Port settings for the device link: 9600 baud, 8 data bits, even parity, one stop
            // bit, no handshake. The port is not opened here.
            ComPort = new SerialPort();
            ComPort.PortName = comPort;
            ComPort.BaudRate = 9600;
            ComPort.Parity = Parity.Even;
            ComPort.DataBits = 8;
            ComPort.StopBits = StopBits.One;
            ComPort.Handshake = Handshake.None;

            this.WriteEEProm = null;
            this.ReadEEProm = null;

            // Each password is packed from three bytes into a 24-bit big-endian int, the same
            // layout Command.GetMsg_Security later unpacks into the request.
            byte[] pwMaster = { 0x00, 0x00, 0x00 };   // MasterLevel AC32
            int iMasterPW = pwMaster[0] << 16;
            iMasterPW += pwMaster[1] << 8;
            iMasterPW += pwMaster[2];

            byte[] pwLevel1 = { 0x00, 0x00, 0x00 };   // user-level for AC60
            int iLevel1PW = pwLevel1[0] << 16;
            iLevel1PW += pwLevel1[1] << 8;
            iLevel1PW += pwLevel1[2];


            // The order gives the order in which InitSequence tries the passwords.
            Passwords.Add(iMasterPW);
            Passwords.Add(iLevel1PW);
        }



        private void OpenComPort()
        {
            if (string.IsNullOrEmpty(ComPort.PortName) == true)
            {
                throw new Exception("COMPORT Open Error: Empty ComPort Name");
            }

            if (ComPort.IsOpen == false)
            {
                ComPort.Open();
                System.Diagnostics.Debug.WriteLine("\r\nCOMPORT Opened\r\n");
            }
            else
            {
                throw new Exception("COMPORT Open Error: Port already open.");
            }
        }

        private void CloseComPort()
        {
            if (ComPort.IsOpen == true)
            {
                ComPort.Close();
                System.Diagnostics.Debug.WriteLine("\r\nCOMPORT Closed\r\n");
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("\r\nCOMPORT Close Error: Port not open.\r\n");
            }
        }

        /// <summary>
        /// Every wrapper shares the same SerialPort and password list, so only one command can run
        /// at a time; a second OpenComPort on an open port throws.
        /// </summary>
        public bool GetSerialNumber(out uint iNumber)
        {
            GetSerialNumber serNr = new GetSerialNumber(ComPort, Passwords);
            return serNr.Execute(out iNumber);
        }

        public bool ReadTime(out DateTime Date, out string fehler)
        {
            ReadTime time = new ReadTime(ComPort, Passwords);
            return time.Execute(out Date, out fehler);
        }

        public bool GetDeviceData(out DeviceData deviceData)
        {
            GetDeviceData device = new GetDeviceData(ComPort, Passwords);
            return device.Execute(out deviceData);
        }


        public bool SetLED(ELED id, bool bOn)
        {
            SetLED led = new SetLED(ComPort, Passwords);
            return led.Execute(id, bOn);
        }

        public bool SwitchRelay(ERelayID id, ERelayPosition pos)
        {
            SwitchRelay switchRelay = new SwitchRelay(ComPort, Passwords);
            return switchRelay.Execute(id, pos);
        }

        public bool SetTime(DateTime date)
        {
            SetTime setTime = new SetTime(ComPort, Passwords);
            return setTime.Execute(date);
        }

        public bool PushButtonReleased(out bool bReleased)
        {
            PushButtonIdle push = new PushButtonIdle(ComPort, Passwords);
            return push.Execute(out bReleased);
        }

        public bool PushButtonPressed(out bool bPressed)
        {
            PushButtonActive push = new PushButtonActive(ComPort, Passwords);
            return push.Execute(out bPressed);
        }

        public bool WriteDefaultParams(bool bReset) // Parameter aus CSV-File lesen, für INI verwendet
        {
            WriteDefaultParams wdp = new WriteDefaultParams(ComPort, Passwords, bReset);
            return wdp.Execute();
        }

        /// <summary>
        /// Replaces any earlier WriteEEProm, even when loading fails; in that case Loaded
        /// presumably stays false and WriteParams returns false. The worker argument is not used
        /// here.
        /// </summary>
        public bool LoadParams(System.ComponentModel.BackgroundWorker worker,  string sParamsFile, string sDelayFile)  // Parameter aus CSV-File lesen für Anzeige und ggf Auswahl
        {
            this.WriteEEProm = new WriteEEProm();

            if (this.WriteEEProm.Load(sParamsFile, sDelayFile) == true)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Requires a successful LoadParams first. It writes the production data and delay data
        /// into the loaded image, then sends the range iStart..iStart+iLength to the device with
        /// progress reported to _worker. It returns false at the first step that fails.
        /// </summary>
        public bool WriteParams(System.ComponentModel.BackgroundWorker _worker, int iStart, int iLength, uint iMasterPWD, uint iSerialNumber, ushort iCustomerID, ushort iManufacturerID, ushort iReserved, uint iEinzeladresse, out string sErr)
        {
            worker = _worker;
            sErr = String.Empty;

            // The worker field is set first, so progress from an earlier call never goes to a
            // stale worker.
            if (this.WriteEEProm == null || this.WriteEEProm.Loaded == false)
                return false;

            if (this.WriteEEProm.SetProductionData(iMasterPWD, iSerialNumber, iCustomerID, iManufacturerID, iReserved, iEinzeladresse, out sErr) == false)
                return false;

            if (this.WriteEEProm.SetDelayData() == false)
                return false;

            // DevicesSupported is null, so any recognised device type is accepted.
            WriteParams wp = new WriteParams(ComPort, Passwords, null, this.WriteEEProm);
            wp.UpdateProgress += new UpdateProgress(UpdateStatus);
            return wp.Execute(iStart, iLength);
        }

        public bool SaveParams(System.ComponentModel.BackgroundWorker worker, string sParamsFile, int iStart)
        {
            return SaveParams(worker, sParamsFile, iStart, 0);
        }

        /// <summary>
        /// Saves the image read by ReadParams to a file. Before that, if a loaded write image
        /// exists, it logs every byte in the range where the two images differ; the differences
        /// only go to the debug log and do not change the result.
        /// </summary>
        public bool SaveParams(System.ComponentModel.BackgroundWorker worker, string sParamsFile, int iStart, int iLength)
        {
            if (this.ReadEEProm == null || this.ReadEEProm.Loaded == false)
                return false;

            // A length of 0 means everything from iStart to the end; for example, if the int value
            // of EEPROMSize is 8192 and iStart is 256, the length becomes 7936 and iEnd 8191.
            if (iLength == 0)
            {
                iLength = (int)this.ReadEEProm.EEPROMSize - iStart;
            }

            int iEnd = iStart + iLength - 1;
            if (iEnd >= (int)this.ReadEEProm.EEPROMSize)
                return false;

            // Both images are indexed over iStart..iEnd, so the write image must be at least as
            // large as this range.
            if (this.WriteEEProm != null && this.WriteEEProm.Loaded == true)
            {
                bool bDiff = false;
                for (int i = iStart; i <= iEnd; i++)
                {
                    if (this.WriteEEProm.EEPROM[i] != this.ReadEEProm.EEPROM[i])
                    {
                        System.Diagnostics.Debug.WriteLine("EEPROM-Diff: i=" + i.ToString("X") + " w=" + this.WriteEEProm.EEPROM[i].ToString("X2") + " r=" + this.ReadEEProm.EEPROM[i].ToString("X2"));
                        bDiff = true;
                    }
                }

                if (bDiff == false)
                    System.Diagnostics.Debug.WriteLine("EEPROM-Diff: No differences!");
            }

            return this.ReadEEProm.Save(sParamsFile);
        }

        /// <summary>
        /// A length of 0 is passed on to the ReadParams command.
        /// </summary>
        public bool ReadParams(System.ComponentModel.BackgroundWorker worker, int iStart, out int iMasterPWD, out int iSerialNumber, out int iCustomerVer, out int iManufacturerVer, out int iReservedVer, out int iEinzeladresse)
        {
            return ReadParams(worker, iStart, 0, out iMasterPWD, out iSerialNumber, out iCustomerVer, out iManufacturerVer, out iReservedVer, out iEinzeladresse);
        }

        /// <summary>
        /// Reads an EEPROM range from the device into a new ReadEEProm and extracts the production
        /// data from it. Loaded is set only after every check passes, so SaveParams refuses an
        /// image from a failed read. All out values stay 0 on failure.
        /// </summary>
        public bool ReadParams(System.ComponentModel.BackgroundWorker _worker, int iStart, int iLength, out int iMasterPWD, out int iSerialNumber, out int iCustomerVer, out int iManufacturerVer, out int iReservedVer, out int iEinzeladresse)
        {
            iMasterPWD = 0;
            iSerialNumber = 0;
            iCustomerVer = 0;
            iManufacturerVer = 0;
            iReservedVer = 0;
            iEinzeladresse = 0;
            DateTime date;
            int iOffset;

            worker = _worker;

            System.Collections.Generic.List<EEPBlock> lstBlock = new System.Collections.Generic.List<EEPBlock>();
            byte bChecksum = 0;

            ReadParams readParams = new ReadParams(ComPort, Passwords, null);
            readParams.UpdateProgress += new UpdateProgress(UpdateStatus);
            // The command fills lstBlock and returns the checksum and offset that are checked
            // below.
            if (readParams.Execute(lstBlock, iStart, iLength, out bChecksum, out iOffset) == false)
            {
                System.Diagnostics.Debug.WriteLine("FREVersacom-ReadParams Error=" + readParams.LastError);
                return false;
            }

            // The image is sized by the EEPROM size the device reported during the handshake of
            // this same command.
            this.ReadEEProm = new ReadEEProm(readParams.EEPROMSizeDevice);

            if (this.ReadEEProm.SetBlocks(lstBlock.ToArray(), iStart) == false)
                return false;

            // Gp32 hat keine FW-Variable, daher wird auf den Test der Checksumme verzichtet
            if (readParams.FREType != EFREDevice.EK493_GP32)
                if (this.ReadEEProm.ValidateTotalChecksum(iStart, iOffset, bChecksum) == false)
                    return false;

            // The date output of GetProductionData is not passed on to the caller.
            if (this.ReadEEProm.GetProductionData(out iMasterPWD, out iSerialNumber, out date, out iCustomerVer, out iManufacturerVer, out iReservedVer, out iEinzeladresse) == false)
                return false;

            // Set here, after the checks, rather than in SetBlocks, so a half-validated image
            // cannot be saved.
            this.ReadEEProm.Loaded = true;

            return true;
        }

        /// <summary>
        /// Called from the command's UpdateProgress; does nothing when no worker was given.
        /// </summary>
        private void UpdateStatus(int iPercentage)
        {
            if (worker != null)
                worker.ReportProgress(iPercentage);
        }
    }

    /// <summary>
    /// Queries whether the push button is in its idle (released) state. It uses a different request
    /// for AC60 devices than for the others.
    /// </summary>
    public class PushButtonIdle : Command
    {
        public PushButtonIdle(SerialPort comPort, System.Collections.Generic.List<int> lstPasswords)
            : base(comPort, lstPasswords, null)
        {
        }

        /// <summary>
        /// Returns true when the exchange completed, and bReleased holds the device's
        /// acknowledgement. A timeout, an unsupported device or a failed handshake is logged and
        /// gives false, with bReleased false.
        /// </summary>
        public bool Execute(out bool bReleased)
        {
            bool b = false;
            bool bStarted = false;
            bReleased = false;

            try
            {
                OpenComPort();
                InitSequence(out bStarted);
                CheckFeature();

                if (IsAC60Processor())
                    bReleased = PushButtonTestIdle_AC60();
                else
                    bReleased = PushButtonTestIdle_AB32();

                b = true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("\r\n" + e.Message + "\r\n");
            }
            finally
            {
                if (bStarted == true)
                    Finish(false);
                CloseComPort();
            }

            return b;
        }

        /// <summary>
        /// EK793 and EK794 are allowed even though IsAC60Processor does not list them, so they use
        /// the AB32 request. Every other non-AC60 device is rejected with UnsupportedFeature.
        /// </summary>
        private void CheckFeature()
        {
            if (this.FREType == EFREDevice.EK793 || this.FREType == EFREDevice.EK794)
                return;

            if (IsAC60Processor() == false)
            {
                this.LastError = EFREError.UnsupportedFeature;
                throw new Exception("PushButtonIdle Error: Code=" + LastError.ToString());
            }
        }

        private bool PushButtonTestIdle_AB32()
        {
            byte[] response;

            byte[] msg = GetMsg_PushButtonTestIdle_AB32();

            write(msg);
            // Strict read with a 200 ms timeout; no reply throws, and Execute turns that into
            // false.
            read(out response, 1, 200);

            return CheckMsg(response);
        }

        private bool PushButtonTestIdle_AC60()
        {
            byte[] response;

            byte[] msg = GetMsg_PushButtonTestIdle_AC60();

            write(msg);
            read(out response, 1, 200);

            return CheckMsg(response);
        }

        private byte[] GetMsg_PushButtonTestIdle_AB32()
        {
            byte[] b = new byte[8];
            b[0] = 0x52;
            b[7] = 0x52;
            return b;
        }

        private byte[] GetMsg_PushButtonTestIdle_AC60()
        {
            byte[] b = new byte[8];
            b[0] = 0x01;
            b[7] = 0x01;
            return b;
        }
    }

    /// <summary>
    /// Collects bytes into numbered EEPBlock objects of fixed size. A block is created on demand
    /// and is handed off with Dump() as soon as its add method reports EEPBlock.SIZE bytes, so the
    /// next add starts a new block with the next number.
    /// </summary>
    public class EEPManager
    {
        private System.Collections.Generic.List<EEPBlock> _Blocks;
        public System.Collections.Generic.List<EEPBlock> Blocks { get => _Blocks; set => _Blocks = value; }

        private EEPBlock _CurBlock;
        private EEPBlock CurBlock { get => _CurBlock; set => _CurBlock = value; }

        private int _blockCounter;
        private int blockCounter { get => _blockCounter; set => _blockCounter = value; }


        public EEPManager()
        {
            this.Blocks = new System.Collections.Generic.List<EEPBlock>();
            this.CurBlock = null;
            this.blockCounter = 0;
        }

        /// <summary>
        /// The block is dumped only when the add method returns exactly EEPBlock.SIZE.
        /// </summary>
        public void AddMultiple00Byte(int NumBytes)
        {
            GetBlock();

            if (this.CurBlock.AddMultiple00Byte(NumBytes) == EEPBlock.SIZE)
            {
                DumpBlock();
            }
        }

        public void AddMultipleFFByte(int NumBytes)
        {
            GetBlock();

            if (this.CurBlock.AddMultipleFFByte(NumBytes) == EEPBlock.SIZE)
            {
                DumpBlock();
            }
        }

        // neues Byte hinzufügen
        public void AddByte(byte val)
        {
            GetBlock();

            if (this.CurBlock.AddByte(val) == EEPBlock.SIZE)
            {
                DumpBlock();
            }
        }

        /// <summary>
        /// Lazily opens a new block numbered in creation order from 0 and appends it to Blocks; if
        /// a block is already open it is reused.
        /// </summary>
        public void GetBlock()
        {
            if (this.CurBlock == null)
            {
                this.CurBlock = new EEPBlock(this.blockCounter);
                this.Blocks.Add(this.CurBlock);
                this.blockCounter++;
            }
        }

        /// <summary>
        /// Also used to close a last, partly filled block, which otherwise stays open as CurBlock.
        /// </summary>
        public void DumpBlock()
        {
            if (this.CurBlock != null)
            {
                this.CurBlock.Dump();
                this.CurBlock = null;
            }
        }

        /// <summary>
        /// Clears the list and restarts numbering at 0, so the next byte opens block 0 again.
        /// </summary>
        public void ResetBlocks()
        {
            this.Blocks.Clear();
            this.CurBlock = null;
            this.blockCounter = 0;
            System.Diagnostics.Debug.WriteLine("FREVersacom WriteParam: ClearBlocks");

        }
    }

    /// <summary>
    /// Writes a DateTime into the device clock, using the same field layout that ReadTime decodes.
    /// </summary>
    public class SetTime : Command
    {
        public SetTime(SerialPort comPort, System.Collections.Generic.List<int> lstPasswords)
            : base(comPort, lstPasswords, null)
        {
        }

        /// <summary>
        /// Returns true only when the device acknowledged the time message; port, handshake and
        /// timeout errors are logged and give false.
        /// </summary>
        public bool Execute(DateTime date)
        {
            bool b = false;
            bool bStarted = false;

            try
            {
                OpenComPort();
                InitSequence(out bStarted);
                b = SetTimeToFRE(date);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("\r\n" + e.Message + "\r\n");
            }
            finally
            {
                // Finish is sent only when the handshake succeeded; the port is always closed.
                if (bStarted == true)
                    Finish(false);
                CloseComPort();
                
            }

            return b;
        }

        private bool SetTimeToFRE(DateTime date)
        {
            byte[] response;

            byte[] msg_time = GetMsg_SetTime(date);

            write(msg_time);
            read(out response, 1, 200);

            return CheckMsg(response);
        }

        /// <summary>
        /// Builds the eight-byte time message: seconds with the DST flag in byte 1, weekday in the
        /// high nibble of byte 2 with the high bits of minutes-of-day in its low nibble, the low
        /// byte of minutes-of-day in byte 3, then month, two-digit year and day, and the checksum
        /// in byte 7.
        /// </summary>
        private byte[] GetMsg_SetTime(DateTime date)
        {

            // Daylight saving time is judged by the local time zone of this computer, not by the
            // device.
            if (TimeZoneInfo.Local.IsDaylightSavingTime(date))
                System.Diagnostics.Debug.WriteLine("\r\nSommer\r\n");
            else
                System.Diagnostics.Debug.WriteLine("\r\nWinter\r\n");

            byte[] b = new byte[8];
            b[0] = 0x46;    // F - Dezimal 70
            b[1] = (byte)date.Second;
            b[4] = (byte)date.Month;
            b[5] = (byte)(date.Year % 100);
            b[6] = (byte)date.Day;

            // The DST flag shares byte 1 with the seconds, which stay below 60 and so never use
            // bit 0x80.
            if (TimeZoneInfo.Local.IsDaylightSavingTime(date)) // Nach Manual "DST-Bit:1 -> Daylight Saving Time" (0x80;    // DST-Bit)
                b[1] |= 0x80;   

            // Converts .NET DayOfWeek to the device numbering, Monday = 0 to Sunday = 6, which
            // ReadTime.CheckMessage reverses.
            if (date.DayOfWeek == DayOfWeek.Sunday)
                b[2] = 0x06;
            else
                b[2] = (byte)((byte)date.DayOfWeek - 1);

            System.Diagnostics.Debug.WriteLine(b[2] + "\r\n");

            // Moves the weekday into the high nibble; the low nibble takes bits 8 and up of
            // minutes-of-day, which is at most 1439 = 0x59F and so fits. Example: Sunday 14:35
            // gives weekday 6 and 875 = 0x36B, so byte 2 = 0x63 and byte 3 = 0x6B.
            b[2] <<= 4;
            int iMinutesOfDay = date.Minute + date.Hour * 60;
            b[2] |= (byte)(iMinutesOfDay >> 8);
            b[3] = (byte)(iMinutesOfDay & 0xff);

            // The checksum covers bytes 0 to 6, as in the security request.
            b[7] = CFRE_Checksum.calc(b, 7);
            return b;
        }
    }
}
