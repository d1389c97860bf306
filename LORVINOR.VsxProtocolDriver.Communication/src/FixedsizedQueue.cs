using System.Collections.Concurrent;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx
{
}
