/*
 * Wraps a native USB CDC connection and an autosampler adapter built on top of it. Both are
 * allocated in the constructor and freed by terminate or Dispose. Query methods read values the
 * native adapter has received. Send methods pass a command code and parameters to the connection.
 * Methods that check the adapter pointer throw CDeviceAdapterException once it is null, but the
 * two flag getters return false instead. GC.KeepAlive follows the native calls, keeping this
 * instance reachable until they return. The version getters return constants and touch no native
 * state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DeviceAdapter
{
	public partial class CDeviceAdapter : IDisposable
	{
		public unsafe CDeviceAdapter()
		{
			m_bConnected = false;
			bool bConstructed = false;
			CUsbCdcConnection* pConnection;
			CUsbCdcConnection* pConnectionMemory = (CUsbCdcConnection*)Module1.@new(572u);
			try
			{
				if (pConnectionMemory != null)
				{
					pConnection = Module1.constructUsbCdcConnection(pConnectionMemory);
					bConstructed = true;
				}
				else
				{
					pConnection = null;
					bConstructed = true;
				}
			}
			finally
			{
				if (!bConstructed)
				{
					Module1.delete(pConnectionMemory, 572u);
				}
			}
			m_pUsbCdcConnection = pConnection;
			// Reset so that the second finally block frees the adapter block only when the
			// adapter's own construction fails.
			bConstructed = false;
			CAutosamplerAdapter* pAdapter;
			CAutosamplerAdapter* pAdapterMemory = (CAutosamplerAdapter*)Module1.@new(5352u);
			try
			{
				if (pAdapterMemory != null)
				{
					pAdapter = Module1.constructAutosamplerAdapter(pAdapterMemory, m_pUsbCdcConnection);
					bConstructed = true;
				}
				else
				{
					pAdapter = null;
					bConstructed = true;
				}
			}
			finally
			{
				if (!bConstructed)
				{
					Module1.delete(pAdapterMemory, 5352u);
				}
			}
			m_pSampleChangerAdapter = pAdapter;
			GC.KeepAlive(this);
		}

		private void release()
		{
			terminate();
		}

		public unsafe void terminate()
		{
			if (m_pUsbCdcConnection != null)
			{
				Module1.destructUsbCdcConnection(m_pUsbCdcConnection);
				Module1.destructAutosamplerAdapter(m_pSampleChangerAdapter);
				Module1.delete(m_pSampleChangerAdapter, 5352u);
				Module1.delete(m_pUsbCdcConnection, 572u);
				m_pSampleChangerAdapter = null;
				m_pUsbCdcConnection = null;
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool isConnected()
		{
			bool result = Module1.isConnected(m_pUsbCdcConnection);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool isConnectedToSimulation()
		{
			bool result = Module1.isConnectedToSimulation(m_pUsbCdcConnection);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int getRfidRSSI()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedRfidRSSI(ptr);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe string getReceivedBarcodeSampleData()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			// The text is copied while Module1.m_barcodeLock is held.
			SBarcodeSampleData* barcode = Module1.getReceivedBarcode(ptr);
			sbyte* value = barcode->m_text;
			string result;
			lock (Module1.m_barcodeLock)
			{
				// At a capacity of 16 or more, the m_text bytes hold a pointer to the characters
				// rather than the characters, so it is dereferenced. At capacity 15, for example,
				// the inline buffer is read directly.
				if (16u <= barcode->m_capacity)
				{
					value = *(sbyte**)barcode->m_text;
				}
				// new string(sbyte*) reads up to the first zero byte.
				result = new string(value);
			}
			GC.KeepAlive(this);
			return result;
		}

		public unsafe uint getUpdateState()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			uint result = Module1.getUpdateState(ptr);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe uint getUpdatePercent()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			uint result = Module1.getUpdatePercent(ptr);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void sendMotorTestCommand(uint motorId, uint param1, uint param2, uint param3)
		{
			if (m_pSampleChangerAdapter == null)
			{
				throw new CDeviceAdapterException();
			}
			// Goes straight to the connection with code 396u followed by the four values. The next
			// overload sends the same code with one fewer value.
			Module1.sendMessage(m_pUsbCdcConnection, 396u, motorId, param1, param2, param3);
			GC.KeepAlive(this);
		}

		public unsafe void sendMotorTestCommand(uint motorId, uint param1, uint param2)
		{
			if (m_pSampleChangerAdapter == null)
			{
				throw new CDeviceAdapterException();
			}
			Module1.sendMessage(m_pUsbCdcConnection, 396u, motorId, param1, param2);
			GC.KeepAlive(this);
		}

		public unsafe void sendSimulateTestCommand(uint sensorId, uint simValue)
		{
			if (m_pSampleChangerAdapter == null)
			{
				throw new CDeviceAdapterException();
			}
			// Code 398u, followed by the sensor id and the value.
			Module1.sendMessage(m_pUsbCdcConnection, 398u, sensorId, simValue);
			GC.KeepAlive(this);
		}

		public unsafe int getReceivedAbsPosition(uint motorId)
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedAbsPosition(ptr, motorId);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int getReceivedRelLiftPosition(uint towerId)
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedRelLiftPosition(ptr, towerId);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int getReceivedAbsLiftPosition(uint towerId)
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedAbsLiftPosition(ptr, towerId);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool getAndResetReceivedUpdateXYZValuesFlag()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				// Returns false rather than throwing when the adapter is gone.
				return false;
			}
			bool result = Module1.getAndResetReceivedUpdateXYZValuesFlag(ptr);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool getAndResetReceivedUpdateSampleDataFlag()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				return false;
			}
			bool result = Module1.getAndResetReceivedUpdateSampleDataFlag(ptr);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// The version and build values are constants, independent of any connection.
		/// </summary>
		public int getDeviceAdapterBuildVersionNumber()
		{
			return 7527;
		}

		public int getDeviceAdapterMajorVersion()
		{
			return 2;
		}

		public int getDeviceAdapterMinorVersion()
		{
			return 552;
		}

		public int getDeviceAdapterProtocolVersion()
		{
			return 1;
		}

		public string getDeviceAdapterBuildDate()
		{
			return "Mar 19 2024";
		}

		public unsafe void resetRejectionError()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			Module1.resetRejectionError(ptr);
			GC.KeepAlive(this);
		}

		public unsafe int testUSBPorts(sbyte port)
		{
			// Only uppercase 'A' to 'Z' reach the native call. For example, 'a' or '1' returns -1
			// without a native call. There is no null check here, so the adapter pointer is passed
			// to testUSBPort as it stands.
			if (port >= 'A' && port <= 'Z')
			{
				int result = Module1.testUSBPort(m_pSampleChangerAdapter, port);
				GC.KeepAlive(this);
				return result;
			}
			return -1;
		}

		public unsafe int getReceivedRelArmPosition(uint towerId)
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedRelPositionArm(ptr, towerId);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe int getReceivedAbsArmPosition(uint towerId)
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getReceivedAbsPositionArm(ptr, towerId);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void sendSensorTestCommand(uint sensorId, uint param1, uint param2, uint param3, uint param4)
		{
			if (m_pSampleChangerAdapter == null)
			{
				throw new CDeviceAdapterException();
			}
			// Code 397u, followed by the sensor id and four values.
			Module1.sendMessage(m_pUsbCdcConnection, 397u, sensorId, param1, param2, param3, param4);
			GC.KeepAlive(this);
		}

		public unsafe int getSensorTestValue()
		{
			CAutosamplerAdapter* ptr = m_pSampleChangerAdapter;
			if (ptr == null)
			{
				throw new CDeviceAdapterException();
			}
			int result = Module1.getSensorTestValue(ptr);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Only the disposing path releases native memory. With bDisposing false, nothing is freed.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
		{
			if (bDisposing)
			{
				terminate();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Native memory was already released by Dispose(true).
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Owned native adapter. It is null if allocation failed or after terminate, which the
		/// guarded methods check.
		/// </summary>
		protected unsafe CAutosamplerAdapter* m_pSampleChangerAdapter;

		/// <summary>
		/// Owned native connection that the adapter was constructed with. terminate uses it as the
		/// guard for freeing both.
		/// </summary>
		protected unsafe CUsbCdcConnection* m_pUsbCdcConnection;

		protected bool m_bConnected;

		protected List<string> m_availablePortsList;
	}
}
