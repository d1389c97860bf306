/*
 * Opens serial or TCP sensor drivers through VsxProtocolDriverSync, keeps them in a static list
 * and identifies each by its hash code, which callers pass back to Find to reach the driver or to
 * Remove to drop and dispose it. Lookups scan the list in insertion order and stop at the first
 * match, and an unknown handle gives null or false.
 */
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    class DictionaryDriver
    {
        static readonly List<IVsxProtocolDriverSync> list = new List<IVsxProtocolDriverSync>();

        internal static int AddSerialSensor(string strSerialPort, int baudrate, string sensorType, SerialConnectionType connectionType, string strPluginName)
        {
            // The driver is created before it is listed, so if InitSerialDevice throws, nothing is
            // added and no handle is returned.
            var sensor = VsxProtocolDriverSync.InitSerialDevice(strSerialPort, baudrate, sensorType, connectionType, strPluginName);
            list.Add(sensor);
            return sensor.GetHashCode();
        }

        internal static int AddTcpSensor(string strIpAddress, int port, string strPluginName)
        {
            var sensor = VsxProtocolDriverSync.InitTcpDevice(strIpAddress, port, strPluginName);
            list.Add(sensor);
            return sensor.GetHashCode();
        }

        public static IVsxProtocolDriverSync? Find(int handle)
        {
            foreach (var item in list)
            {
                if (item.GetHashCode() == handle)
                    return item;
            }
            return null;
        }


        public static bool Remove(int handle)
        {
            foreach (var item in list)
            {
                if (item.GetHashCode() == handle)
                {
                    // As in the container registry, the driver is disposed once it has left the
                    // list, which closes its connection.
                    list.Remove(item);
                    item.Dispose();
                    return true;
                }
            }
            return false;
        }
    }
}
