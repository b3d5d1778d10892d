using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Brivetec.FRE.Common.Wire.VersacomTOP;
using Brivetec.Stubs.Device;
using Xunit;

namespace Brivetec.FRE.Common.Tests
{
    /// <summary>The device commands, through the library as a caller uses it, against the stand-in.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// A unique temp path per receiver: Receiver.Start links this name and this name plus
        /// .device, and Dispose deletes both, so tests never share a port.
        /// </summary>
        private static string NewPortName()
        {
            return Path.Combine(Path.GetTempPath(), "ttyFRE-" + Guid.NewGuid().ToString("N"));
        }

        private static Receiver Start(EFREDevice type = EFREDevice.EK793, int iFirmware = 4, int iPassword = 0, bool bPressed = false)
        {
            Receiver device = new Receiver(NewPortName(), type, iFirmware, EEPSize.SIZE_16K, iPassword, bPressed);
            device.Start();
            return device;
        }

        // The port as CFREVersacom sets it up, for the commands that tell their LastError.
        private static SerialPort PortOf(string sPort)
        {
            return new SerialPort(sPort, 9600, Parity.Even, 8, StopBits.One);
        }

        private static List<int> Passwords(params int[] passwords)
        {
            return new List<int>(passwords);
        }

        /// <summary>
        /// Lays out bytes 0 to 22 as the tests read them back: master password 0x123456 at 1-3,
        /// serial number 0x01020304 at 4-7, day 31, month 12 and year 24 at 8-10, customer 7,
        /// manufacturer 8 and reserved 9 at 13-15, and address 0x0A0B0C at 20-22.
        /// </summary>
        private static void PutProductionData(byte[] memory)
        {
            byte[] data = { 0, 0x12, 0x34, 0x56, 0x01, 0x02, 0x03, 0x04, 31, 12, 24, 0, 0, 7, 8, 9, 0, 1, 0, 0, 0x0A, 0x0B, 0x0C };
            data.CopyTo(memory, 0);
        }

        [Fact]
        public void GetDeviceData_ReadsBothLayouts()
        {
            using (Receiver device = Start())
            {
                PutProductionData(device.Memory);
                DateTime time = new DateTime(2024, 2, 1, 10, 0, 5);
                device.ClockOffset = time - DateTime.Now;
                DeviceData data;
                Assert.True(new CFREVersacom(device.Port).GetDeviceData(out data));

                Assert.Equal(EFREDevice.EK793, data.DeviceType);
                Assert.Equal(new Version(4, 0, 0), data.FWVersion);
                Assert.Equal(new DateTime(2024, 12, 31), data.RecentParamsChanged);
                Assert.Equal(0x123456u, data.MasterPW);
                Assert.Equal(0x01020304u, data.SerialNumber);
                Assert.Equal(0x0A0B0Cu, data.Address);
                Assert.InRange(data.CurrentTime, time, time.AddSeconds(3));
                Assert.True(data.HasRTC);
                foreach (ERelayID id in OfflineTests.Relays)
                    Assert.Equal(0, data.GetSpecialDay(id));
            }
            // Firmware 2 gets the 30-byte 'M' reply with the clock flag at byte 26, instead of the
            // 36-byte one with the feature byte at 32, so both layouts are parsed.
            using (Receiver device = Start(iFirmware: 2))
            {
                PutProductionData(device.Memory);
                DeviceData data;
                Assert.True(new CFREVersacom(device.Port).GetDeviceData(out data));
                Assert.Equal(0x01020304u, data.SerialNumber);
                Assert.True(data.HasRTC);
            }
        }

        [Fact]
        public void GetSerialNumber_ReadsTheSerial_AndRefusesOtherTypes()
        {
            uint iNumber;
            using (Receiver device = Start())
            {
                PutProductionData(device.Memory);
                Assert.True(new CFREVersacom(device.Port).GetSerialNumber(out iNumber));
                // The 'W' reply carries only Memory[5..7], the low three bytes of 0x01020304, so
                // the answer is 0x020304.
                Assert.Equal(0x020304u, iNumber);
            }
            using (Receiver device = Start(EFREDevice.EK593))
            {
                GetSerialNumber command = new GetSerialNumber(PortOf(device.Port), Passwords(0));
                Assert.False(command.Execute(out iNumber));
                Assert.Equal(EFREError.UnsupportedFeature, command.LastError);
            }
        }

