/*
 * Exception raised by the device adapter, built from a native C string or a fixed not-connected
 * message.
 */
using System;

namespace DeviceAdapter
{
	public class CDeviceAdapterException : Exception
	{
		public unsafe CDeviceAdapterException(sbyte* pMessage) : base(new string(pMessage))
		{
		}

		public CDeviceAdapterException() : base("Not Connected to Autosampler")
		{
		}

		/// <summary>
		/// Prints the message, then disposes this instance if it implements IDisposable.
		/// </summary>
		public void finalize()
		{
			Console.WriteLine(Message);
			IDisposable disposable = this as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}
}
