using System.Xml;
using LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// Event handler for the raw data of a device status tag.
    /// </summary>
    /// <param name="settingsNode">The settings node of the device status.</param>
    /// <param name="modifier">The modifier of the device status.</param>
    /// <param name="reply">The reply of the device status.</param>
    /// <param name="sensorTime">The sensor time of the device status.</param>
    public delegate void DeviceStatusDataReceivedEventHandler(XmlNode settingsNode, Modifiers modifier, Modifiers reply, ulong sensorTime);
}
