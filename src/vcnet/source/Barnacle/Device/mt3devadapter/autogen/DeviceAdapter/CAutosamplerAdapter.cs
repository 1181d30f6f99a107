using System;

namespace DeviceAdapter
{
	// The native adapter: what the receive thread last got from the autosampler.
	public unsafe struct CAutosamplerAdapter
	{
		public CUsbCdcConnection* m_pConnection;

		// GCHandle of the receive Thread.
		public IntPtr m_hReceiveThread;

		/// <summary>
		/// Indexed by motor id 0 to 7. The lift and arm arrays below are indexed by tower id 0 or
		/// 1.
		/// </summary>
		public fixed int m_absPosition[8];

		public fixed int m_relLiftPosition[2];

		public fixed int m_absLiftPosition[2];

		public fixed int m_relArmPosition[2];

		public fixed int m_absArmPosition[2];

		// The result of each USB port 'A' to 'Z', -1 while unknown.
		public fixed int m_usbTestResult[26];

		public int m_sensorTestValue;

		public int m_rfidRSSI;

		public uint m_updateState;

		public uint m_updatePercent;

		public bool m_bUpdateXYZValues;

		public bool m_bUpdateSampleData;

		public SBarcodeSampleData m_barcode;
	}

	// Laid out as CDeviceAdapter.getReceivedBarcodeSampleData reads it: the text inline below 16 characters, else a pointer at m_text.
	public unsafe struct SBarcodeSampleData
	{
		public int m_position;

		/// <summary>
		/// Holds up to 15 characters plus the terminating zero. While m_capacity exceeds 15, its
		/// first bytes hold the pointer to the text on the heap.
		/// </summary>
		public fixed sbyte m_text[16];

		public uint m_length;

		public uint m_capacity;
	}
}
