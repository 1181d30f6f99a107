/*
 * Plain data holders for a command message, USB port test results, device state, options, tower,
 * rack, beaker, RFID sample data, error and firmware details, and gas flow values. Each class has
 * only public fields. The only behaviour is that two constructors create their lists, so those
 * lists are never null on a new instance.
 */
using System.Collections.Generic;

namespace DeviceAdapter
{
	public class ModernTimesMessage
	{
		public uint cmd;
		public uint length;
		public List<uint> paramsList;
		public string pParmsLogMessage;

		public ModernTimesMessage()
		{
			// Starts empty, so parameters can be added at once. Nothing here keeps length equal to
			// the list's count.
			paramsList = new List<uint>();
		}
	}

	public class SUSBTestResult
	{
		/// <summary>
		/// Matched to resultList by index. The class does not keep the two counts equal.
		/// </summary>
		public List<byte> portList;
		public List<bool> resultList;

		public SUSBTestResult()
		{
			portList = new List<byte>();
			resultList = new List<bool>();
		}
	}

	public class ModernTimesState
	{
		/// <summary>
		/// Each state is kept as a plain int, with no enum type attached here.
		/// </summary>
		public int m_eMainState;
		public int m_eRackState;
		public int m_eTowerStateA;
		public int m_eTowerStateB;
		public int m_eXYZControlLogic;
	}

	public class ModernTimesOptions
	{
		public int m_availableOptions;
		public int m_boardInSlot0;
		public int m_boardInSlot1;
		public int m_boardRevisionInSlot0;
		public int m_boardRevisionInSlot1;
		public int m_nofPumps;
		public int m_nofStirrers;
		public int m_nofCoverUps;
	}

	public class ModernTimesTowerTypeInfo
	{
		public bool m_bTowerAvailable;
		public int m_towerType;
		public int m_towerOrientation;
	}

	public class ModernTimesRackType
	{
		public string m_uid;
		public int m_type;
		public int m_family;
		public int m_valid;
	}

	public class ModernTimesRackInfo
	{
		public int m_numberOfBeakers;
		public int m_numberOfReachableBeakers;
		public int m_numberOfRows;
		public int m_nNumberOfBeakersForRFID;
		public int m_nNumberOfBeakersForBarcode;
		public uint m_beakerHeight;
		public uint m_beakerVolume;
		/// <summary>
		/// Rack info and rack config each carry their own m_eRackDataStatus.
		/// </summary>
		public int m_eRackDataStatus;
	}

	public class RackBeakerPosition
	{
		public int m_realBeakerPos;
		/// <summary>
		/// Each position is paired with its own validity flag.
		/// </summary>
		public bool m_realBeakerPosValid;
		public int m_theoreticalCurrentBeakerPos;
		public bool m_theoreticalCurrentBeakerPosValid;
	}

	public class ModernTimesRackConfig
	{
		public bool m_specialBeaker1;
		public bool m_specialBeaker2;
		public bool m_specialBeaker3;
		public bool m_specialBeaker4;
		public bool m_conditioningBeaker;
		public bool m_rinseBeaker;
		public int m_eRackDataStatus;
	}

	public class ModernTimesRfidSampleData
	{
		public string m_Id1;
		public string m_Id2;
		public string m_deviceType;
		public string m_weight;
		public string m_factor;
		public string m_density;
		public uint m_layout;
		public uint m_checksum;
		public int m_result;
	}

	public class ModernTimesFatalError
	{
		public int m_source;
		public int m_reason;
		public int m_details;
	}

	public class ModernTimesRejectionError
	{
		public int m_reason;
		public int m_msgId;
	}

	public class FirmwareInformation
	{
		public string name;
		public string date;
		public uint protocolVersion;
		public uint majorVersion;
		public uint minorVersion;
		public uint checksum;
	}

	public class ModernTimes_GasFlowInformation
	{
		public float flowAverage;
		public float flowRaw;
		public float pwm;
	}
}
