namespace Brivetec.Utility
{
    public static class CUtilityBitFunctions
    {
        /// <summary>
        /// check for bit is set
        /// </summary>
        public static bool IsBitSet(byte b, int pos)
        {
            // pos is expected to be between 0 and 7.
            return (b & (1 << pos)) != 0;
        }
    }
}
