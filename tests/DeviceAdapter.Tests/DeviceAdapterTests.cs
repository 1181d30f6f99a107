/*
 * xUnit tests that run CDeviceAdapter against an AutosamplerSimulation on a free loopback port,
 * chosen by passing 0. xUnit builds a fresh instance per test. The constructor points the adapter
 * at that port through environment variables and waits for the simulation to accept, and Dispose
 * closes both. Answers arrive asynchronously on the adapter's receive thread, so checks go through
 * waitFor polling. Some tests swap in an adapter on a socat pseudo-terminal, with no device at
 * all, or facing a raw TcpListener that writes hand-built frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceAdapter;
using Xunit;

// One class: the settings are process-wide, so these tests run one after another.
public class DeviceAdapterTests : IDisposable
{
	private readonly AutosamplerSimulation m_simulation = new AutosamplerSimulation(0);
	private CDeviceAdapter m_adapter;

	public DeviceAdapterTests()
	{
		Environment.SetEnvironmentVariable("AUTOSAMPLER_PORT", null);
		Environment.SetEnvironmentVariable("AUTOSAMPLER_SIMULATION_PORT", m_simulation.Port.ToString());
		m_adapter = new CDeviceAdapter();
		// Until the simulation has accepted, its m_stream is null and frames it sends are lost.
		// Tests that push data from the simulation depend on this wait.
		waitFor(() => m_simulation.Connected);
	}

	public void Dispose()
	{
		m_adapter.Dispose();
		m_simulation.Dispose();
	}

	private static void waitFor(Func<bool> condition)
	{
		bool done;
		// Polls every 10 ms for about 5 seconds. The assertion uses the last result, so a
		// condition met on the final poll still passes.
		for (int waited = 0; !(done = condition()) && waited < 5000; waited += 10)
		{
			Thread.Sleep(10);
		}
		Assert.True(done);
	}

	[Fact]
	public void connectsAndSeesTheDeviceGo()
	{
		Assert.True(m_adapter.isConnected());
		Assert.True(m_adapter.isConnectedToSimulation());
		m_simulation.Dispose();
		// Closing the simulation ends the adapter's read, and the receive thread then marks the
		// connection as down.
		waitFor(() => !m_adapter.isConnected());
	}

	[Fact]
	public void withoutDeviceOrAfterDisposeNothingIsConnected()
	{
		m_adapter.Dispose();
		Assert.False(m_adapter.isConnectedToSimulation());
		Assert.Equal("Not Connected to Autosampler", Assert.Throws<CDeviceAdapterException>(() => m_adapter.getRfidRSSI()).Message);
		// terminate is also expected to be callable after Dispose without throwing.
		m_adapter.terminate();
		// With the simulation closed, the new adapter's TCP connect fails, so it starts out
		// unconnected.
		m_simulation.Dispose();
		m_adapter = new CDeviceAdapter();
		Assert.False(m_adapter.isConnected());
		m_adapter.sendMotorTestCommand(0, 1, 0);
		// Unconnected, the command is not sent, and the port test times out with -1 instead of
		// answering.
		Assert.Equal(-1, m_adapter.testUSBPorts((sbyte)'1'));
		Assert.Equal("2.552 protocol 1 build 7527 Mar 19 2024", m_adapter.getDeviceAdapterMajorVersion() + "." + m_adapter.getDeviceAdapterMinorVersion() + " protocol " + m_adapter.getDeviceAdapterProtocolVersion() + " build " + m_adapter.getDeviceAdapterBuildVersionNumber() + " " + m_adapter.getDeviceAdapterBuildDate());
	}

	[Fact]
	public void opensTheUsbCdcPort()
	{
		m_adapter.Dispose();
		string link = Path.Combine(Path.GetTempPath(), "autosampler-" + m_simulation.Port);
		using Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + link + " tcp:127.0.0.1:" + m_simulation.Port);
		try
		{
			waitFor(() => File.Exists(link));
			Environment.SetEnvironmentVariable("AUTOSAMPLER_PORT", link);
			m_adapter = new CDeviceAdapter();
			Assert.True(m_adapter.isConnected());
			// The simulation flag follows only from AUTOSAMPLER_PORT being set, not from what sits
			// at the other end.
			Assert.False(m_adapter.isConnectedToSimulation());
			m_adapter.sendMotorTestCommand(5, 42, 0);
			// Motor 5 is not one of the four tower motors, so only a 401 position frame comes
			// back.
			waitFor(() => m_adapter.getReceivedAbsPosition(5) == 42);
		}
		finally
		{
			m_adapter.Dispose();
			socat.Kill();
		}
	}

	[Fact]
	public void motorTestsMoveTheTowers()
	{
		m_adapter.sendMotorTestCommand(0, 100, 0);
		m_adapter.sendMotorTestCommand(0, 70, 0);
		m_adapter.sendMotorTestCommand(3, 50, 0, 0);
		// Frames come back in order on one stream, so once motor 3's tower frame is seen, the
		// earlier ones are handled too.
		waitFor(() => m_adapter.getReceivedAbsArmPosition(1) == 50);
		Assert.Equal(70, m_adapter.getReceivedAbsPosition(0));
		// Motor 0 moved 100 then 70. The last move is 70 - 100, which wraps as a uint and reads
		// back as -30. Motor 1 never moved.
		Assert.Equal(new[] { -30, 70, 0, 0 }, new[] { m_adapter.getReceivedRelLiftPosition(0), m_adapter.getReceivedAbsLiftPosition(0), m_adapter.getReceivedRelArmPosition(0), m_adapter.getReceivedAbsArmPosition(0) });
		// Motor 3 gives lift 3 & ~1 = 2 and tower 3 / 2 = 1. Motor 2 stays at 0, and motor 3 moved
		// 50 from 0.
		Assert.Equal(new[] { 0, 0, 50, 50 }, new[] { m_adapter.getReceivedRelLiftPosition(1), m_adapter.getReceivedAbsLiftPosition(1), m_adapter.getReceivedRelArmPosition(1), m_adapter.getReceivedAbsArmPosition(1) });
		Assert.True(m_adapter.getAndResetReceivedUpdateXYZValuesFlag());
		Assert.False(m_adapter.getAndResetReceivedUpdateXYZValuesFlag());
	}

	[Fact]
	public void sensorTestReadsTheSimulatedValue()
	{
		m_adapter.sendSimulateTestCommand(7, 1234);
		m_adapter.sendSensorTestCommand(7, 0, 0, 0, 0);
		waitFor(() => m_adapter.getSensorTestValue() == 1234);
	}

	[Fact]
	public void rfidSignalStrengthArrivesNegative()
	{
		// The RSSI travels as the uint 4294967239, and the cast back to int in handleMessage
		// restores -57.
		m_simulation.sendRfid(-57);
		waitFor(() => m_adapter.getRfidRSSI() == -57);
	}

	[Fact]
	public void barcodesShortAndLong()
	{
		// 15 characters is the most that fits inline. The 32-character code below needs a heap
		// buffer.
		m_simulation.sendBarcode(3, "SHORT-15-CHARS.");
		waitFor(() => m_adapter.getAndResetReceivedUpdateSampleDataFlag());
		Assert.Equal("SHORT-15-CHARS.", m_adapter.getReceivedBarcodeSampleData());
		Assert.False(m_adapter.getAndResetReceivedUpdateSampleDataFlag());
		m_simulation.sendBarcode(4, "A-LONGER-BARCODE-OF-32-CHARACTER");
		waitFor(() => m_adapter.getAndResetReceivedUpdateSampleDataFlag());
		Assert.Equal("A-LONGER-BARCODE-OF-32-CHARACTER", m_adapter.getReceivedBarcodeSampleData());
		string[] barcodes = { "A-LONGER-BARCODE-OF-32-CHARACTER", "ANOTHER-BARCODE-OF-29-LETTERS" };
		// While the receive thread alternates two long barcodes, each read must return one of them
		// whole. A mixed string would fail Assert.Contains.
		new Thread(() =>
		{
			for (int i = 0; i < 20000; i++)
			{
				m_simulation.sendBarcode(5, barcodes[i % 2]);
			}
			m_simulation.sendBarcode(6, "END");
		}).Start();
		string read;
		while ((read = m_adapter.getReceivedBarcodeSampleData()) != "END")
		{
			Assert.Contains(read, barcodes);
		}
	}

	[Fact]
	public void firmwareUpdateProgress()
	{
		m_simulation.sendUpdate(2, 45);
		waitFor(() => m_adapter.getUpdatePercent() == 45);
		// The state comes in the same 406 frame as the percent, so it is set once the percent is
		// seen.
		Assert.Equal(2u, m_adapter.getUpdateState());
	}

	[Fact]
	public void usbPortsAnswerFromTheDevice()
	{
		// The simulation answers 1 for ports 'A' to 'D' and 0 otherwise.
		Assert.Equal(1, m_adapter.testUSBPorts((sbyte)'A'));
		Assert.Equal(0, m_adapter.testUSBPorts((sbyte)'Z'));
	}

	[Fact]
	public void rejectionHoldsUntilReset()
	{
		// Motor id 8 is unknown to the simulation, so it goes into rejection and ignores the motor
		// 0 command until the reset.
		m_adapter.sendMotorTestCommand(8, 10, 0);
		m_adapter.sendMotorTestCommand(0, 20, 0);
		m_adapter.resetRejectionError();
		m_adapter.sendMotorTestCommand(1, 30, 0);
		waitFor(() => m_adapter.getReceivedAbsPosition(1) == 30);
		Assert.Equal(0, m_adapter.getReceivedAbsPosition(0));
		// Ids of 8 or more read as 0.
		Assert.Equal(0, m_adapter.getReceivedAbsPosition(8));
	}

	[Fact]
	public void framingErrorSkipsTheLongFrame()
	{
		m_adapter.Dispose();
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Environment.SetEnvironmentVariable("AUTOSAMPLER_SIMULATION_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
		m_adapter = new CDeviceAdapter();
		using TcpClient device = listener.AcceptTcpClient();
		// Stopping the listener leaves the already accepted connection open.
		listener.Stop();
		// 70 little-endian words: a 404 header claiming 65 params, 65 filler words, then a proper
		// frame 404, 1, -9. BlockCopy takes the ints' bytes as they lie in memory, which gives
		// this frame on a little-endian machine.
		byte[] frames = new byte[280];
		int[] words = new int[70];
		words[0] = 404;
		words[1] = 65;
		new[] { 404, 1, -9 }.CopyTo(words, 67);
		Buffer.BlockCopy(words, 0, frames, 0, frames.Length);
		device.GetStream().Write(frames);
		waitFor(() => m_adapter.getRfidRSSI() == -9);
		// The oversized frame was skipped without dropping the connection.
		Assert.True(m_adapter.isConnected());
	}
}
