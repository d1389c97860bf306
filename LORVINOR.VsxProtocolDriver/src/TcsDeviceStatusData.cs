/*
 * Reply holder that adds a list of status items, null until assigned, to the base fields.
 */
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver
{
    internal class TcsDeviceStatusData : TcsDataReceived
    {
        public List<IStatusItem> AllStatusItems { get; set; }
    }
}
