/*
 * Sums the first iCheckLen bytes into one byte, wrapping modulo 256, for message checksums.
 */
namespace Brivetec.FRE.Common
{
   public static class CFRE_Checksum
   {
      public static byte calc(byte[] abtMessage, int iCheckLen)
      {
			byte abtRet=0;
			for (int i=0;i<iCheckLen;i++)
			{
				abtRet += (abtMessage[i]);
         }
         return abtRet;
      }
   }
}
