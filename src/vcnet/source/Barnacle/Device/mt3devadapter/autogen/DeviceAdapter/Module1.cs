/*
 * Implements the native adapter over a byte stream to the autosampler. constructUsbCdcConnection
 * opens a serial port or a loopback TCP connection and keeps the Stream behind a GCHandle.
 * constructAutosamplerAdapter then starts a background thread: receiveMessage decodes each frame,
 * and handleMessage stores its values in the CAutosamplerAdapter struct, which the getters read
 * without waiting. Commands go the other way through sendMessage, which drops them while not
 * connected; testUSBPort alone sends and then polls for the answer. Teardown order matters:
 * closing the connection makes the blocked read fail, which ends the thread, and only then may
 * destructAutosamplerAdapter join it and free the barcode buffer.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceAdapter
{
	// The native functions behind CDeviceAdapter. Frames both ways: little-endian uint32 cmd, length (the number of params), params.
	internal static unsafe class Module1
	{
		// Held while the barcode is written here and while CDeviceAdapter reads it.
		public static readonly object m_barcodeLock = new object();

		public static void* @new(uint size)
		{
			// AllocHGlobal does not zero the memory, so both construct functions first overwrite
			// their struct with default.
			return (void*)Marshal.AllocHGlobal((int)size);
		}

		public static void delete(void* pointer, uint size)
		{
			// FreeHGlobal needs only the pointer, so size goes unused.
			Marshal.FreeHGlobal((IntPtr)pointer);
		}

		public static CUsbCdcConnection* constructUsbCdcConnection(CUsbCdcConnection* connection)
		{
			*connection = default(CUsbCdcConnection);
			string port = Environment.GetEnvironmentVariable("AUTOSAMPLER_PORT");
			string simulationPort = Environment.GetEnvironmentVariable("AUTOSAMPLER_SIMULATION_PORT");
			try
			{
				Stream stream;
				// The serial port is chosen whenever AUTOSAMPLER_PORT is set; if it then fails to
				// open, there is no fallback to TCP.
				if (!string.IsNullOrEmpty(port))
				{
					SerialPort serialPort = new SerialPort(port);
					serialPort.Open();
					stream = serialPort.BaseStream;
				}
				else
				{
					TcpClient client = new TcpClient();
					// Port 10396 is also the simulation's default. A non-numeric
					// AUTOSAMPLER_SIMULATION_PORT makes int.Parse throw, which lands in the catch
					// below like a refused connection.
					client.Connect(IPAddress.Loopback, string.IsNullOrEmpty(simulationPort) ? 10396 : int.Parse(simulationPort));
					stream = client.GetStream();
				}
				// The struct is unmanaged memory the GC does not trace, so the handle is what
				// keeps the Stream alive and reachable.
				connection->m_hStream = GCHandle.ToIntPtr(GCHandle.Alloc(stream));
				connection->m_bSimulation = string.IsNullOrEmpty(port);
				connection->m_bConnected = true;
			}
			catch (Exception)
			{
				// Neither opened: not connected, and sendMessage sends nothing.
			}
			return connection;
		}

		public static void destructUsbCdcConnection(CUsbCdcConnection* connection)
		{
			// The flag is cleared first. Disposing the stream then makes the receive thread's
			// pending read fail, which ends its loop.
			connection->m_bConnected = false;
			if (connection->m_hStream != IntPtr.Zero)
			{
				GCHandle handle = GCHandle.FromIntPtr(connection->m_hStream);
				((Stream)handle.Target).Dispose();
				handle.Free();
				connection->m_hStream = IntPtr.Zero;
			}
		}

		public static bool isConnected(CUsbCdcConnection* connection)
		{
			// A null connection pointer counts as not connected rather than being dereferenced.
			return connection != null && connection->m_bConnected;
		}

		public static bool isConnectedToSimulation(CUsbCdcConnection* connection)
		{
			return isConnected(connection) && connection->m_bSimulation;
		}

		public static void sendMessage(CUsbCdcConnection* connection, uint cmd, params uint[] parameters)
		{
			if (!isConnected(connection))
			{
				return;
			}
			// For example, cmd 396 with params 5 and 42 makes a 16-byte frame: 396, 2, 5, 42.
			byte[] frame = new byte[8 + 4 * parameters.Length];
			BinaryPrimitives.WriteUInt32LittleEndian(frame, cmd);
			BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)parameters.Length);
			for (int i = 0; i < parameters.Length; i++)
			{
				BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8 + 4 * i), parameters[i]);
			}
			((Stream)GCHandle.FromIntPtr(connection->m_hStream).Target).Write(frame);
		}

		public static EDeviceAdapterReceiveResult receiveMessage(CUsbCdcConnection* connection, ModernTimesMessage message)
		{
			// Only the receive thread calls this, and only for a connection that opened, so
			// m_hStream is set.
			Stream stream = (Stream)GCHandle.FromIntPtr(connection->m_hStream).Target;
			byte[] header = new byte[8];
			try
			{
				stream.ReadExactly(header);
				message.cmd = BinaryPrimitives.ReadUInt32LittleEndian(header);
				message.length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
				// For example, a frame whose header says length 65 has 260 body bytes. They are
				// read and discarded 4 at a time into the header buffer, so the stream stays
				// aligned on frame boundaries.
				if (message.length > 64)
				{
					// Skip the body, so that the next frame's header is read next.
					for (uint i = 0; i < message.length; i++)
					{
						stream.ReadExactly(header, 0, 4);
					}
					return EDeviceAdapterReceiveResult.eFramingError;
				}
				byte[] body = new byte[4 * message.length];
				stream.ReadExactly(body);
				// The same message object is reused for every frame, so the previous params must
				// go.
				message.paramsList.Clear();
				for (int i = 0; i < body.Length; i += 4)
				{
					message.paramsList.Add(BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(i)));
				}
				return EDeviceAdapterReceiveResult.eSuccessfullReceived;
			}
			catch (EndOfStreamException)
			{
				return EDeviceAdapterReceiveResult.eDisconnected;
			}
			catch (ObjectDisposedException)
			{
				return EDeviceAdapterReceiveResult.eDisconnected;
			}
			catch (IOException)
			{
				return EDeviceAdapterReceiveResult.eConnectionLost;
			}
		}

		public static CAutosamplerAdapter* constructAutosamplerAdapter(CAutosamplerAdapter* adapter, CUsbCdcConnection* connection)
		{
			*adapter = default(CAutosamplerAdapter);
			adapter->m_pConnection = connection;
			for (int i = 0; i < 26; i++)
			{
				adapter->m_usbTestResult[i] = -1;
			}
			adapter->m_barcode.m_capacity = 15;
			if (isConnected(connection))
			{
				Thread thread = new Thread(receiveThread);
				thread.IsBackground = true;
				adapter->m_hReceiveThread = GCHandle.ToIntPtr(GCHandle.Alloc(thread));
				// The thread gets the raw adapter pointer, so that memory must stay allocated and
				// in place until destructAutosamplerAdapter has joined the thread.
				thread.Start((IntPtr)adapter);
			}
			return adapter;
		}

		// Call after destructUsbCdcConnection has closed the connection, which ends the receive thread.
		public static void destructAutosamplerAdapter(CAutosamplerAdapter* adapter)
		{
			if (adapter->m_hReceiveThread != IntPtr.Zero)
			{
				GCHandle handle = GCHandle.FromIntPtr(adapter->m_hReceiveThread);
				((Thread)handle.Target).Join();
				handle.Free();
				adapter->m_hReceiveThread = IntPtr.Zero;
			}
			setBarcode(adapter, 0, "");
		}

		private static void receiveThread(object adapterPointer)
		{
			CAutosamplerAdapter* adapter = (CAutosamplerAdapter*)(IntPtr)adapterPointer;
			ModernTimesMessage message = new ModernTimesMessage();
			EDeviceAdapterReceiveResult result;
			// eFramingError frames are dropped and the loop reads on. Only a lost or closed stream
			// ends it.
			while ((result = receiveMessage(adapter->m_pConnection, message)) != EDeviceAdapterReceiveResult.eDisconnected && result != EDeviceAdapterReceiveResult.eConnectionLost)
			{
				if (result == EDeviceAdapterReceiveResult.eSuccessfullReceived)
				{
					handleMessage(adapter, message);
				}
			}
			// Setting the flag to false lets isConnected report that the device is gone, without
			// any call from the host.
			adapter->m_pConnection->m_bConnected = false;
		}

		private static void handleMessage(CAutosamplerAdapter* adapter, ModernTimesMessage message)
		{
			uint[] p = message.paramsList.ToArray();
			// Frames that are too short are ignored entirely. 402 needs the tower id plus four
			// positions, 403 to 405 need one param, and the rest need two. An unknown cmd passes
			// the check and matches no case.
			if (p.Length < (message.cmd == 402 ? 5 : message.cmd >= 403 && message.cmd <= 405 ? 1 : 2))
			{
				return;
			}
			uint id = p[0];
			switch (message.cmd)
			{
				case 401:
					if (id < 8)
					{
						adapter->m_absPosition[id] = (int)p[1];
					}
					break;
				case 402:
					if (id < 2)
					{
						adapter->m_relLiftPosition[id] = (int)p[1];
						adapter->m_absLiftPosition[id] = (int)p[2];
						adapter->m_relArmPosition[id] = (int)p[3];
						adapter->m_absArmPosition[id] = (int)p[4];
						adapter->m_bUpdateXYZValues = true;
					}
					break;
				case 403:
					// In 403 and 404 the first param is the value itself, not an id.
					adapter->m_sensorTestValue = (int)id;
					break;
				case 404:
					adapter->m_rfidRSSI = (int)id;
					break;
				case 405:
					// Each param after the position carries one character. For example, params 3,
					// 65, 66 give "AB" at position 3.
					char[] text = new char[p.Length - 1];
					for (int i = 0; i < text.Length; i++)
					{
						text[i] = (char)p[i + 1];
					}
					setBarcode(adapter, (int)id, new string(text));
					adapter->m_bUpdateSampleData = true;
					break;
				case 406:
					adapter->m_updateState = id;
					adapter->m_updatePercent = p[1];
					break;
				case 407:
					// This is uint arithmetic, so an id below 'A' wraps to a huge number and is
					// dropped. For example, '1' (49) minus 65 gives 4294967280.
					if (id - 'A' < 26)
					{
						adapter->m_usbTestResult[id - 'A'] = (int)p[1];
					}
					break;
			}
		}

		private static void setBarcode(CAutosamplerAdapter* adapter, int position, string text)
		{
			lock (m_barcodeLock)
			{
				SBarcodeSampleData* barcode = &adapter->m_barcode;
				// A capacity above 15 means m_text holds a pointer to a heap buffer from an
				// earlier long barcode, which is freed before anything is written.
				if (barcode->m_capacity > 15)
				{
					Marshal.FreeHGlobal(*(IntPtr*)barcode->m_text);
				}
				sbyte* value = barcode->m_text;
				// Up to 15 characters plus the terminator fit the 16 inline bytes. For example, a
				// 32-character text gets 33 heap bytes and capacity 32.
				if (text.Length > 15)
				{
					value = (sbyte*)Marshal.AllocHGlobal(text.Length + 1);
					*(sbyte**)barcode->m_text = value;
				}
				for (int i = 0; i < text.Length; i++)
				{
					// Only the low 8 bits of each character are kept.
					value[i] = (sbyte)text[i];
				}
				value[text.Length] = 0;
				barcode->m_position = position;
				barcode->m_length = (uint)text.Length;
				barcode->m_capacity = text.Length > 15 ? (uint)text.Length : 15u;
			}
		}

		public static SBarcodeSampleData* getReceivedBarcode(CAutosamplerAdapter* adapter)
		{
			// The struct's content changes under m_barcodeLock, so callers read it while holding
			// that lock.
			return &adapter->m_barcode;
		}

		public static int getReceivedAbsPosition(CAutosamplerAdapter* adapter, uint motorId)
		{
			// Ids out of range read as 0 instead of indexing past the fixed array.
			return motorId < 8 ? adapter->m_absPosition[motorId] : 0;
		}

		public static int getReceivedRelLiftPosition(CAutosamplerAdapter* adapter, uint towerId)
		{
			return towerId < 2 ? adapter->m_relLiftPosition[towerId] : 0;
		}

		public static int getReceivedAbsLiftPosition(CAutosamplerAdapter* adapter, uint towerId)
		{
			return towerId < 2 ? adapter->m_absLiftPosition[towerId] : 0;
		}

		public static int getReceivedRelPositionArm(CAutosamplerAdapter* adapter, uint towerId)
		{
			return towerId < 2 ? adapter->m_relArmPosition[towerId] : 0;
		}

		public static int getReceivedAbsPositionArm(CAutosamplerAdapter* adapter, uint towerId)
		{
			return towerId < 2 ? adapter->m_absArmPosition[towerId] : 0;
		}

		public static bool getAndResetReceivedUpdateXYZValuesFlag(CAutosamplerAdapter* adapter)
		{
			// Each flag reports whether a matching frame arrived since the previous call.
			bool flag = adapter->m_bUpdateXYZValues;
			adapter->m_bUpdateXYZValues = false;
			return flag;
		}

		public static bool getAndResetReceivedUpdateSampleDataFlag(CAutosamplerAdapter* adapter)
		{
			bool flag = adapter->m_bUpdateSampleData;
			adapter->m_bUpdateSampleData = false;
			return flag;
		}

		public static int getSensorTestValue(CAutosamplerAdapter* adapter)
		{
			return adapter->m_sensorTestValue;
		}

		public static int getReceivedRfidRSSI(CAutosamplerAdapter* adapter)
		{
			return adapter->m_rfidRSSI;
		}

		public static uint getUpdateState(CAutosamplerAdapter* adapter)
		{
			return adapter->m_updateState;
		}

		public static uint getUpdatePercent(CAutosamplerAdapter* adapter)
		{
			return adapter->m_updatePercent;
		}

		public static void resetRejectionError(CAutosamplerAdapter* adapter)
		{
			sendMessage(adapter->m_pConnection, 400u);
		}

		public static int testUSBPort(CAutosamplerAdapter* adapter, sbyte port)
		{
			// 'A' maps to slot 0 and 'Z' to slot 25. Resetting the slot to -1 lets the loop tell a
			// fresh 407 answer from an old one.
			int* result = &adapter->m_usbTestResult[port - 'A'];
			*result = -1;
			sendMessage(adapter->m_pConnection, 399u, (uint)port);
			// The loop polls every 10 ms for up to 2000 ms. It returns -1 if no answer comes,
			// which includes the case where sendMessage sent nothing because the adapter is not
			// connected.
			for (int waited = 0; *result == -1 && waited < 2000; waited += 10)
			{
				Thread.Sleep(10);
			}
			return *result;
		}
	}
}
