// Stand-in for the radio ripple-control receiver, not the receiver: a plain program that answers
// the library's frames on a pseudo-terminal made by socat, from its own state (parameter memory,
// clock, relays, LEDs, push-button, password). The frames are read off the library's own code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using Brivetec.FRE.Common.Wire.VersacomTOP;

namespace Brivetec.Stubs.Device
{
    public class Receiver : IDisposable
    {
        public byte[] Memory;
        public Dictionary<ERelayID, ERelayPosition> Relays = new Dictionary<ERelayID, ERelayPosition>();
        public Dictionary<ELED, bool> Leds = new Dictionary<ELED, bool>();
        public bool ButtonPressed;
        public TimeSpan ClockOffset;
        public DateTime Clock { get { return DateTime.Now + ClockOffset; } }
        public string Port { get { return m_sPort; } }
        /// <summary>One line per command handled, as printed.</summary>
        public List<string> Lines = new List<string>();

        private readonly string m_sPort;
        private readonly EFREDevice m_Type;
        private readonly int m_iFirmware;
        private readonly int m_iPassword;
        private readonly bool m_bAC60;
        private Process m_Socat;
        private SerialPort m_Device;
        private int m_fdLibrarySide = -1;
        private Thread m_Thread;
        private volatile bool m_bRunning;

        private bool m_bSecurityNext;
        private bool m_bSecured;
        private Queue<byte[]> m_ReadOut = new Queue<byte[]>();
        private byte[] m_LastBlock;
        private int m_iWritePos;
        private int m_iWriteStart;
        private int m_iWriteLength;
        private int m_iRawLength;
        private int m_iRawLeft;

        public Receiver(string sPort, EFREDevice type, int iFirmware, EEPSize size, int iPassword, bool bPressed)
        {
            m_sPort = sPort;
            m_Type = type;
            m_iFirmware = iFirmware;
            m_iPassword = iPassword;
            ButtonPressed = bPressed;
            Memory = new byte[(int)size];
            m_bAC60 = Array.IndexOf(new[] { EFREDevice.EK793A, EFREDevice.EK794A_EEG, EFREDevice.EK893A_EEG, EFREDevice.EK593A,
                EFREDevice.EK794A, EFREDevice.EK893A, EFREDevice.EK417_Testsystem_AC60 }, type) >= 0;
        }

        #region start and stop
        public void Start()
        {
            DeleteLinks();
            ProcessStartInfo psi = new ProcessStartInfo("socat") { UseShellExecute = false };
            psi.ArgumentList.Add("pty,link=" + m_sPort + ",raw,echo=0");
            psi.ArgumentList.Add("pty,link=" + m_sPort + ".device,raw,echo=0");
            m_Socat = Process.Start(psi);
            for (int i = 0; i < 100 && !(File.Exists(m_sPort) && File.Exists(m_sPort + ".device")); i++)
                Thread.Sleep(50);

            // The library's side stays open here, so that it outlives the library's open and close
            // on every call (see Start frame below).
            m_fdLibrarySide = open(m_sPort, O_RDWR | O_NOCTTY | O_NONBLOCK);
            m_Device = new SerialPort(m_sPort + ".device", 9600, Parity.Even, 8, StopBits.One);
            m_Device.ReadTimeout = 500;
            m_Device.Open();
            m_bRunning = true;
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
            Log("receiver stand-in " + m_Type + ", firmware " + m_iFirmware + ", " + Memory.Length + " bytes, on " + m_sPort);
        }

        public void Dispose()
        {
            if (m_bRunning == false)
                return;
            m_bRunning = false;
            m_Thread.Join();
            m_Device.Close();
            close(m_fdLibrarySide);
            if (m_Socat.HasExited == false)
                m_Socat.Kill();
            m_Socat.WaitForExit();
            DeleteLinks();
        }

        private void DeleteLinks()
        {
            File.Delete(m_sPort);
            File.Delete(m_sPort + ".device");
        }
        #endregion

