// Stand-in for the autosampler device: a plain simulation that plays the device at the other end of
// DeviceAdapter's connection, over TCP on 127.0.0.1, with the same frames and messages. Not the real firmware.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class AutosamplerSimulation : IDisposable
{
	private readonly TcpListener m_listener;
	private NetworkStream m_stream;
	// Motors 0 and 1 are tower A's lift and arm, motors 2 and 3 tower B's.
	private readonly uint[] m_motorPosition = new uint[8];
	private readonly uint[] m_lastMove = new uint[8];
	private readonly uint[] m_sensorValue = new uint[16];
	private bool m_bRejection;
	public bool m_bPrintFrames;

	public AutosamplerSimulation(int port)
	{
		m_listener = new TcpListener(IPAddress.Loopback, port);
		m_listener.Start();
		new Thread(serve) { IsBackground = true }.Start();
	}

	public int Port
	{
		get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
	}

	public bool Connected
	{
		get { return m_stream != null; }
	}

	public static void Main()
	{
		string port = Environment.GetEnvironmentVariable("AUTOSAMPLER_SIMULATION_PORT");
		using AutosamplerSimulation simulation = new AutosamplerSimulation(string.IsNullOrEmpty(port) ? 10396 : int.Parse(port));
		simulation.m_bPrintFrames = true;
		Console.WriteLine("autosampler simulation on port " + simulation.Port + "; type: rfid RSSI | barcode POSITION TEXT | update STATE PERCENT");
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 2 && words[0] == "rfid")
			{
				simulation.sendRfid(int.Parse(words[1]));
			}
			else if (words.Length == 3 && words[0] == "barcode")
			{
				simulation.sendBarcode(uint.Parse(words[1]), words[2]);
			}
			else if (words.Length == 3 && words[0] == "update")
			{
				simulation.sendUpdate(uint.Parse(words[1]), uint.Parse(words[2]));
			}
		}
	}

	public void sendRfid(int rssi)
	{
		send(404, (uint)rssi);
	}

	public void sendBarcode(uint position, string text)
	{
		uint[] parameters = new uint[text.Length + 1];
		parameters[0] = position;
		for (int i = 0; i < text.Length; i++)
		{
			parameters[i + 1] = text[i];
		}
		send(405, parameters);
	}

	public void sendUpdate(uint state, uint percent)
	{
		send(406, state, percent);
	}

	public void Dispose()
	{
		m_listener.Stop();
		m_stream?.Dispose();
	}

	private void serve()
	{
		try
		{
			while (true)
			{
				using TcpClient client = m_listener.AcceptTcpClient();
				m_stream = client.GetStream();
				try
				{
					while (true)
					{
						uint[] header = readWords(2);
						execute(header[0], readWords(header[1]));
					}
				}
				catch (IOException)
				{
				}
				m_stream = null;
			}
		}
		catch (SocketException)
		{
		}
		catch (InvalidOperationException)
		{
		}
	}

	private uint[] readWords(uint count)
	{
		byte[] bytes = new byte[4 * count];
		m_stream.ReadExactly(bytes);
		uint[] words = new uint[count];
		for (int i = 0; i < words.Length; i++)
		{
			words[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4 * i));
		}
		return words;
	}

	private void send(uint cmd, params uint[] parameters)
	{
		byte[] frame = new byte[8 + 4 * parameters.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(frame, cmd);
		BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)parameters.Length);
		for (int i = 0; i < parameters.Length; i++)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8 + 4 * i), parameters[i]);
		}
		lock (m_listener)
		{
			m_stream?.Write(frame);
		}
	}

	// An unknown motor or sensor id, or an unknown cmd, puts the device into rejection until a 400 ends it.
	private void execute(uint cmd, uint[] p)
	{
		if (m_bPrintFrames)
		{
			Console.WriteLine("received " + cmd + " " + string.Join(" ", p));
		}
		uint id = p.Length > 0 ? p[0] : uint.MaxValue;
		if (cmd == 400)
		{
			m_bRejection = false;
		}
		else if (m_bRejection)
		{
		}
		else if (cmd == 396 && id < 8 && p.Length >= 2)
		{
			m_lastMove[id] = p[1] - m_motorPosition[id];
			m_motorPosition[id] = p[1];
			send(401, id, p[1]);
			if (id < 4)
			{
				uint lift = id & ~1u;
				send(402, id / 2, m_lastMove[lift], m_motorPosition[lift], m_lastMove[lift + 1], m_motorPosition[lift + 1]);
			}
		}
		else if (cmd == 397 && id < 16)
		{
			send(403, m_sensorValue[id]);
		}
		else if (cmd == 398 && id < 16 && p.Length >= 2)
		{
			m_sensorValue[id] = p[1];
		}
		else if (cmd == 399 && p.Length >= 1)
		{
			send(407, id, id >= 'A' && id <= 'D' ? 1u : 0u);
		}
		else
		{
			m_bRejection = true;
		}
	}
}
