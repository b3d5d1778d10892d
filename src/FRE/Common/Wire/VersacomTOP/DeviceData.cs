/*
 * Decodes a raw byte frame from a Versacom TOP device into typed properties: firmware version,
 * parameter-change date, master password, serial number, address, parameter code, device clock and
 * hardware flags. Init must run before the properties or GetSpecialDay hold device values. The
 * newFW argument chooses the layout of the tail: either byte 32 carries flag bits and bytes 26 to
 * 31 carry per-relay special days, or byte 26 alone carries the RTC flag. Dump writes the decoded
 * values to the debug output.
 */
using System;
using System.Diagnostics;

namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
	/**
	 * Holds device information of an Versacom TOP device
	 */
	public class DeviceData
	{
		/// <summary>
		/// Six special-day values, entry i copied from ba[26 + i] by Init.
		/// </summary>
		private int[] relayDay;

		public DeviceData()
		{
            relayDay = new int[6];
		}

		/// <summary>
		/// ba must hold at least 33 bytes when newFW is true and 27 otherwise. Multi-byte fields
		/// are big-endian: for example, bytes 10..13 of 0x00 0x01 0x02 0x03 give SerialNumber
		/// 66051.
		/// </summary>
		public void Init(byte[] ba, bool newFW)
		{
			FWVersion = new Version(ba[1], ba[2], ba[3]);

            uint l1;
            uint l2;
            uint l3;
            uint l4;
            int days;
            int minutes;
			int month = ba[5];
			int day = ba[4];
			// An out-of-range day or month falls back to 1 instead of throwing: for example, day
			// 31, month 2 and year byte 23 become 1 Feb 2023.
			if (month <= 0 || month > 12) month = 1;
			if (day <= 0 || day > DateTime.DaysInMonth(ba[6] + 2000, month)) day = 1;
			RecentParamsChanged = new DateTime(ba[6] + 2000, month, day);

			l1 = (UInt32)(ba[7]) << 16;
			l2 = (UInt32)(ba[8]) << 8;
			l3 = ba[9];
			MasterPW = l1 + l2 + l3;

			l1 = (UInt32)(ba[10]) << 24;
			l2 = (UInt32)(ba[11]) << 16;
			l3 = (UInt32)(ba[12]) << 8;
			l4 = ba[13];
			SerialNumber = l1 + l2 + l3 + l4;

			l1 = (UInt32)(ba[14]) << 16;
			l2 = (UInt32)(ba[15]) << 8;
			l3 = ba[16];
			Address = l1 + l2 + l3;

			l1 = (UInt32)(ba[17]) << 8;
			l2 = ba[18];
			ParamsCode = l1 + l2;

			// Starting from 1 Jan 2000, the code adds the year offset ba[25], the 1-based day of
			// year ba[23..24], the minute of day ba[19..20] and the seconds ba[21]. For example,
			// 24, 60, 540 and 0 give 29 Feb 2024 09:00:00.
			CurrentTime = new DateTime(2000, 1, 1);
			CurrentTime = CurrentTime.AddYears(ba[25]);
			days = (ba[23] << 8) + ba[24] - 1;
			CurrentTime = CurrentTime.AddDays(days);
			minutes = (ba[19] << 8) + ba[20];
			CurrentTime = CurrentTime.AddMinutes(minutes);
			CurrentTime = CurrentTime.AddSeconds(ba[21]);

			if (newFW)
			{
				for (int i = 0; i < 6; i++)
					relayDay[i] = ba[26 + i];

				HasRTC = (ba[32] & 0x01) == 0x01;
				Is3Relay = (ba[32] & 0x02) == 0x02;
				// Bit 1 alone decides the relay count, so Is3Relay and Is6Relay are always
				// opposite in this branch.
				Is6Relay = (ba[32] & 0x02) == 0x00;
				HasTCXO = (ba[32] & 0x04) == 0x04;
			}
			else
			{
				// Old firmware leaves Is3Relay, Is6Relay, HasTCXO and the special days unchanged.
				HasRTC = (ba[26] == 0x01);
			}
		}

		/// <summary>
		/// RELAY_0 has no special day and returns -1. Other ids index relayDay by their bit
		/// position (RELAY_1 at 0 ... RELAY_6 at 5), and relayDay is filled only for newFW.
		/// </summary>
		public int GetSpecialDay(ERelayID id)
		{
			if (id == ERelayID.RELAY_0)
				return -1;
			else
				return relayDay[System.Numerics.BitOperations.Log2((uint)id)];
		}

		public void Dump()
		{
			Debug.WriteLine("FREVersacom DeviceData: FW=" + FWVersion + " RecentParams=" + RecentParamsChanged +
				" MasterPW=" + MasterPW + " Serial=" + SerialNumber + " Address=" + Address +
				" ParamsCode=" + ParamsCode + " CurTime=" + CurrentTime + " HasRTC=" + HasRTC + 
				" HasTCXO=" + HasTCXO + " Is3Relay=" + Is3Relay + " Is6Relay=" + Is6Relay);
		}
		
		public Version FWVersion
		{
			get { return m_FWVersion; }
			set { m_FWVersion = value; }
		}

		public EFREDevice DeviceType
		{
			get { return m_DeviceType; }
			set { m_DeviceType = value; }
		}

		public DateTime RecentParamsChanged
		{
			get { return m_RecentParamsChanged; }
			set { m_RecentParamsChanged = value; }
		}

		public UInt32 MasterPW
		{
			get { return m_MasterPW; }
			set { m_MasterPW = value; }
		}
		public UInt32 SerialNumber
		{
			get { return m_SerialNumber; }
			set { m_SerialNumber = value; }
		}
		public UInt32 Address
		{
			get { return m_Address; }
			set { m_Address = value; }
		}
		public UInt32 ParamsCode
		{
			get { return m_ParamsCode; }
			set { m_ParamsCode = value; }
		}

		public DateTime CurrentTime
		{
			get { return m_CurrentTime; }
			set { m_CurrentTime = value; }
		}

		public bool HasRTC
		{
			get { return m_HasRTC;  }
			set { m_HasRTC = value; }
		}

		public bool HasTCXO
		{
			get { return m_HasTCXO; }
			set { m_HasTCXO = value; }
		}

		public bool Is3Relay
		{
			get { return m_Is3Relay; }
			set { m_Is3Relay = value; }
		}

		public bool Is6Relay
		{
			get { return m_Is6Relay; }
			set { m_Is6Relay = value; }
		}

		private Version m_FWVersion;
		private EFREDevice m_DeviceType;
		private DateTime m_RecentParamsChanged;
		private UInt32 m_MasterPW;
		private UInt32 m_SerialNumber;
		private UInt32 m_Address;
		private UInt32 m_ParamsCode;
		private DateTime m_CurrentTime;
		private bool m_HasRTC;
		private bool m_HasTCXO;
		private bool m_Is3Relay;
		private bool m_Is6Relay;
	}
}