        [Fact]
        public void ReadTime_ReadsTheDeviceClock()
        {
            using (Receiver device = Start())
            {
                // 31 December 2024 is day 366 of a leap year, sent as 0x01, 0x6E, so the high
                // day-of-year byte is used. Two minutes remain before the year turns, well past
                // the three-second window.
                device.ClockOffset = new DateTime(2024, 12, 31, 23, 58, 0) - DateTime.Now;
                DateTime time;
                string sResult;
                Assert.True(new CFREVersacom(device.Port).ReadTime(out time, out sResult));
                Assert.Equal("OK", sResult);
                Assert.InRange(time, new DateTime(2024, 12, 31, 23, 58, 0), new DateTime(2024, 12, 31, 23, 58, 3));
            }
        }

        [Fact]
        public void SetTime_SetsTheDeviceClock()
        {
            using (Receiver device = Start())
            {
                DateTime time = new DateTime(2025, 3, 1, 10, 20, 30);
                Assert.True(new CFREVersacom(device.Port).SetTime(time));
                Assert.InRange(device.Clock, time, time.AddSeconds(3));
            }
        }

        [Fact]
        public void SetLED_SwitchesTheLED_AndIsRefusedOnUnsupportedTypes()
        {
            using (Receiver device = Start())
            {
                CFREVersacom versacom = new CFREVersacom(device.Port);
                Assert.True(versacom.SetLED(ELED.Operation, true));
                Assert.True(device.Leds[ELED.Operation]);
                Assert.True(versacom.SetLED(ELED.Operation, false));
                Assert.False(device.Leds[ELED.Operation]);
            }
            using (Receiver device = Start(EFREDevice.EK593))
            {
                Assert.False(new CFREVersacom(device.Port).SetLED(ELED.Operation, true));
                Assert.Empty(device.Leds);
            }
        }

        [Theory]
        [InlineData(EFREDevice.EK794A)] // AC60: 0x02 frame
        [InlineData(EFREDevice.EK793)]  // 'N' frame
        public void SwitchRelay_SetsTheRelay(EFREDevice type)
        {
            // Both frames carry the position in byte 1 and the relay in byte 2, so one assertion
            // serves both types.
            using (Receiver device = Start(type))
            {
                Assert.True(new CFREVersacom(device.Port).SwitchRelay(ERelayID.RELAY_3, ERelayPosition.B));
                Assert.Equal(ERelayPosition.B, device.Relays[ERelayID.RELAY_3]);
            }
        }

        [Fact]
        public void PushButtonPressed_TellsWhetherItIsPressed()
        {
            using (Receiver device = Start(bPressed: true))
            {
                CFREVersacom versacom = new CFREVersacom(device.Port);
                bool bPressed;
                Assert.True(versacom.PushButtonPressed(out bPressed));
                Assert.True(bPressed);
                device.ButtonPressed = false;
                Assert.True(versacom.PushButtonPressed(out bPressed));
                Assert.False(bPressed);
            }
        }

        [Theory]
        [InlineData(EFREDevice.EK794A)] // AC60: 0x01 frame
        [InlineData(EFREDevice.EK793)]  // 'R' frame
        public void PushButtonReleased_TellsWhetherItIsReleased(EFREDevice type)
        {
            using (Receiver device = Start(type))
            {
                CFREVersacom versacom = new CFREVersacom(device.Port);
                bool bReleased;
                Assert.True(versacom.PushButtonReleased(out bReleased));
                Assert.True(bReleased);
                device.ButtonPressed = true;
                Assert.True(versacom.PushButtonReleased(out bReleased));
                Assert.False(bReleased);
            }
        }

        [Fact]
        public void WriteDefaultParams_RestoresFactoryMemory_AndRestarts()
        {
            using (Receiver device = Start())
            {
                PutProductionData(device.Memory);
                Assert.True(new CFREVersacom(device.Port).WriteDefaultParams(true));
                Assert.Equal(new byte[(int)EEPSize.SIZE_16K], device.Memory);
                Assert.Equal("restart", device.Lines[device.Lines.Count - 1]);
            }
        }

