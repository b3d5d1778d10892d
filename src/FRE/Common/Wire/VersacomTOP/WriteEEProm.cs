using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Brivetec.FRE.Common.Wire;
using Brivetec.FRE.Common.Wire.VersacomTOP;
using Brivetec.Utility;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
	/// <summary>
	/// The in-memory parameter image to be written, along with the delay-time randomisation and
	/// block building.
	/// </summary>
	public class WriteEEProm
	{
		/*
          Die im RAM gehaltenen Parameter	
         */
		public byte[] EEPROM
		{
			get;
			set;
		}

		public byte Checksum
		{
			get;
			set;
		}
		public bool IsEEG
		{
			get;
			set;
		}
		public EEPSize EEPROMSize
		{
			get;
			set;
		}

		public bool Loaded
		{
			get;
			set;
		}
		private EEPManager EEP_Manager
		{
			get;
			set;
		}
		private List<DelayEntry> DelayEntries = null;
		private Dictionary<int, int> DelayTimes = null;
		private Random rnd = null;
		public WriteEEProm()
		{
			Loaded = false;
			Checksum = 0;
			EEP_Manager = new EEPManager();
			DelayEntries = new List<DelayEntry>();
			DelayTimes = new Dictionary<int, int>();
			rnd = new Random();
		}
		/// <summary>
		/// determine whether a device has the EEG variant
		/// </summary>
		/// 
		/// <seealso cref="IsEEG"/>
		/// 
		/// <returns>TRUE or FALSE whether device is an EEG variant</returns>
		private bool CheckIsEEG()
		{
			bool bIsEEG = false;
			// 8K images are never EEG; for other sizes the flag is read from byte 42.
			if (EEPROM.Length != (int)EEPSize.SIZE_8K)
			{
				bIsEEG = (EEPROM[42] == 0x01);
			}
			return bIsEEG;
		}
		public bool Load(string sParamsFile, string sDelayFile)
		{
			bool bRetVal = LoadEEPROM(sParamsFile);
			if (bRetVal == false)
				return bRetVal;
			IsEEG = CheckIsEEG();
			if (string.IsNullOrEmpty(sDelayFile) == false)
				bRetVal = LoadDelayData(sDelayFile);

			return bRetVal;
		}

		/// <summary>
		/// load the parameter data
		/// </summary>
		/// 
		/// <param name="fiParamsFile">file containing the parameter data</param>
		/// <param name="sDelayFile">file containing the delay time data</param>
		/// 
		/// <see cref="Brivetec.Utility.CUtilCompression"/>
		/// 
		/// <returns>
		/// TRUE if everything was ok - even if delay time data is not present
		/// FALSE if something went wrong
		///</returns>
		public bool Load(FileInfo fiParamsFile, string sDelayFile)
		{
			bool bRetVal=false;
			if (fiParamsFile.Extension == ".gz")
			{
				EEPROM = CUtilCompression.DecompressFileToArray(fiParamsFile);
				// The image size must equal one of the EEPSize values exactly, or loading fails.
				if (Enum.IsDefined(typeof(EEPSize), EEPROM.Length))
				{
					EEPROMSize = (EEPSize)EEPROM.Length;
					bRetVal = true;
					Loaded = true;
					System.Diagnostics.Debug.WriteLine("FREVersacom-LoadEEProm OK: FileLen=" + EEPROM.Length);
				}
				else
				{
					System.Diagnostics.Debug.WriteLine("FREVersacom-LoadEEProm Error: FileLen="
											+ EEPROM.Length + " EEProm.Length=" + EEPROM.Length);
					EEPROMSize = 0;
					Loaded = false;
					return bRetVal;
				}
			}
			else
			{
				// we do not know this format - so load it the old way
				bRetVal = LoadEEPROM(fiParamsFile.FullName);
				if (bRetVal == false)
					return bRetVal;
			}
			IsEEG = CheckIsEEG();
			if (string.IsNullOrEmpty(sDelayFile) == false)
			{
				bRetVal = LoadDelayData(sDelayFile);
			}
			return bRetVal;
		}
		private bool LoadEEPROM(string sParamsFile)
		{
			bool bRetVal = false;
			if (File.Exists(sParamsFile) == false)
			{
				return bRetVal;
			}
			FileStream fsIn = new FileStream(sParamsFile, FileMode.Open, FileAccess.Read);
			BinaryReader brIn = new BinaryReader(fsIn);
			int fileLen = (int)brIn.BaseStream.Length;
			EEPROM = brIn.ReadBytes(fileLen);
			if (Enum.IsDefined(typeof(EEPSize), fileLen))
			{
				EEPROMSize = (EEPSize)EEPROM.Length;
				System.Diagnostics.Debug.WriteLine("FREVersacom-LoadEEProm OK: File=" + sParamsFile);
				Loaded = true;
				bRetVal = true;
			}
			else
			{
				System.Diagnostics.Debug.WriteLine("FREVersacom-LoadEEProm Error: FileLen="
										+ fileLen + " EEProm.Length=" + EEPROM.Length);
				EEPROMSize = 0;
				Loaded = false;
			}
			fsIn.Close();
			brIn.Close();
			return bRetVal;
		}
		private bool LoadDelayData(string sDelayFile)
		{
			bool bRetVal = false;
			if (File.Exists(sDelayFile) == false)
			{
				return bRetVal;
			}
			StreamReader DatenstromLeser = new StreamReader(sDelayFile, System.Text.Encoding.Default);
			string fileContent = DatenstromLeser.ReadToEnd();
			DatenstromLeser.Close();
			Debug.WriteLine(fileContent);
			bRetVal = ParseDelayData(fileContent);
			return bRetVal;
		}
		private bool ParseDelayData(string sDelayData)
		{
			bool bRetVal = true;
			DelayEntries.Clear();
			// This marker text means there are no random delays; the entry list stays empty and
			// the load succeeds.
			if (sDelayData.Contains("keine RELAIS mit zufälliger Verzögerungszeit!"))
			{
				return true;
			}
			string[] readText = Regex.Split(sDelayData, "\r\n");

			foreach (string s in readText)
			{
				if (s.Length < 1)
					continue;
				if (s.Contains("RELAIS"))
					continue;
				DelayEntry de = new DelayEntry();
				string[] entries = s.Split(';');
				foreach (string e in entries)
				{
					// Each line holds semicolon-separated "key:value" pairs; a malformed number
					// throws instead of returning false.
					string[] part = e.Split(':');
					if (part[0].Contains("Adresse"))
					{
						de.Adresse = long.Parse(part[1]);
					}
					else if (part[0].Contains("Verzögerung"))
					{
						de.DelayTime = int.Parse(part[1]);
					}
					else if (part[0].Contains("ID"))
					{
						string idPart = part[1].Replace('}', ' ').Trim();
						de.ID = int.Parse(idPart);
					}
				}
				DelayEntries.Add(de);
			}
			// More than 60 entries is rejected, but they have already been parsed into the list.
			if (DelayEntries.Count > 60)
			{
				bRetVal = false;
			}
			return bRetVal;
		}
		public bool SetDelayData()
		{
			RandomizeDelayTimes();
			byte hiByte;
			foreach (var de in DelayEntries)
			{
				// The upper bit of the high byte is set as a flag, so delays must fit in 15 bits,
				// e.g. 300 (0x012C) is stored as 0x81 0x2C.
				hiByte = (byte)(DelayTimes[de.ID] >> 8);
				hiByte |= 0x80;
				EEPROM[de.Adresse] = hiByte;
				EEPROM[de.Adresse + 1] = (byte)(DelayTimes[de.ID]);
				System.Diagnostics.Debug.WriteLine("FREVersacom-DelayEntry Address=" + de.Adresse + "/0x" + de.Adresse.ToString("X")
					+ " Delay=" + DelayTimes[de.ID] + "/0x" + DelayTimes[de.ID].ToString("X"));
			}
			return true;
		}
		private void RandomizeDelayTimes()
		{
			DelayTimes.Clear();
			foreach (var de in DelayEntries)
			{
				// Entries that share an ID get the same random value, drawn once per ID.
				if (DelayTimes.ContainsKey(de.ID) == false)
				{
					// The upper bound is exclusive: the result lies between 0 and DelayTime-1, and
					// a DelayTime of 0 gives 0.
					DelayTimes.Add(de.ID, rnd.Next(0, de.DelayTime));
				}
			}
		}
		public bool SetProductionData(uint iMasterPWD, uint iSerialNumber, ushort iCustomerID,
									ushort iManufacturerID, ushort iReserved, uint iEinzeladresse,
									out string sErr)
		{
			sErr = string.Empty;
			if (iMasterPWD > 0xFFFFFF)
			{
				sErr = "Master-Passwort zu groß";
				return false;
			}
			// This check can never fail for a uint; the serial number fills all 4 bytes.
			if (iSerialNumber > UInt32.MaxValue)
			{
				sErr = "Serien-Nummer zu groß";
				return false;
			}
			if (iEinzeladresse > 0xFFFFFF)
			{
				sErr = "Einzeladresse zu groß";
				return false;
			}
			if (iCustomerID > Byte.MaxValue)
			{
				sErr = "KundenID zu groß";
				return false;
			}
			if (iManufacturerID > Byte.MaxValue)
			{
				sErr = "HerstellerID zu groß";
				return false;
			}
			if (iReserved > Byte.MaxValue)
			{
				sErr = "ReserveID zu groß";
				return false;
			}
			EEPROM[1] = (byte)(iMasterPWD >> 16);		// MSB
			EEPROM[2] = (byte)(iMasterPWD >> 8);
			EEPROM[3] = (byte)(iMasterPWD >> 0);		// LSB

			EEPROM[4] = (byte)(iSerialNumber >> 24);	// MSB
			EEPROM[5] = (byte)(iSerialNumber >> 16);
			EEPROM[6] = (byte)(iSerialNumber >> 8);
			EEPROM[7] = (byte)(iSerialNumber >> 0); 	// LSB

			// Stamps the local time when the data is set; the year is stored minus 2000 in one
			// byte.
			EEPROM[8] = (byte)DateTime.Now.Day;
			EEPROM[9] = (byte)DateTime.Now.Month;
			EEPROM[10] = (byte)(DateTime.Now.Year - 2000);
			EEPROM[11] = (byte)DateTime.Now.Hour;
			EEPROM[12] = (byte)DateTime.Now.Minute;

			EEPROM[13] = (byte)iCustomerID;
			EEPROM[14] = (byte)iManufacturerID;
			EEPROM[15] = (byte)iReserved;

			EEPROM[16] = 0x00;
			EEPROM[17] = 0x01;

			EEPROM[20] = (byte)(iEinzeladresse >> 16);	//MSB
			EEPROM[21] = (byte)(iEinzeladresse >> 8);
			EEPROM[22] = (byte)(iEinzeladresse);		//LSB 

			return true;
		}

		/// <summary>
		/// fill the EEPROM blocks as needed
		/// </summary>
		/// 
		/// <param name="blocks">EEPROM blocks to be set</param>
		/// <param name="iStart">start value within the EEPROM array</param>
		/// <param name="iLen">length that is used up within the EEPROM array</param>
		/// <param name="bCompressed">use 0 or $FF values to flag a run of the same value
		/// true if this method is to be used - false if not</param>
		///
		/// <returns>
		/// TRUE if everything was ok 
		/// FALSE if something went wrong
		///</returns>
		public bool GetBlocks(out EEPBlock[] blocks, int iStart, int iLen, bool bCompressed)
		{
			int iPos = iStart;
			int iStep = 1;
			int iEndPos = iStart + iLen - 1;
			EEP_Manager.ResetBlocks();
			while (iPos <= iEndPos)
			{
				if (bCompressed == true)
				{
					if (EEPROM[iPos] == 0)
					{
						// Runs of 0x00 or 0xFF are collapsed to a count; any other byte is stored
						// literally.
						iStep = ReadAhead(iPos, iEndPos, 0);
						EEP_Manager.AddMultiple00Byte(iStep);
					}
					else if (EEPROM[iPos] == 0xFF)
					{
						iStep = ReadAhead(iPos, iEndPos, 0xFF);
						EEP_Manager.AddMultipleFFByte(iStep);
					}
					else
					{
						iStep = 1;
						EEP_Manager.AddByte(EEPROM[iPos]);
					}
				}
				else
				{
					iStep = 1;
					EEP_Manager.AddByte(EEPROM[iPos]);
				}
				iPos += iStep;
			}
			// Flushes the last partially filled block; without this, trailing bytes would be lost.
			EEP_Manager.DumpBlock();
			blocks = EEP_Manager.Blocks.ToArray();

			// The checksum is recomputed for each GetBlocks call and covers only the requested
			// range.
			Checksum = GetTotalChecksum(iStart, iEndPos);
			return (blocks.Length > 0);
		}
		/// <summary>
		/// check EEPROM for entrys with the same value - to save space
		/// </summary>
		/// 
		/// <param name="CurPos">current position within the EEPROM array</param>
		/// <param name="iEnd">end of EEPROM array to be used</param>
		/// <param name="val">value to look for</param>
		///
		/// <returns>number of valid entries found</returns>
		private int ReadAhead(int CurPos, int iEnd, byte val)
		{
			int iRetVal = 1;
			int iCheckPos = CurPos + 1;  // look ahead... 
			while (iCheckPos <= iEnd)  //Anzahl gleicher Werte zaehlen, Ende Speicher oder bis zu 127 Werte gefunden
			{
				// A run is capped at 127 bytes, apparently so the count fits in 7 bits; longer
				// runs are split.
				if ((iCheckPos - CurPos) == 127)
					break;
				if (EEPROM[iCheckPos] == val)
				{
					iCheckPos++;
					iRetVal++;
				}
				else
				{
					break;
				}
			}
			return iRetVal;
		}
		/// <summary>
		/// calculate the checksum for all valid entries 
		/// </summary>
		/// 
		/// <param name="iStart">EEPROM array start position</param>
		/// <param name="iEnd">EEPROM array end position</param>
		///
		/// <returns>checksum value</returns>
		private byte GetTotalChecksum(int iStart, int iEnd)
		{
			byte csWriteEEPROM = 0;

			for (int i = iStart; i <= iEnd; i++)
			{
				csWriteEEPROM += EEPROM[i];
			}
			System.Diagnostics.Debug.WriteLine("FREVersacom CheckSum WriteEEProm: eep=" + csWriteEEPROM.ToString("X2"));
			return csWriteEEPROM;
		}
	}
	public class DelayEntry
	{
		public long Adresse
		{
			get;
			set;
		}
		public int DelayTime
		{
			get;
			set;
		}
		public int ID
		{
			get;
			set;
		}
	}
}
