// Drives the autosampler as a host application does: start the stand-in first (see README.md).
using System;
using System.Threading;
using DeviceAdapter;

CDeviceAdapter adapter = new CDeviceAdapter();
Console.WriteLine("connected: " + adapter.isConnected() + ", to the simulation: " + adapter.isConnectedToSimulation());
Console.WriteLine("DeviceAdapter " + adapter.getDeviceAdapterMajorVersion() + "." + adapter.getDeviceAdapterMinorVersion() + " build " + adapter.getDeviceAdapterBuildVersionNumber() + " of " + adapter.getDeviceAdapterBuildDate() + ", protocol " + adapter.getDeviceAdapterProtocolVersion());
// Commands return at once. The device's answers arrive later on the receive thread, which is why
// positions are only read after the pause below.
adapter.sendMotorTestCommand(0, 100, 0);
adapter.sendMotorTestCommand(3, 250, 0, 0);
adapter.sendSimulateTestCommand(2, 77);
adapter.sendSensorTestCommand(2, 0, 0, 0, 0);
// Each testUSBPorts call blocks until the device answers, or for up to 2 seconds, and gives -1 if
// no answer comes.
Console.WriteLine("USB port A: " + adapter.testUSBPorts((sbyte)'A') + ", Z: " + adapter.testUSBPorts((sbyte)'Z'));
Console.WriteLine("waiting 5 seconds: type rfid, barcode or update lines into the stand-in now");
Thread.Sleep(5000);
Console.WriteLine("motor 0 at " + adapter.getReceivedAbsPosition(0) + ", motor 3 at " + adapter.getReceivedAbsPosition(3));
for (uint tower = 0; tower < 2; tower++)
{
	Console.WriteLine("tower " + tower + ": lift " + adapter.getReceivedRelLiftPosition(tower) + "/" + adapter.getReceivedAbsLiftPosition(tower) + ", arm " + adapter.getReceivedRelArmPosition(tower) + "/" + adapter.getReceivedAbsArmPosition(tower));
}
// This is true only if a tower frame arrived since the last call, and the call clears it.
Console.WriteLine("new tower values: " + adapter.getAndResetReceivedUpdateXYZValuesFlag());
Console.WriteLine("sensor 2: " + adapter.getSensorTestValue() + ", RFID RSSI: " + adapter.getRfidRSSI());
// Like the tower flag, this one is cleared by reading it.
Console.WriteLine("barcode: '" + adapter.getReceivedBarcodeSampleData() + "', new: " + adapter.getAndResetReceivedUpdateSampleDataFlag());
Console.WriteLine("update state " + adapter.getUpdateState() + ", " + adapter.getUpdatePercent() + "%");
adapter.Dispose();
