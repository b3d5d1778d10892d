/*
 * Writes a range of an EEPROM image held by a WriteEEProm to a device over a serial port. Execute
 * first validates the range, opens the port, and runs the init sequence and device checks. Most
 * devices then get the range as encoded blocks, sent between a start message and an end message
 * that carries the image checksum. EK493_GP32 instead gets raw 32-byte chunks in a separate framed
 * transfer. Progress goes to UpdateProgress, and every failure is thrown as an exception that
 * Execute turns into a false return; the port is closed in every case.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Brivetec.FRE.Common;
using Brivetec.FRE.Common.Wire.VersacomTOP;
namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
   public class WriteParams : Command
   {
		/// <summary>
		/// The send loops run while the counter is at most this value, so each block gets up to
		/// three attempts.
		/// </summary>
		private const int MAX_REPEAT = 2;
		private const int WP_TIMEOUT = 1000;
      private WriteEEProm m_EEProm;
      /// <summary>
      /// Execute sets these before any message is built, and the frame builders and range check
      /// read them.
      /// </summary>
      private int m_EEPROMWriteLength = 0;
      private int m_EEPROMStartPosition = 0;
      public WriteParams(SerialPort comPort, List<int> lstPasswords, 
                  List<EFREDevice> lstDevicesSupported, WriteEEProm eeprom) 
             : base(comPort, lstPasswords, lstDevicesSupported)
      {
         m_EEProm = eeprom;
      }
      public bool Execute(int iEEPROMStartPosition, int iBytesToWrite)
      {
         bool bRetVal = false;
         bool bStarted = false;
         m_EEPROMWriteLength = iBytesToWrite;
         m_EEPROMStartPosition = iEEPROMStartPosition;
         EEPBlock[] blocks = null;
         try
         {
            CheckStartEnd();
            OpenComPort();
            // bStarted is only set once the init sequence succeeds, so Finish is skipped if the
            // link never came up.
            InitSequence(out bStarted);
            CheckFeature();
            if (FREType != EFREDevice.EK493_GP32)
            {
               GetBlocks(out blocks);
               WriteEEPromStart();
               Double dPercent;
               int iPercent = 0;
               for (int i = 0; i < blocks.Length; i++)
               {
                  // Integer division happens before the floor, so with 3 blocks the reported
                  // values are 33, 66 and 100.
                  dPercent = ((i + 1) * 100) / blocks.Length;
                  iPercent = (int)Math.Floor(dPercent);
						System.Diagnostics.Debug.WriteLine("FREVErsacom-WriteParams percentage=" + iPercent);
                  if (UpdateProgress != null)
                     UpdateProgress(iPercent);
                  WriteEEPromBlock(blocks[i]);
               }
               // The device sends one intermediate reply per full 1024 bytes before the final
               // reply; for example, 2500 bytes expect 2.
               int iNumReplies = (iBytesToWrite / 1024);
               WriteEEPromEnd(iNumReplies);
            }
            else
            {
               HandleSansicomWrite();
            }
            bRetVal = true;
         }
         catch (Exception e)
         {
            System.Diagnostics.Debug.WriteLine("\r\n" + e.Message + "\r\n");
         }
         finally
         {
            if(bStarted)
               Finish(true);
            CloseComPort();
         }
         return bRetVal;
      }
      private void CheckStartEnd()
      {
         // Start plus length must not pass the image size; for example, start 100 with length 50
         // needs an image of at least 150 bytes.
         if (m_EEPROMStartPosition < 0 || m_EEPROMWriteLength < 1 ||
            (((m_EEPROMStartPosition + m_EEPROMWriteLength) > (int)m_EEProm.EEPROMSize)))
         {
            LastError = EFREError.OutOfEEProm;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
			System.Diagnostics.Debug.WriteLine("FREVErsacom-WriteParams CheckStartEnd OK");
      }
      private void CheckFeature()
      {
         // The checks run in order. The image size must match the device EEPROM size. An EEG image
         // is accepted only by the three EEG device types with firmware 4 or later. A non-EEG
         // image is refused on those types, and test-system types never accept a write. Each
         // failure sets LastError before throwing.
         if(m_EEProm.EEPROMSize != EEPROMSizeDevice)
         {
            LastError = EFREError.EEPromSize;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
         if(m_EEProm.IsEEG &&
            FREType != EFREDevice.EK794A_EEG && 
            FREType != EFREDevice.EK693_EK893_EEG && 
            FREType != EFREDevice.EK893A_EEG )
         {
            LastError = EFREError.EEGType;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
         if(m_EEProm.IsEEG && FirmwareVersion < 4 )
         {
            LastError = EFREError.EEGType;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
         if(m_EEProm.IsEEG == false &&
            (  FREType == EFREDevice.EK794A_EEG ||
               FREType == EFREDevice.EK693_EK893_EEG ||
               FREType == EFREDevice.EK893A_EEG ))
         {
            LastError = EFREError.EEGType;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
         if(FREType == EFREDevice.EK417_Testsystem_GP32 ||
            FREType == EFREDevice.EK417_Testsystem_AC60 ||
            FREType == EFREDevice.EK417_Testsystem_AB32 ||
				FREType == EFREDevice.EK417_Testsystem
            )
         {
            LastError = EFREError.Testsystem;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
			System.Diagnostics.Debug.WriteLine("FREVErsacom-WriteParams CheckFeature OK");
      }
      private void GetBlocks(out EEPBlock[] blocks)
      {
         blocks = null;
         // Compressed encoding is requested, so runs of 0x00 or 0xFF become counts; this call also
         // sets m_EEProm.Checksum, which the end message sends, so it must come before
         // WriteEEPromEnd.
         if (m_EEProm.GetBlocks(out blocks, m_EEPROMStartPosition, m_EEPROMWriteLength, true) == false)
         {
            Debug.WriteLine("Codierung Fehlgeschlagen!");
            LastError = EFREError.GetWriteBlocks;
            throw new Exception("WriteParams Error: Code=" + LastError);
         }
      }
      
      private void WriteEEPromStart()
      {
         byte[] recData;
         byte[] msg = GetMsg_WriteEEPromStart();

			write(msg);
         read(out recData, 1, WP_TIMEOUT);
         if (CheckMsg(recData) == false)
            throw new Exception("WriteEEPromStart Error: Code=" + recData[0]);
      }
		private void WriteEEPromBlock(EEPBlock block)
		{
			bool bOk = false;
			int iCounter = 0;
			byte[] recData;
			byte[] msg = GetMsg_WriteEEPromBlock(block);
			recData = new byte[1];
			// The unchanged message is resent up to three times with 200 ms pauses, and the
			// exception carries the last reply byte.
			while (!bOk && iCounter <= MAX_REPEAT)
			{
				write(msg);
				read(out recData, 1, WP_TIMEOUT);
				bOk = CheckMsg(recData);
				iCounter++;
				if (!bOk)
					Thread.Sleep(200);
			}
			if (!bOk)
				throw new Exception("WriteEEPromBlock Error: Code=" + recData[0]);
		}

		private void WriteEEPromEnd(int numReplies)
		{
			byte[] recData;
			byte[] msg = GetMsg_WriteEEPromEnd(m_EEProm.Checksum);

			write(msg);

			// Each intermediate reply must be 0x51, and the final reply is checked with the common
			// CheckMsg.
			for (int i = 0; i < numReplies; i++)
			{
				read(out recData, 1, WP_TIMEOUT);
				if (CheckMsg_WriteEEPromEnd(recData) == false)
					throw new Exception("WriteEEPromEnd Error: Code=" + recData[0]);
			}
			read(out recData, 1, WP_TIMEOUT);
			if (CheckMsg(recData) == false)
				throw new Exception("WriteEEPromEnd Error: Code=" + recData[0]);
		}

		//_______________________________________________________________________________________________________
		//
		//        sansicom handle
		//_______________________________________________________________________________________________________
		private void HandleSansicomWrite()
		{
			// Splits the range into full 32-byte chunks plus a remainder. For example, 70 bytes
			// give a header for 2 blocks of 32, two chunks and an end reply, then a header for 1
			// block of 6 at start+64, that chunk and a second end reply.
			int numBlocks = m_EEPROMWriteLength / 32;
			int lenLast = m_EEPROMWriteLength % 32;
			int iEEPromPos = m_EEPROMStartPosition;
			Double dPercent = 0;
			int iPercent = 0;
			if (numBlocks >= 1)
			{
				// The first chunk goes right after its header, so the loop below starts at index
				// 1.
				WriteSansicomFirstBlock(iEEPromPos, numBlocks, 32);
				WriteSansicomNextBlock(iEEPromPos, 32);
				iEEPromPos += 32;
				// Integer division: with 3 blocks the first step reports 33.
				dPercent = 100 / numBlocks;
				if (UpdateProgress != null)
				{
					iPercent = (int)Math.Floor(dPercent);
					this.UpdateProgress.Invoke(iPercent);
				}
			}
			for (int i = 1; i < numBlocks; i++)
			{
				WriteSansicomNextBlock(iEEPromPos, 32);
				iEEPromPos += 32;
				dPercent = ((i + 1) * 100) / numBlocks;
				if (UpdateProgress != null)
				{
					iPercent = (int)Math.Floor(dPercent);
					this.UpdateProgress.Invoke(iPercent);
				}
			}
			if (numBlocks >= 1)
			{
				ReadSansicomEndWrite();
			}
			if (lenLast > 0)
			{
				WriteSansicomFirstBlock(iEEPromPos, 1, lenLast);
				WriteSansicomNextBlock(iEEPromPos, lenLast);
			}
			if (lenLast > 0)
			{
				ReadSansicomEndWrite();
			}
			if (UpdateProgress != null)
			{
				this.UpdateProgress.Invoke(100);
				// The wait of TIMEOUT milliseconds happens only when a progress callback is set.
				Thread.Sleep(TIMEOUT);
			}
		}
		private void WriteSansicomFirstBlock(int startPos, int numBlocks, int lenBlock)
		{
			byte[] recData;
			byte[] msg = GetMsg_WriteSansicomFirstBlock(startPos, numBlocks, lenBlock);
			write(msg);
			read(out recData, 1, WP_TIMEOUT);
			if (CheckMsg_WriteSansicomBlock(recData) == false)
				throw new Exception("WriteSansicomFirstBlock Error: Code=" + recData[0]);
		}

		private void WriteSansicomNextBlock(int iEEPromPos, int iLen)
		{
			bool bOk = false;
			int iCounter = 0;
			byte[] recData;
			byte[] msg = GetMsg_WriteSansicomNextBlock(iEEPromPos, iLen);
			recData = new byte[1];
			while (!bOk && iCounter <= MAX_REPEAT)
			{
				write(msg);
				read(out recData, 1, WP_TIMEOUT);
				bOk = CheckMsg_WriteSansicomBlock(recData);
				iCounter++;
				if (!bOk)
					Thread.Sleep(200);
			}
			if (!bOk)
				throw new Exception("WriteSansicomNextBlock Error: Code=" + recData[0]);
		}

		private void ReadSansicomEndWrite()
		{
			byte[] recData = new byte[1];
			// A read failure is only logged, and the reply check below still decides whether to
			// throw.
			try
			{
				read(out recData, 1, WP_TIMEOUT);
			}
			catch (Exception e)
			{
				System.Diagnostics.Debug.WriteLine("\r\nFREVersacom ReadSansicomEndWrite exception: " + e.Message + "\r\n");
			}
			if (CheckMsg_ReadSansicomEndWrite(recData) == false)
				throw new Exception("FREVersacom ReadSansicomEndWrite Error: Code=" + recData[0]);
		}
      //_________________________________________________________________________
      // 
      //             Nachrichten bauen
      //_________________________________________________________________________
      private byte[] GetMsg_WriteEEPromStart()
      {
         byte[] msg = new byte[8];

         msg[0] = (byte)'E';
         // The frame is 'E', two zero bytes, the length big-endian in bytes 3 to 4, the start
         // big-endian in bytes 5 to 6, and the byte sum of bytes 0 to 6 in byte 7; for example, a
         // length of 1024 gives 0x04, 0x00.
         msg[3] = (byte)(m_EEPROMWriteLength >> 8);
         msg[4] = (byte)(m_EEPROMWriteLength & 0xFF);
         msg[5] = (byte)(m_EEPROMStartPosition >> 8);
         msg[6] = (byte)(m_EEPROMStartPosition & 0xFF);
         msg[7] = CFRE_Checksum.calc(msg, 7);
         return msg;
      }
      private byte[] GetMsg_WriteEEPromBlock(EEPBlock block)
      {
         // The 38-byte frame is 'H', the block code from index 1, the block data from index 5, and
         // the byte sum of the first 37 bytes in the last byte.
         byte[] msg = new byte[38];
         msg[0] = (byte)'H';
         Array.Copy(block.Code, 0, msg, 1, EEPBlock.CODEBYTES);
         Array.Copy(block.Data, 0, msg, 5, EEPBlock.SIZE);
         msg[37] = CFRE_Checksum.calc(msg, 37);
         return msg;
      }

      private byte[] GetMsg_WriteEEPromEnd(byte checksum)
      {
         byte[] msg = new byte[3];
         // The 3-byte frame is 'J', the image checksum from GetBlocks, then the byte sum of those
         // two bytes.
         msg[0] = (byte)'J';
         msg[1] = checksum;
         msg[2] = CFRE_Checksum.calc(msg, 2);
         return msg;
      }
      private bool CheckMsg_WriteEEPromEnd(byte[] ba)
      {
         return ba[0] == 0x51;
      }
      private byte[] GetMsg_WriteSansicomFirstBlock(int startPos, int numBlocks, int lenBlock)
      {
         byte[] msg = new byte[8];
         // Byte 1 stays zero and byte 2 holds the chunk length, which is at most 32 here, so it
         // fits one byte; the count goes in bytes 3 to 4 and the start in bytes 5 to 6, both
         // big-endian.
         msg[0] = (byte)'P';
			msg[2] = (byte)lenBlock;
         msg[3] = (byte)(numBlocks >> 8);
         msg[4] = (byte)(numBlocks & 0xFF);
         msg[5] = (byte)(startPos >> 8);
         msg[6] = (byte)(startPos & 0xFF);
         msg[7] = CFRE_Checksum.calc(msg, 7);
         return msg;
      }
      private byte[] GetMsg_WriteSansicomNextBlock(int iEEPromPos, int iLen)
      {
         // iLen image bytes sit between 'H' and a trailing byte sum, so a 32-byte chunk becomes a
         // 34-byte frame.
         byte[] msg = new byte[iLen + 2];
         msg[0] = (byte)'H';
         Array.Copy(m_EEProm.EEPROM, iEEPromPos, msg, 1, iLen);
         msg[(iLen + 1)] = CFRE_Checksum.calc(msg, iLen + 1);
         return msg;
      }
      private bool CheckMsg_WriteSansicomBlock(byte[] ba)
      {
         // 0x49 is the only reply accepted for a header or chunk.
         return ba[0] == 0x49;
      }
      private bool CheckMsg_ReadSansicomEndWrite(byte[] ba)
      {
         // 0x4A is the only reply accepted at the end of a chunk sequence.
         return ba[0] == 0x4A;
      }
   }
}
