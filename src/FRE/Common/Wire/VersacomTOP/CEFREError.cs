/*
 * Defines the error codes reported by the FRE wire commands and the device type codes they compare
 * against. EFREError counts up from 0 in declaration order, so the trailing comments give each
 * value and inserting a member shifts every later one.
 */
namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public enum EFREError
    {
        NoError = 0,
        Unknown, // = 1
        RS232_Timeout, // = 2
        Checksum, // = 3
        DataTransfer, // = 4
        EEPROMAccess, // = 5
        Password, // = 6
        NoValidPasswords, // = 7
        Security, // = 8
        EEPromSize, // = 9
        FirmwareVersion, // = 10

        EEGType, // = 11
        Testsystem, // = 12
        GetWriteBlocks, // = 13
        OutOfEEProm, // = 14
        NoDeviceCommunication, // = 15
        UnknownDevice, // = 16
        UnsupportedDevice, // = 17

        UnsupportedFeature, // = 18
        ComPortNotAvailable,    // = 19
        ComPortOpen,    // = 20
    }

    // --------------------------------------
    public enum EFREDevice
    {
        None = 0,
        /// <summary>
        /// Each device value is one byte between 0x41 and 0x5A with gaps, so casting an arbitrary
        /// byte can give an unnamed value.
        /// </summary>
        EK493_GP32 = 0x41,
        EK793A = 0x43,
        EK794A_EEG = 0x44,
        EK693_EK893_EEG = 0x45,
        EK893A_EEG = 0x46,
        EK417_Testsystem_GP32 = 0x47,
        EK593 = 0x4B,
        EK593A = 0x4D,
        EK417_Testsystem_AC60 = 0x4F,
        EK417_Testsystem_AB32 = 0x50,
        EK794 = 0x52,
        EK794A = 0x53,
        EK417_Testsystem = 0x54,
        EK893A = 0x55,
        EK793 = 0x57,
        EK393_EK693_EK893 = 0x5A,
    }
}
