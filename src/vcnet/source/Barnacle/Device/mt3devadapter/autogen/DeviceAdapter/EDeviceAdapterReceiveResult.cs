/*
 * Lists outcomes of a receive, from nothing received to disconnection.
 */
namespace DeviceAdapter
{
	public enum EDeviceAdapterReceiveResult
	{
		eNothingReceived = 0,
		eSuccessfullReceived = 1,
		eConnectionLost = 2,
		eFramingError = 3,
		eDisconnected = 4
	}
}