        [Fact]
        public void WriteParams_WritesTheImageWithProductionDataAndDelays()
        {
            using (Receiver device = Start())
            {
                byte[] image = new byte[(int)EEPSize.SIZE_16K];
                // Values in 1000..1499 mix literal bytes with lone 0xFF bytes at multiples of 7,
                // and the rest stays zero. Zero and 0xFF are the two values the block coding can
                // send as runs.
                for (int i = 1000; i < 1500; i++)
                    image[i] = (byte)(i % 7 == 0 ? 0xFF : i);
                CFREVersacom versacom = new CFREVersacom(device.Port);
                // The image file has zeros at 200 and 201, but after the write they hold 0x80,
                // 0x00, which comes from the delay line loaded here.
                Assert.True(versacom.LoadParams(null, OfflineTests.TempFile(".bin", image), OfflineTests.DelayFile("Adresse:200;Verzögerung:1;ID:1\r\n")));
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                List<int> progress = new List<int>();
                worker.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
                string sErr;

                // 0x1000000 needs 25 bits, one more than the three bytes at Memory[1..3] that
                // 0x123456 fills below.
                Assert.False(versacom.WriteParams(worker, 0, image.Length, 0x1000000, 1, 1, 1, 1, 1, out sErr));
                Assert.Equal("Master-Passwort zu groß", sErr);

                Assert.True(versacom.WriteParams(worker, 0, image.Length, 0x123456, 0x01020304, 7, 8, 9, 0x0A0B0C, out sErr));
                Assert.Equal(versacom.WriteEEProm.EEPROM, device.Memory);
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x01, 0x02, 0x03, 0x04 }, device.Memory[1..8]);
                Assert.Equal(new byte[] { 0x80, 0x00 }, device.Memory[200..202]);
                Assert.Equal(image[1000..1500], device.Memory[1000..1500]);
                Assert.Equal(100, progress[progress.Count - 1]);
                Assert.Equal("restart", device.Lines[device.Lines.Count - 1]);
            }
        }

        [Theory]
        [InlineData(EFREError.OutOfEEProm, EFREDevice.EK793, 4, EEPSize.SIZE_16K, false, 16000, 1000)]
        [InlineData(EFREError.EEPromSize, EFREDevice.EK793, 4, EEPSize.SIZE_8K, false, 0, 1000)]
        [InlineData(EFREError.EEGType, EFREDevice.EK793, 4, EEPSize.SIZE_16K, true, 0, 1000)]
        [InlineData(EFREError.EEGType, EFREDevice.EK794A_EEG, 3, EEPSize.SIZE_16K, true, 0, 1000)]
        [InlineData(EFREError.EEGType, EFREDevice.EK794A_EEG, 4, EEPSize.SIZE_16K, false, 0, 1000)]
        [InlineData(EFREError.Testsystem, EFREDevice.EK417_Testsystem, 4, EEPSize.SIZE_16K, false, 0, 1000)]
        public void WriteParams_RefusesWhatTheDeviceMayNotTake(EFREError error, EFREDevice type, int iFirmware, EEPSize size, bool bEEG, int iStart, int iLength)
        {
            // Each row provokes one refusal. 16000 + 1000 = 17000 runs past 16384 bytes. An
            // 8192-byte image meets a device reporting 2 × 8192. Byte 42, set from bEEG, meets a
            // type or firmware the library rejects for it. The test-system type is refused
            // outright.
            using (Receiver device = Start(type, iFirmware))
            {
                byte[] image = new byte[(int)size];
                image[42] = bEEG ? (byte)1 : (byte)0;
                WriteEEProm eep = new WriteEEProm();
                Assert.True(eep.Load(OfflineTests.TempFile(".bin", image), null));
                WriteParams command = new WriteParams(PortOf(device.Port), Passwords(0), null, eep);
                Assert.False(command.Execute(iStart, iLength));
                Assert.Equal(error, command.LastError);
                // 'E' and 'P' always log "write memory", so this shows no write had started when
                // the library refused.
                Assert.DoesNotContain(device.Lines, sLine => sLine.StartsWith("write memory"));
            }
        }

        [Fact]
        public void ReadParams_ReadsTheProductionData()
        {
            using (Receiver device = Start())
            {
                PutProductionData(device.Memory);
                for (int i = 1000; i < 1500; i++)
                    device.Memory[i] = (byte)(i % 7 == 0 ? 0xFF : i);
                CFREVersacom versacom = new CFREVersacom(device.Port);
                int iMasterPW, iSerial, iCustomer, iManufacturer, iReserved, iAddress;
                Assert.True(versacom.ReadParams(null, 0, out iMasterPW, out iSerial, out iCustomer, out iManufacturer, out iReserved, out iAddress));

                Assert.Equal(new[] { 0x123456, 0x01020304, 7, 8, 9, 0x0A0B0C }, new[] { iMasterPW, iSerial, iCustomer, iManufacturer, iReserved, iAddress });
                Assert.Equal(device.Memory, versacom.ReadEEProm.EEPROM);
            }
        }

        [Fact]
        public void SaveParams_SavesTheMemoryRead()
        {
            using (Receiver device = Start())
            {
                PutProductionData(device.Memory);
                CFREVersacom versacom = new CFREVersacom(device.Port);
                string sFile = OfflineTests.TempFile(".bin", new byte[0]);
                int iMasterPW, iSerial, iCustomer, iManufacturer, iReserved, iAddress;
                // Nothing has been read yet, so there is nothing to save.
                Assert.False(versacom.SaveParams(null, sFile, 0));

                Assert.True(versacom.ReadParams(null, 0, out iMasterPW, out iSerial, out iCustomer, out iManufacturer, out iReserved, out iAddress));
                Assert.True(versacom.SaveParams(null, sFile, 0));
                Assert.Equal(device.Memory, File.ReadAllBytes(sFile));
                // A range from 100 for 16384 bytes runs past the 16384 bytes read, and is refused.
                Assert.False(versacom.SaveParams(null, sFile, 100, (int)EEPSize.SIZE_16K));
            }
        }

        [Fact]
        public void Gp32_WritesAndReadsRawChunks()
        {
            using (Receiver device = Start(EFREDevice.EK493_GP32))
            {
                byte[] image = new byte[(int)EEPSize.SIZE_16K];
                for (int i = 0; i < image.Length; i++)
                    image[i] = (byte)(i * 13);
                CFREVersacom versacom = new CFREVersacom(device.Port);
                Assert.True(versacom.LoadParams(null, OfflineTests.TempFile(".bin", image), null));
                string sErr;
                // 1000 bytes: 31 chunks of 32 and a chunk of 8
                Assert.True(versacom.WriteParams(null, 0, 1000, 0x123456, 0x01020304, 7, 8, 9, 0x0A0B0C, out sErr));
                Assert.Equal(versacom.WriteEEProm.EEPROM[0..1000], device.Memory[0..1000]);
                // image[1000] is (byte)(1000 × 13) = 200, so a zero there shows the last chunk
                // wrote 8 bytes and nothing past 1000.
                Assert.Equal(0, device.Memory[1000]);

                int iMasterPW, iSerial, iCustomer, iManufacturer, iReserved, iAddress;
                Assert.True(versacom.ReadParams(null, 0, 1000, out iMasterPW, out iSerial, out iCustomer, out iManufacturer, out iReserved, out iAddress));
                Assert.Equal(0x01020304, iSerial);
                Assert.Equal(device.Memory[0..1000], versacom.ReadEEProm.EEPROM[0..1000]);
            }
        }

        [Fact]
        public void Session_TriesEachPassword_AndTellsWhyItFailed()
        {
            uint iNumber;
            using (Receiver device = Start(iPassword: 5))
            {
                Assert.True(new GetSerialNumber(PortOf(device.Port), Passwords(1, 5)).Execute(out iNumber));

                GetSerialNumber command = new GetSerialNumber(PortOf(device.Port), Passwords(1, 2));
                Assert.False(command.Execute(out iNumber));
                Assert.Equal(EFREError.NoValidPasswords, command.LastError);

                ReadParams read = new ReadParams(PortOf(device.Port), Passwords(5), new List<EFREDevice> { EFREDevice.EK794 });
                byte checksum;
                int iRead;
                Assert.False(read.Execute(new List<EEPBlock>(), 0, 0, out checksum, out iRead));
                Assert.Equal(EFREError.UnsupportedDevice, read.LastError);
            }
            using (Receiver device = Start((EFREDevice)0x07))
            {
                GetSerialNumber command = new GetSerialNumber(PortOf(device.Port), Passwords(0));
                Assert.False(command.Execute(out iNumber));
                Assert.Equal(EFREError.UnknownDevice, command.LastError);
            }

            string sPort = NewPortName();
            // Only one end of this socat pair gets a name and nothing reads the other, so no frame
            // is ever answered.
            using (Process socat = Process.Start("socat", "pty,link=" + sPort + ",raw,echo=0 pty,raw,echo=0"))
            {
                for (int i = 0; i < 100 && File.Exists(sPort) == false; i++)
                    Thread.Sleep(50);
                GetSerialNumber command = new GetSerialNumber(PortOf(sPort), Passwords(0));
                Assert.False(command.Execute(out iNumber));
                Assert.Equal(EFREError.NoDeviceCommunication, command.LastError);
                socat.Kill();
            }
            File.Delete(sPort);

            // SerialPort refuses an empty name itself, so Command.OpenComPort's ComPortNotAvailable
            // is never reached: the facade's constructor throws.
            Assert.Throws<ArgumentException>(() => new CFREVersacom(""));
        }
    }
}
