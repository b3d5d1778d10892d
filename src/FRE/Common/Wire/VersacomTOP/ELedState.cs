/*
 * Declares EEPROM capacities as byte counts, 8192 through 262144, and two LED identifiers.
 */
namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    // --------------------------------------
    public enum EEPSize
    {
        SIZE_8K  = 8192,
        SIZE_16K = 16384,
        SIZE_64K = 65536,
        SIZE_256K = 262144,
    }

    // --------------------------------------
    public enum ELED
    {
        Communication,
        Operation,
    }
}
