// The driver files import this namespace; the pending-request events they use (IVsxSensorEvent,
// TcsDataReceived and its subclasses) stand in LORVINOR.VsxProtocolDriver.
namespace LORVINOR.VsxProtocolDriver.SensorEvents
{
}
