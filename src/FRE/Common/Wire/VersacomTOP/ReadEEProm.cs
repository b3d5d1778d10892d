/*
 * Holds an EEPROM image read from a device and decodes fields from it. The array is sized from the
 * EEPSize value and prefilled. SetBlocks then fills it by decoding blocks in sequence,
 * ValidateTotalChecksum checks it against a one-byte sum, and Save writes it to a file.
 * GetProductionData reads the production fields at the same offsets that
 * WriteEEProm.SetProductionData writes them.
 */
using System;
using System.IO;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public class ReadEEProm
    {
	    public EEPSize EEPROMSize
        {
            get;
            set;
        }
 	    public byte[] EEPROM
        {
            get;
            set;
        }
     
        internal bool Loaded
        { 
            get;
            set;
        }
      
	    /// <summary>
	    /// The enum value is used directly as the byte count, and every byte starts as 204 until
	    /// blocks are decoded into it.
	    /// </summary>
	    public ReadEEProm(EEPSize size)        
        {
            EEPROMSize=size;
            EEPROM = new byte[(int)size];
            for(int i=0; i<(int)size;i++)
               EEPROM[i]=204;
            Loaded = false;
        }
        public bool Save(string sEEPromFile)
        {
            using FileStream fsOut = new FileStream(sEEPromFile, FileMode.Create, FileAccess.ReadWrite,FileShare.Read);
            BinaryWriter bwOut =new BinaryWriter(fsOut);
            // Writes exactly EEPROMSize bytes, whatever the array length.
            bwOut.Write(EEPROM, 0, (int)EEPROMSize);
            System.Diagnostics.Debug.WriteLine("FREVersacom-SaveEEProm OK: File=" + sEEPromFile);
            bwOut.Flush();
            bwOut.Close();
            // Returns the Loaded flag, not whether the write succeeded.
            return Loaded;
        }
        public bool GetProductionData(out int iMasterPWD, out int iSerialNumber,
                                       out DateTime dt, out int iCustomerVer,
                                       out int iManufacturerVer, out int iReservedVer,
                                       out int iEinzeladresse)
        {
            iMasterPWD = 0;
            iSerialNumber = 0;
            iCustomerVer = 0;
            iManufacturerVer = 0;
            iReservedVer = 0;
            iEinzeladresse = 0;
            byte tmonth, tday, thour, tmin;
            // The master password is 24 bits big-endian in bytes 1 to 3, the serial number 32 bits
            // in bytes 4 to 7, and the single address 24 bits in bytes 20 to 22; for example bytes
            // 0x01, 0x02, 0x03 give 0x010203 = 66051.
            int i1 = EEPROM[1] << 16;
            int i2 = EEPROM[2] << 8;
            int i3 = EEPROM[3];
            iMasterPWD = i1 + i2 + i3;
            i1 = EEPROM[4] << 24;
            i2 = EEPROM[5] << 16;
            i3 = EEPROM[6] << 8;
            int i4 = EEPROM[7];
            iSerialNumber = i1 + i2 + i3 + i4;
            i1 = EEPROM[20] << 16;
            i2 = EEPROM[21] << 8;
            i3 = EEPROM[22];
            iEinzeladresse = i1 + i2 + i3;
            tmonth = EEPROM[9];
            tday = EEPROM[8];
            thour = EEPROM[11];
            tmin = EEPROM[12];
            // An out-of-range month or day falls back to 1 so the DateTime constructor does not
            // throw, and the year byte is an offset from 2000. For example, year byte 24, month 2
            // and day 30 give 29 days in February 2024, so the day becomes 1.
            if (tmonth <= 0 || tmonth > 12) tmonth = 1;
            if (tday <= 0 || tday > DateTime.DaysInMonth(EEPROM[10] + 2000, tmonth)) tday = 1;
            if (thour < 0 || thour > 23) thour = 0;
            if (tmin < 0 || tmin > 59) tmin = 0;
            dt = new DateTime(
               EEPROM[10] + 2000,
               tmonth,
               tday,
               thour,
               tmin,
               0);
            iCustomerVer = EEPROM[13];
            iManufacturerVer = EEPROM[14];
            iReservedVer = EEPROM[15];
            return true;
        }

        public bool SetBlocks(EEPBlock[] blocks, int iStart)
        {
            // Each block advances the shared position through the ref argument, so blocks decode
            // one after another; the first block that fails stops the loop and the result is
            // false.
            int iEEPRomPosition = iStart;
            bool bRetVal = true;
            for (int i = 0; i < blocks.Length; i++)
            {
                if (blocks[i].ToEEProm(EEPROM, ref iEEPRomPosition) == false)
                {
                    bRetVal = false;
                    break;
                }
            }
            return bRetVal;
        }
        public bool ValidateTotalChecksum(int iStart, int iLength, byte checksum)
        {
            byte csReadEEPROM = 0;

            // Sums iLength bytes from iStart, wrapping at 256 just like GetTotalChecksum on the
            // write side; an iLength of 0 gives a sum of 0.
            for (int i = iStart; i <= iStart + iLength - 1; i++)
            {
                csReadEEPROM += EEPROM[i];
            }
            System.Diagnostics.Debug.WriteLine(
              "FREVersacom CheckSum ReadEEProm: eep=" + csReadEEPROM.ToString("X2") + " validate=" + checksum.ToString("X2"));
            return (csReadEEPROM == checksum);
        }
    
    
    }
}