        #region frames
        private void Serve()
        {
            while (m_bRunning)
            {
                byte[] frame;
                try
                {
                    int iFirst = m_Device.ReadByte();
                    frame = new byte[FrameLength((byte)iFirst)];
                    frame[0] = (byte)iFirst;
                    for (int i = 1; i < frame.Length; )
                        i += m_Device.Read(frame, i, frame.Length - i);
                }
                catch (TimeoutException)
                {
                    continue; // nothing sent, or a frame that did not complete: dropped
                }
                catch (ObjectDisposedException)
                {
                    return; // socat has gone (Ctrl+C reaches it too): the pseudo-terminal is closed
                }
                try
                {
                    Handle(frame);
                }
                catch (Exception e)
                {
                    Log("error: " + e.Message + " on " + BitConverter.ToString(frame));
                }
            }
        }

        private int FrameLength(byte bFirst)
        {
            if (m_bSecurityNext)
                return 8;
            switch (bFirst)
            {
                case (byte)'S':
                case (byte)'I':
                case (byte)'8':
                    return 1;
                case (byte)'J':
                    return 3;
                case (byte)'H':
                    return m_iRawLeft > 0 ? m_iRawLength + 2 : 38;
                default:
                    return 8;
            }
        }

        private void Handle(byte[] f)
        {
            if (m_bSecurityNext)
            {
                m_bSecurityNext = false;
                m_bSecured = (f[0] << 16 | f[1] << 8 | f[2]) == m_iPassword && f[7] == Sum(f, 7);
                if (m_bSecured)
                    SendWithChecksum((byte)'H', (byte)'V', (byte)m_iFirmware, (byte)(Memory.Length / 8192));
                else
                    SendWithChecksum((byte)'H', (byte)'F', 0x32, 0);
                Log("security: password " + (m_bSecured ? "accepted" : "refused"));
                return;
            }
            if (f[0] == 'S')
            {
                SetLibrarySideSpeed();
                m_bSecured = false;
                m_bSecurityNext = true;
                Send((byte)m_Type);
                Log("start: type " + m_Type);
                return;
            }
            if (m_bSecured == false)
            {
                Log("ignored, no session: " + BitConverter.ToString(f));
                return;
            }
            if (f.Length == 8 && f[7] != Sum(f, 7) && f[7] != f[0])
            {
                Send(0x32);
                Log("checksum error: " + BitConverter.ToString(f));
                return;
            }

            byte bRelay = m_bAC60 ? (byte)0x02 : (byte)'N';
            byte bButtonIdle = m_bAC60 ? (byte)0x01 : (byte)'R';
            if (f[0] == bRelay)
            {
                Relays[(ERelayID)f[2]] = (ERelayPosition)f[1];
                Send((byte)'I');
                Log("relay " + (ERelayID)f[2] + " switched to " + (ERelayPosition)f[1]);
            }
            else if (f[0] == bButtonIdle || f[0] == 'd')
            {
                bool bAsked = f[0] == 'd';
                Send(ButtonPressed == bAsked ? (byte)'I' : (byte)0);
                Log("push-button asked " + (bAsked ? "pressed" : "released") + ": it is " + (ButtonPressed ? "pressed" : "released"));
            }
            else
            {
                HandleCommand(f);
            }
        }

