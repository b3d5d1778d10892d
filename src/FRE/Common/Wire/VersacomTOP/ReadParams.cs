/*
 * Reads a byte range of the device EEPROM over a serial port and appends it to a caller's list as
 * EEPBlock objects. Execute opens the port, runs InitSequence, validates the range, then picks one
 * of two protocols. Standard devices answer a 'D' request with a first block, then answer 'I'
 * requests with 'H' blocks until a 'J' frame carries the final checksum. EK493_GP32 devices are
 * read in fixed 32-byte blocks plus a shorter remainder. Finish and port closing run in finally,
 * and any exception becomes a false result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
	public class ReadParams : Command
	{
		/// <summary>
		/// Retry loops run while iRepeat &lt;= MAX_REPEAT, so a value of 1 allows two repeat
		/// requests after the first failed response.
		/// </summary>
		internal const int MAX_REPEAT = 1;

		/// <summary>
		/// Set by Execute, possibly filled in by CheckStartEnd, and read by the message builders
		/// and HandleSansicomRead.
		/// </summary>
		private int m_EEPROMReadLength = 0;
		private int m_EEPROMStartPosition = 0;

        public ReadParams(System.IO.Ports.SerialPort comPort, List<int> lstPasswords, List<EFREDevice> lstDevicesSupported)
            : base(comPort, lstPasswords, lstDevicesSupported)
		{
		}

		/// <summary>
		/// blocks is appended to, not cleared, and keeps any blocks read before a failure. checksum
		/// is set only by the standard path's 'J' frame. iRead reports the length after
		/// CheckStartEnd, so passing 0 yields the computed length.
		/// </summary>
		public bool Execute(List<EEPBlock> blocks, int iEEPROMStartPosition, int iBytesToRead, out byte checksum, out int iRead)
		{
			bool bSuccess = false;
			bool bInitSuccess = false;
            bool bLast = false;

			m_EEPROMStartPosition = iEEPROMStartPosition;
			m_EEPROMReadLength = iBytesToRead;
            checksum = 0;
            iRead = 0;
			try
			{
				OpenComPort();
				// finally calls Finish only when bInitSuccess came back true.
				InitSequence(out bInitSuccess);
				CheckStartEnd();
                iRead = m_EEPROMReadLength;
				if (FREType != EFREDevice.EK493_GP32) //standard FRE
				{
					EEPBlock block;
					ReadEEPromFirstBlock(out block);
					blocks.Add(block);
					if (UpdateProgress != null)
						UpdateProgress(1);

					while (!bLast)
					{
						ReadEEPromNextBlock(out block, out bLast, out checksum);
						if (block != null)
						{
							blocks.Add(block);
							if (UpdateProgress != null)
							{
								// Progress rises 0.7 percent per block and is capped at 100, so 50
								// blocks report 35. The final 100 is sent after the 'J' frame.
								int iPercentage = (int)(blocks.Count*0.7);
                                if (iPercentage > 100)
                                    iPercentage = 100;
                                Debug.WriteLine("OTTO FREVErsacom-ReadParams percentage=" + iPercentage + "blockcount." + blocks.Count);
								UpdateProgress(iPercentage);
							}
						}
					}
					if (UpdateProgress != null)
					{
						UpdateProgress(100);
						Thread.Sleep(TIMEOUT);
					}
				}
				else // special case for Sansicom
				{
					HandleSansicomRead(blocks);
				}
				bSuccess = true;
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

		private void CheckStartEnd()
		{
			// A length of 0 means read to the end: for example, start 0x100 on a device reporting
			// 0x800 bytes gives length 0x700. A negative start, or a range past the device size,
			// sets OutOfEEProm and throws.
			if (m_EEPROMReadLength == 0)
				m_EEPROMReadLength = (int)EEPROMSizeDevice - m_EEPROMStartPosition;
			if (m_EEPROMStartPosition < 0 || m_EEPROMReadLength < 1 ||
				m_EEPROMStartPosition + m_EEPROMReadLength > (int)EEPROMSizeDevice)
			{
				LastError = EFREError.OutOfEEProm;
				throw new Exception("ReadParams Error: Code=" + LastError);
			}

			Debug.WriteLine("FREVErsacom-ReadParams CheckStartEnd OK");
		}

		private void ReadEEPromFirstBlock(out EEPBlock block)
		{
			byte[] baResponse;
			byte[] baSetMsg = GetMsg_ReadEEPromFirstBlock();
			write(baSetMsg);
			// The first block gets no repeat request: a response not starting with 'H' throws at
			// once.
			read(out baResponse, 38, 500);
			if (!CheckMsg_ReadEEPromFirstBlock(baResponse, out block))
				throw new Exception("ReadEEPromFirstBlock Error: Code=" + baResponse[0]);
		}

		private void ReadEEPromNextBlock(out EEPBlock block, out bool bLast, out byte checksum)
		{
			byte[] baResponse = new byte[1];
			byte[] baSetMsg = GetMsg_ReadEEPromNextBlock();
			write(baSetMsg);
			// On a bad response the '8' request is sent, with a 200 ms sleep between failed tries.
			// The exception carries the first response byte of the last try.
			readIndefinite(out baResponse, 38, TIMEOUT);
			if (!CheckMsg_ReadEEPromNextBlock(baResponse, out block, out bLast, out checksum))
			{
				bool bOK = false;
				int iRepeat = 0;
				baSetMsg = GetMsg_ReadEEPromRepeatBlock();
				while (!bOK && iRepeat <= MAX_REPEAT)
				{
					write(baSetMsg);
					readIndefinite(out baResponse, 38, TIMEOUT);
					bOK = CheckMsg_ReadEEPromNextBlock(baResponse, out block, out bLast, out checksum);
					iRepeat++;
					if (!bOK)
						System.Threading.Thread.Sleep(200);
				}
				if (!bOK)
					throw new Exception("ReadEEPromNextBlock Error: Code=" + baResponse[0]);
			}
		}

		private void HandleSansicomRead(List<EEPBlock> blocks)
		{
			EEPBlock block;
			byte blockChecksum;
			const int SANSICOM_BLOCKSIZE = 32;

			// A length of 100 gives three 32-byte blocks fetched by one 'D' request and two 'I'
			// requests, then a separate 'D' request for the last 4 bytes from start + 96.
			int iCompleteBlocks = m_EEPROMReadLength / SANSICOM_BLOCKSIZE;
			int iModulo = m_EEPROMReadLength % SANSICOM_BLOCKSIZE;
			int iReadStart = m_EEPROMStartPosition;

            double dPercentage = 0;
            int iPercentage = 0;

			if (iCompleteBlocks > 0)
			{
				ReadSansicomFirstBlock(iReadStart, iCompleteBlocks, SANSICOM_BLOCKSIZE, out block, out blockChecksum);
				if (block != null)
				{
					iReadStart += SANSICOM_BLOCKSIZE;
					blocks.Add(block);
                    // The integer division happens before the value is stored in the double, so
                    // three blocks report 33, 66 and 100.
                    dPercentage = (1 * 100) / iCompleteBlocks;
					if (UpdateProgress != null) 
					{
                        iPercentage = (int)Math.Floor(dPercentage);
                        UpdateProgress(iPercentage);
					}
				}
			}
			for (int i = 1; i < iCompleteBlocks; i++)
			{
				ReadSansicomNextBlock(out block, out blockChecksum);
				if (block != null)
				{
					iReadStart += SANSICOM_BLOCKSIZE;
					blocks.Add(block);
                    dPercentage = ((i+1) * 100) / iCompleteBlocks;
					if (UpdateProgress != null)
					{
                        iPercentage = (int)Math.Floor(dPercentage);
                        UpdateProgress(iPercentage);
					}
				}
			}
			if (iCompleteBlocks > 0) // send ACK only if CompleteBlocks received
			{
				// Each 'D' request sequence is closed with an extra 'I' byte that expects no
				// reply.
				WriteSansicomEndRead();
			}
			
			if (iModulo > 0)
			{
				// The remainder is requested as one block whose length is iModulo, so its check
				// accepts responses of up to iModulo + 2 bytes.
				ReadSansicomFirstBlock(iReadStart, 1, iModulo, out block, out blockChecksum);
				if (block != null)
				{
					iReadStart += iModulo;
					blocks.Add(block);
				}
			}
			if (iModulo > 0) // send ACK only if remaining bytes received
			{
				WriteSansicomEndRead();
			}

			if (UpdateProgress != null)
			{
				UpdateProgress(100);
				Thread.Sleep(TIMEOUT);
			}
		}
        
		private void ReadSansicomFirstBlock(int startPos, int numBlocks, int lenBlock, out EEPBlock block, out byte blockChecksum)
		{
			byte[] baResponse;
			int lenResponse;
			byte[] baSetMsg = GetMsg_ReadSansicomFirstBlock(startPos, numBlocks, lenBlock);
			write(baSetMsg);
			// Response space is the block length plus two, for the leading 'H' and the trailing
			// checksum. The error code reported on failure is the third response byte.
			readIndefinite(out baResponse, out lenResponse, lenBlock + 2, TIMEOUT);
			if (!CheckMsg_ReadSansicomBlock(baResponse, lenResponse, lenBlock, out blockChecksum, out block))
				throw new Exception("ReadSansicomFirstBlock Error: Code=" + baResponse[2]);
		}
        
		private void ReadSansicomNextBlock(out EEPBlock block, out byte blockChecksum)
		{
			byte[] baResponse = new byte[1];
			block = null;
			blockChecksum = 0;
			int lenResponse;
			byte[] baSetMsg = GetMsg_ReadSansicomNextBlock();
			write(baSetMsg);
			readIndefinite(out baResponse, out lenResponse, 32 + 2, TIMEOUT);
			if (!CheckMsg_ReadSansicomBlock(baResponse, lenResponse, 32, out blockChecksum, out block))
			{
				bool bOK = false;
				int iRepeat = 0;
				baSetMsg = GetMsg_ReadSansicomRepeatBlock();
				while (!bOK && iRepeat <= MAX_REPEAT)
				{
					write(baSetMsg);
					readIndefinite(out baResponse, out lenResponse, 32 + 2, TIMEOUT);
					bOK = CheckMsg_ReadSansicomBlock(baResponse, lenResponse, 32, out blockChecksum, out block);
					iRepeat++;
					if (!bOK)
						System.Threading.Thread.Sleep(200);
				}
				if (!bOK)
					throw new Exception("ReadSansicomNextBlock Error: Code=" + baResponse[2]);
			}
		}

		private void WriteSansicomEndRead()
		{
			// Reuses the one-byte 'I' message as the end-of-read acknowledgement and reads no
			// response.
			byte[] baSetMsg = GetMsg_ReadSansicomNextBlock();
			write(baSetMsg);
		}

		private byte[] GetMsg_ReadEEPromFirstBlock()
		{
			// Length and start are sent big-endian as 16 bits each, so higher bits are dropped.
			// Byte 7 is the checksum over the first seven bytes.
			byte[] ba = new byte[8] { (byte)'D', 0, 0,
				(byte)(m_EEPROMReadLength >> 8), (byte)(m_EEPROMReadLength & 0x00FF),
				(byte)(m_EEPROMStartPosition >> 8), (byte)(m_EEPROMStartPosition & 0x00FF), 0 };
			ba[7] = CFRE_Checksum.calc(ba, 7);
			return ba;
		}

		private bool CheckMsg_ReadEEPromFirstBlock(byte[] ba, out EEPBlock block)
		{
			block = null;
			if (ba[0] != 'H')
			{
				return false;
			}
			block = new EEPBlock(ba, 1, 5);
			return true;
		}

		private byte[] GetMsg_ReadEEPromNextBlock()
		{
			byte[] ba = new byte[1] { (byte)'I' };
			return ba;
		}

		private byte[] GetMsg_ReadEEPromRepeatBlock()
		{
			byte[] ba = new byte[1] { (byte)'8' };
			return ba;
		}

		private bool CheckMsg_ReadEEPromNextBlock(byte[] ba, out EEPBlock block, out bool bLast, out byte checksum)
		{
			bool bRet = true;
			block = null;
			bLast = false;
            checksum = 0;
			// 'H' carries a data block and 'J' ends the read with the device checksum in ba[1].
			// Any other first byte fails, so the caller re-requests.
			if (ba[0] == 'H')
			{
				block = new EEPBlock(ba, 1, 5);
			}
			else if (ba[0] == 'J')
			{
                bLast = true;
                checksum = ba[1];
                Debug.WriteLine("FREVersacom ReadParams: last block received!");
			}
			else
			{
				bRet = false;
			}
			return bRet;
		}

		private byte[] GetMsg_ReadSansicomFirstBlock(int startPos, int numBlocks, int lenBlock)
		{
			// Same layout as the standard first-block request, except that byte 2 carries the
			// block length and bytes 3 and 4 carry the block count instead of a byte length.
			byte[] ba = new byte[8] { (byte)'D', 0, (byte)lenBlock,
				(byte)(numBlocks >> 8), (byte)(numBlocks & 0x00FF),
				(byte)(startPos >> 8), (byte)(startPos & 0x00FF), 0 };
			ba[7] = CFRE_Checksum.calc(ba, 7);
			return ba;
		}

		private byte[] GetMsg_ReadSansicomNextBlock()
		{
			byte[] ba = new byte[1] { (byte)'I' };
			return ba;
		}

		private byte[] GetMsg_ReadSansicomRepeatBlock()
		{
			byte[] ba = new byte[1] { (byte)'8' };
			return ba;
		}

		private bool CheckMsg_ReadSansicomBlock(byte[] ba, int lenResponse, int lenBlock, out byte blockChecksum, out EEPBlock block)
		{
			blockChecksum = 0;
			block = null;
			// A data frame is 'H', then lenBlock data bytes, then a checksum equal to the byte sum
			// of 'H' and the data, wrapping modulo 256. A 5-byte 'H' 'F' frame with '1' or '6' is
			// logged as a device error, and both failure cases lead the caller to a repeat
			// request.
			if (lenResponse >= 3 && lenResponse <= lenBlock + 2 && ba[0] == 'H' && ChecksumOK(ba, 0, lenBlock, ba[lenBlock + 1]))
			{
				block = new EEPBlock(ba, -1, 1, lenResponse - 2);
				blockChecksum = ba[lenBlock + 1];
				return true;
			}
			else if (lenResponse == 5 && ba[0] == 'H' && ba[1] == 'F' &&
					(ba[2] == '1' || ba[2] == '6') && ba[3] == 0 && ChecksumOK(ba, 0, 3, ba[4]))
			{
				Debug.WriteLine("Versacom-ReadSansicomBlock Error: lenResponse=" + lenResponse + " lenBlock=" + lenBlock + " code=" + ba[2]);
				return false;
			}
			else
			{
				Debug.WriteLine("Versacom-ReadSansicomBlock Undefined Error: lenResponse=" + lenResponse + " lenBlock=" + lenBlock);
				return false;
			}
		}

		/// <summary>
		/// endPos is inclusive, so ChecksumOK(ba, 0, 32, c) sums 33 bytes.
		/// </summary>
		private bool ChecksumOK(byte[] ba, int startPos, int endPos, byte checksum)
		{
			byte sum = 0;
			for (int i = startPos; i <= endPos; i++)
				sum += ba[i];
            Debug.WriteLine("SUM=" + sum + " CHECKSUM=" + checksum);
			return (sum == checksum);
		}
        
	}
}
