using System;

namespace DeviceAdapter
{
	// The native connection to the autosampler's USB CDC port, or to its simulation over TCP.
	public struct CUsbCdcConnection
	{
		// GCHandle of the open Stream (SerialPort.BaseStream or the TcpClient's NetworkStream).
		public IntPtr m_hStream;

		public bool m_bConnected;

		/// <summary>
		/// True only for the TCP connection, which is used when AUTOSAMPLER_PORT is unset or empty.
		/// </summary>
		public bool m_bSimulation;
	}
}