        private void HandleCommand(byte[] f)
        {
            byte[] r;
            switch ((char)f[0])
            {
                case 'B':
                case 'C':
                    m_bSecured = false;
                    Log(f[0] == 'B' ? "finish" : "restart");
                    Send((byte)'I');
                    break;

                case 'W':
                    r = new byte[10];
                    r[0] = (byte)'W';
                    r[1] = (byte)(m_Type == EFREDevice.EK793 || m_Type == EFREDevice.EK794A ? 0x03 : 0);
                    r[2] = (byte)(m_Type == EFREDevice.EK793 ? 0x19 : m_Type == EFREDevice.EK794A ? 0x1A : 0);
                    Array.Copy(Memory, 5, r, 6, 3);
                    Send(r);
                    Log("serial number sent: " + (r[6] << 16 | r[7] << 8 | r[8]));
                    break;

                case 'G':
                    r = new byte[15];
                    r[0] = (byte)'H';
                    PutClock(r, 1, true);
                    Send(r);
                    Log("clock read");
                    break;

                case 'F':
                    int iMinutes = (f[2] & 0x0F) << 8 | f[3];
                    DateTime time = new DateTime(2000 + f[5], f[4], f[6], iMinutes / 60, iMinutes % 60, f[1] & 0x7F);
                    ClockOffset = time - DateTime.Now;
                    Send((byte)'I');
                    Log("clock set to " + time.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;

                case 'M':
                    r = new byte[m_iFirmware > 2 ? 36 : 30];
                    r[0] = (byte)'H';
                    r[1] = (byte)m_iFirmware;
                    Array.Copy(Memory, 8, r, 4, 3);
                    Array.Copy(Memory, 1, r, 7, 3);
                    Array.Copy(Memory, 4, r, 10, 4);
                    Array.Copy(Memory, 20, r, 14, 3);
                    Array.Copy(Memory, 16, r, 17, 2);
                    PutClock(r, 19, false);
                    if (m_iFirmware > 2)
                        r[32] = 0x01; // feature byte: clock, six relays
                    else
                        r[26] = 0x01; // has a clock
                    Send(r);
                    Log("device data sent (" + r.Length + " bytes)");
                    break;

                case 'X':
                    Leds[(ELED)f[1]] = f[2] == 1;
                    Send((byte)'I');
                    Log("LED " + (ELED)f[1] + " " + (f[2] == 1 ? "on" : "off"));
                    break;

                case 'Y':
                    Array.Clear(Memory);
                    Send((byte)'I');
                    Log("factory parameters restored");
                    break;

                case 'D':
                    ReadStart(f);
                    break;

                case 'I':
                    if (m_ReadOut.Count > 0)
                        SendNextBlock();
                    break;

                case '8':
                    Send(m_LastBlock);
                    break;

                case 'E':
                case 'P':
                    m_iWriteStart = m_iWritePos = f[5] << 8 | f[6];
                    m_iWriteLength = f[3] << 8 | f[4];
                    if (f[0] == 'P')
                    {
                        m_iRawLength = f[2];
                        m_iRawLeft = m_iWriteLength;
                        m_iWriteLength *= m_iRawLength;
                    }
                    Send((byte)'I');
                    Log("write memory: length " + m_iWriteLength + " from " + m_iWriteStart);
                    break;

                case 'H':
                    WriteBlock(f);
                    break;

                case 'J':
                    bool bOk = f[2] == Sum(f, 2) && f[1] == Sum(Memory, m_iWriteStart, m_iWriteLength);
                    if (bOk)
                    {
                        for (int i = 0; i < m_iWriteLength / 1024; i++)
                            Send(0x51);
                        Send((byte)'I');
                    }
                    else
                    {
                        Send(0x32);
                    }
                    Log("write memory: range checksum " + (bOk ? "matches" : "does not match"));
                    break;

                default:
                    Log("unknown command: " + BitConverter.ToString(f));
                    break;
            }
        }

        private void ReadStart(byte[] f)
        {
            int iStart = f[5] << 8 | f[6];
            int iLength = f[3] << 8 | f[4];
            m_ReadOut.Clear();
            if (m_Type == EFREDevice.EK493_GP32)
            {
                // raw: f[2] bytes a block, iLength blocks
                for (int i = 0; i < iLength; i++)
                {
                    byte[] block = new byte[f[2] + 2];
                    block[0] = (byte)'H';
                    Array.Copy(Memory, iStart + i * f[2], block, 1, f[2]);
                    block[f[2] + 1] = Sum(block, f[2] + 1);
                    m_ReadOut.Enqueue(block);
                }
                iLength *= f[2];
            }
            else
            {
                Encode(iStart, iLength);
                byte[] last = new byte[38];
                last[0] = (byte)'J';
                last[1] = Sum(Memory, iStart, iLength);
                m_ReadOut.Enqueue(last);
            }
            Log("read memory: length " + iLength + " from " + iStart);
            SendNextBlock();
        }

        private void WriteBlock(byte[] f)
        {
            if (f[f.Length - 1] != Sum(f, f.Length - 1))
            {
                Send(0x32);
                Log("write memory: block checksum error");
                return;
            }
            if (m_iRawLeft > 0)
            {
                Array.Copy(f, 1, Memory, m_iWritePos, m_iRawLength);
                m_iWritePos += m_iRawLength;
                m_iRawLeft--;
                Send((byte)'I');
                if (m_iRawLeft == 0)
                    Send((byte)'J');
            }
            else
            {
                Decode(f);
                Send((byte)'I');
            }
        }
        #endregion

        #region block coding
        /// <summary>
        /// Slot n of a block is a literal data byte when bit n%8 of code byte 3 - n/8 is clear; when
        /// set, it is a run of 0x00, or of 0xFF with bit 7 set, as long as its low 7 bits, and a
        /// run of 0 ends the block. Frame: 'H', 4 code bytes, 32 data bytes, checksum.
        /// </summary>
        private void Encode(int iStart, int iLength)
        {
            byte[] frame = null;
            int iSlot = 32;
            for (int iPos = iStart; iPos < iStart + iLength; iSlot++)
            {
                if (iSlot == 32)
                {
                    frame = new byte[38];
                    frame[0] = (byte)'H';
                    frame[1] = frame[2] = frame[3] = frame[4] = 0xFF;
                    m_ReadOut.Enqueue(frame);
                    iSlot = 0;
                }
                byte b = Memory[iPos];
                int iRun = 1;
                if (b == 0x00 || b == 0xFF)
                {
                    while (iRun < 127 && iPos + iRun < iStart + iLength && Memory[iPos + iRun] == b)
                        iRun++;
                    frame[5 + iSlot] = (byte)(iRun | (b & 0x80));
                }
                else
                {
                    frame[4 - iSlot / 8] &= (byte)~(1 << (iSlot % 8));
                    frame[5 + iSlot] = b;
                }
                iPos += iRun;
            }
            foreach (byte[] block in m_ReadOut)
                block[37] = Sum(block, 37);
        }

        private void Decode(byte[] f)
        {
            for (int n = 0; n < 32; n++)
            {
                byte d = f[5 + n];
                if ((f[4 - n / 8] >> (n % 8) & 1) == 0)
                    Memory[m_iWritePos++] = d;
                else if ((d & 0x7F) == 0)
                    break;
                else
                    for (int i = 0; i < (d & 0x7F); i++)
                        Memory[m_iWritePos++] = (d & 0x80) != 0 ? (byte)0xFF : (byte)0x00;
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Minutes of day (2 bytes), seconds, weekday (Monday 0) or 0, day of year (2), year-2000.
        /// </summary>
        private void PutClock(byte[] r, int i, bool bWeekday)
        {
            DateTime now = Clock;
            int iMinutes = now.Hour * 60 + now.Minute;
            r[i] = (byte)(iMinutes >> 8);
            r[i + 1] = (byte)iMinutes;
            r[i + 2] = (byte)now.Second;
            r[i + 3] = bWeekday ? (byte)(((int)now.DayOfWeek + 6) % 7) : (byte)0;
            r[i + 4] = (byte)(now.DayOfYear >> 8);
            r[i + 5] = (byte)now.DayOfYear;
            r[i + 6] = (byte)(now.Year - 2000);
        }

        private static byte Sum(byte[] b, int iLength)
        {
            return Sum(b, 0, iLength);
        }

        private static byte Sum(byte[] b, int iStart, int iLength)
        {
            byte sum = 0;
            for (int i = iStart; i < iStart + iLength; i++)
                sum += b[i];
            return sum;
        }

        private void SendNextBlock()
        {
            m_LastBlock = m_ReadOut.Dequeue();
            Send(m_LastBlock);
        }

        private void SendWithChecksum(params byte[] b)
        {
            byte[] r = new byte[b.Length + 1];
            b.CopyTo(r, 0);
            r[b.Length] = Sum(b, b.Length);
            Send(r);
        }

        private void Send(params byte[] b)
        {
            m_Device.Write(b, 0, b.Length);
        }

        private void Log(string sLine)
        {
            lock (Lines)
                Lines.Add(sLine);
            Console.WriteLine(sLine);
        }
        #endregion

        #region pseudo-terminal
        // Linux pseudo-terminals drop the parity bit, and SerialPort.Open then refuses a second
        // open whose settings are already in place. Every session starts with 'S': setting the
        // library's side to another speed then lets the library's next open change something.
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;
        private const uint B38400 = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc")]
        private static extern int close(int fd);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int actions, byte[] termios);

        private void SetLibrarySideSpeed()
        {
            byte[] termios = new byte[64]; // struct termios is 60 bytes on x86_64 and arm64
            tcgetattr(m_fdLibrarySide, termios);
            cfsetspeed(termios, B38400);
            tcsetattr(m_fdLibrarySide, 0, termios);
        }
        #endregion
    }
}
