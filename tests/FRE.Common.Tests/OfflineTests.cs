/*
 * xUnit tests that check, with no serial device attached, how EEPROM images and delay files load,
 * how image ranges survive a block round trip, the limits on production data, how a device reply
 * is read, and the gzip helpers and bit test. TempFile and DelayFile write each fixture to a new,
 * uniquely named file in the system temp folder, and the tests hand those paths to CFREVersacom,
 * WriteEEProm and CUtilCompression. Each test builds its own objects, so tests share no state
 * apart from the read-only Relays array.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brivetec.FRE.Common.Wire.VersacomTOP;
using Brivetec.Utility;
using Xunit;

namespace Brivetec.FRE.Common.Tests
{
    /// <summary>The file commands and rules that need no device.</summary>
    public class OfflineTests
    {
        /// <summary>
        /// The GUID in "N" format gives every fixture its own name, so parallel tests do not
        /// overwrite each other's files; the extension is appended as given, so callers pass the
        /// leading dot.
        /// </summary>
        internal static string TempFile(string sExtension, byte[] content)
        {
            string sFile = Path.Combine(Path.GetTempPath(), "fre-" + Guid.NewGuid().ToString("N") + sExtension);
            File.WriteAllBytes(sFile, content);
            return sFile;
        }

        /// <summary>
        /// The order matches the special-day bytes 1 to 6 written in
        /// DeviceData_GivesEachRelayItsOwnSpecialDay, so RELAY_1 maps to 1 and RELAY_6 to 6;
        /// RELAY_0 is left out and checked on its own.
        /// </summary>
        internal static readonly ERelayID[] Relays = { ERelayID.RELAY_1, ERelayID.RELAY_2, ERelayID.RELAY_3, ERelayID.RELAY_4, ERelayID.RELAY_5, ERelayID.RELAY_6 };

        /// <summary>
        /// UTF-8 encoding keeps the umlaut in "Verzögerung" as two bytes in the file.
        /// </summary>
        internal static string DelayFile(string sText)
        {
            return TempFile(".txt", Encoding.UTF8.GetBytes(sText));
        }

        [Fact]
        public void LoadParams_TakesAnImageOfAnEEPSizeLength_AndItsDelayFile()
        {
            // The image length equals the 16K EEPSize value, and LoadParams takes EEPROMSize from
            // it; a 1000-byte file fits no EEPSize value and is refused below.
            string sImage = TempFile(".bin", new byte[(int)EEPSize.SIZE_16K]);
            CFREVersacom versacom = new CFREVersacom("/tmp/ttyFRE");
            Assert.True(versacom.LoadParams(null, sImage, DelayFile("RELAIS 1\r\nAdresse:100;Verzögerung:1;ID:1}\r\n")));
            Assert.Equal(EEPSize.SIZE_16K, versacom.WriteEEProm.EEPROMSize);
            // The parsed delays reach the image only through SetDelayData, so byte 100 is checked
            // after this call.
            versacom.WriteEEProm.SetDelayData();
            Assert.Equal(0x80, versacom.WriteEEProm.EEPROM[100]); // a delay below 1, with the flag bit

            Assert.False(versacom.LoadParams(null, TempFile(".bin", new byte[1000]), null));
            Assert.False(versacom.LoadParams(null, sImage + ".missing", null));

            byte[] image = new byte[(int)EEPSize.SIZE_8K];
            image[42] = 0x01;
            FileInfo fiImage = new FileInfo(TempFile(".bin", image));
            // CompressFile writes a sibling file with ".gz" appended, and Load must return the
            // original bytes from it.
            CUtilCompression.CompressFile(fiImage, ".gz");
            WriteEEProm eep = new WriteEEProm();
            Assert.True(eep.Load(new FileInfo(fiImage.FullName + ".gz"), null));
            Assert.Equal(image, eep.EEPROM);
            Assert.False(eep.IsEEG); // 8K images are never EEG

            FileInfo fiWrongLength = new FileInfo(TempFile(".bin", new byte[100]));
            CUtilCompression.CompressFile(fiWrongLength, ".gz");
            // The length rule applies to the decompressed content, so a 100-byte payload is
            // refused even though it arrives compressed.
            Assert.False(new WriteEEProm().Load(new FileInfo(fiWrongLength.FullName + ".gz"), null));

            // a file that is not .gz still gets the EEG flag and its delay file
            byte[] eegImage = new byte[(int)EEPSize.SIZE_16K];
            eegImage[42] = 0x01;
            // The same WriteEEProm is reused, so this also shows that a later 16K load sets IsEEG
            // after the 8K load left it false, and that a delay line without a "RELAIS" header is
            // still read.
            Assert.True(eep.Load(new FileInfo(TempFile(".bin", eegImage)), DelayFile("Adresse:100;Verzögerung:1;ID:1\r\n")));
            Assert.True(eep.IsEEG);
            eep.SetDelayData();
            Assert.Equal(0x80, eep.EEPROM[100]);
        }

        [Fact]
        public void DelayFile_MarkerTextMeansNoDelays_AndMoreThan60EntriesAreRefused()
        {
            string sImage = TempFile(".bin", new byte[(int)EEPSize.SIZE_8K]);
            WriteEEProm eep = new WriteEEProm();
            // The marker text loads but yields no delays, so SetDelayData leaves the all-zero
            // image unchanged.
            Assert.True(eep.Load(sImage, DelayFile("keine RELAIS mit zufälliger Verzögerungszeit!\r\n")));
            eep.SetDelayData();
            Assert.Equal(new byte[(int)EEPSize.SIZE_8K], eep.EEPROM);

            // Sixty entries use addresses 100, 102 up to 218 and IDs 0 to 59; adding a sixty-first
            // entry makes Load return false.
            string sSixty = string.Concat(Enumerable.Range(0, 60).Select(i => "Adresse:" + (100 + 2 * i) + ";Verzögerung:10;ID:" + i + "\r\n"));
            Assert.True(eep.Load(sImage, DelayFile(sSixty)));
            Assert.False(eep.Load(sImage, DelayFile(sSixty + "Adresse:300;Verzögerung:10;ID:60\r\n")));
        }

        [Fact]
        public void Blocks_RoundTripRunsAndLiterals_AndTheRangeChecksumIsChecked()
        {
            byte[] image = new byte[(int)EEPSize.SIZE_8K];
            // Bytes 300 to 599 form one run of 0xFF, bytes 600 to 699 hold the values 1 to 100,
            // and the rest stay zero, so both runs and literals are exercised.
            for (int i = 300; i < 600; i++)
                image[i] = 0xFF;
            for (int i = 600; i < 700; i++)
                image[i] = (byte)(i % 200 + 1);
            WriteEEProm eep = new WriteEEProm { EEPROM = image };

            EEPBlock[] blocks;
            Assert.True(eep.GetBlocks(out blocks, 100, 1000, true));
            ReadEEProm read = new ReadEEProm(EEPSize.SIZE_8K);
            Assert.True(read.SetBlocks(blocks, 100));

            Assert.Equal(image[100..1100], read.EEPROM[100..1100]);
            // Byte 1100 lies just past the range of 100 bytes plus 1000, so the test expects
            // SetBlocks to leave it at 0xCC.
            Assert.Equal(0xCC, read.EEPROM[1100]);
            // The writer's checksum must match the reader's over the same range, and a value one
            // higher must be refused.
            Assert.True(read.ValidateTotalChecksum(100, 1000, eep.Checksum));
            Assert.False(read.ValidateTotalChecksum(100, 1000, (byte)(eep.Checksum + 1)));
        }

        [Fact]
        public void SetProductionData_RefusesValuesTooLarge()
        {
            WriteEEProm eep = new WriteEEProm { EEPROM = new byte[(int)EEPSize.SIZE_8K] };
            string sErr;
            // The first and sixth arguments must fit in 24 bits, and 0x1000000 is one too many;
            // the third to fifth must fit in a byte, so 256 fails. Each failure names its field in
            // sErr.
            Assert.False(eep.SetProductionData(0x1000000, 1, 1, 1, 1, 1, out sErr));
            Assert.Equal("Master-Passwort zu groß", sErr);
            Assert.False(eep.SetProductionData(1, 1, 1, 1, 1, 0x1000000, out sErr));
            Assert.Equal("Einzeladresse zu groß", sErr);
            Assert.False(eep.SetProductionData(1, 1, 256, 1, 1, 1, out sErr));
            Assert.Equal("KundenID zu groß", sErr);
            Assert.False(eep.SetProductionData(1, 1, 1, 256, 1, 1, out sErr));
            Assert.Equal("HerstellerID zu groß", sErr);
            Assert.False(eep.SetProductionData(1, 1, 1, 1, 256, 1, out sErr));
            Assert.Equal("ReserveID zu groß", sErr);
            // The largest accepted values, including 0xFFFFFFFF as the second argument; only bytes
            // 20 to 22 are checked afterwards.
            Assert.True(eep.SetProductionData(0xFFFFFF, 0xFFFFFFFF, 255, 255, 255, 0xFFFFFF, out sErr));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, eep.EEPROM[20..23]);
        }

        [Fact]
        public void DeviceData_GivesEachRelayItsOwnSpecialDay()
        {
            // A 36-byte reply starting with 'H' carries one special-day byte per relay at offsets
            // 26 to 31, set here to 1 through 6.
            byte[] reply = new byte[36];
            reply[0] = (byte)'H';
            for (int i = 0; i < 6; i++)
                reply[26 + i] = (byte)(i + 1);
            DeviceData data = new DeviceData();
            data.Init(reply, true);

            // RELAY_0 has no special-day byte and yields -1.
            Assert.Equal(-1, data.GetSpecialDay(ERelayID.RELAY_0));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Relays.Select(data.GetSpecialDay));
        }

        [Fact]
        public void Compression_RoundTrips()
        {
            byte[] data = Encoding.ASCII.GetBytes(new string('x', 100000) + "end");
            FileInfo fiData = new FileInfo(TempFile(".bin", data));
            Assert.True(CUtilCompression.CompressFile(fiData, ".gz") > 0);
            FileInfo fiGz = new FileInfo(fiData.FullName + ".gz");
            // Compressing an existing .gz file returns 0, while plain data returns a positive
            // value.
            Assert.Equal(0, CUtilCompression.CompressFile(fiGz, ".gz"));

            CUtilCompression.DecompressFile(fiGz, fiData.FullName + ".out");
            Assert.Equal(data, File.ReadAllBytes(fiData.FullName + ".out"));
            Assert.Equal(data, CUtilCompression.DecompressFileToArray(fiGz));

            MemoryStream copy = new MemoryStream();
            CUtilCompression.CopyStream(new MemoryStream(data), copy);
            Assert.Equal(data, copy.ToArray());
            copy = new MemoryStream();
            CUtilCompression.CopyTo(new MemoryStream(data), copy, 7);
            Assert.Equal(data, copy.ToArray());
        }

        [Fact]
        public void IsBitSet_TellsWhetherTheBitIsSet()
        {
            // 0x05 is binary 101, so bit 0 is set and bit 1 is clear; bit 7 is the top bit of
            // 0x80.
            Assert.True(CUtilityBitFunctions.IsBitSet(0x05, 0));
            Assert.False(CUtilityBitFunctions.IsBitSet(0x05, 1));
            Assert.True(CUtilityBitFunctions.IsBitSet(0x80, 7));
        }
    }
}
