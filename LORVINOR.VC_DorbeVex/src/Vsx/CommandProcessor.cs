/*
 * Writes the controls of an incoming XML command to the sensor, with one special case. When the
 * first control in key order has the value 255, a fixed restart sequence is written instead. The
 * sequence sets 0xF30001 to 16, 17 and 18, then 0xF60001 to 16, and on fieldbus connections sets
 * 0xF000F1 to 16 as a fieldbus parameter and switches to parameter mode. Each write is followed by
 * a 1.5-second pause, and failed parameters are reported to the layer. Afterwards a RESET reply is
 * sent when the remaining first value passes a bit test.
 */
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.Types;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class CommandProcessor : XmlProcessor
    {
        #region Singleton
        internal static CommandProcessor Instance = new CommandProcessor();
        #endregion Singleton

        public override void Parse(byte[] buffer)
        {
            uint[] ids;
            uint[] dataIds;
            byte[] reqData;
            List<KeyValuePair<uint, byte>> notFound;

            MemoryStream ms = new MemoryStream(buffer);
            XmlDocument writeDocument = new XmlDocument();
            writeDocument.XmlResolver = null;
            writeDocument.Load(ms);
            XPathNavigator writeNavigator = writeDocument.CreateNavigator();

            SortedList<string, string> readControls = new SortedList<string, string>();
            readControls = GetControlsFromXml(writeNavigator, isGetValue: true, showReadOnly: true);

            // 0xFF.ToString() is the decimal text 255, so the value must be exactly that string.
            if (readControls.Count > 0 && readControls.Values[0] == 0xFF.ToString())
            {
                //Restart Sensor
                readControls["0xF30001"] = "16";
                // Any other controls in the request are written again with each of these three
                // steps, since readControls still holds them.
                mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out reqData);
                SendFailedParameters(notFound);
                Thread.Sleep(1500);
                readControls["0xF30001"] = "17";
                mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out reqData);
                SendFailedParameters(notFound);
                Thread.Sleep(1500);
                readControls["0xF30001"] = "18";
                mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out reqData);
                SendFailedParameters(notFound);
                Thread.Sleep(1500);
                // From here on the list holds only the one control being written, so earlier
                // values are not resent.
                readControls.Clear();
                readControls.Add("0xF60001", "16");
                mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out reqData);
                SendFailedParameters(notFound);
                Thread.Sleep(1500);
                if ((TheSensor.Instance.CurrentConnectionType ==
                    ConnectionInterfaceEnum.profibus) ||
                    (TheSensor.Instance.CurrentConnectionType ==
                    ConnectionInterfaceEnum.ethercat) ||
                    (TheSensor.Instance.CurrentConnectionType ==
                    ConnectionInterfaceEnum.devicenet) ||
                    (TheSensor.Instance.CurrentConnectionType ==
                    ConnectionInterfaceEnum.profinet))
                {
                    readControls.Clear();
                    readControls.Add("0xF000F1", "16");
                    mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                    // This write uses dataIds and the Fieldbus parameter type, not ids as in the
                    // other steps.
                    mSensor.SetParameters(dataIds, ParameterType.Fieldbus, out notFound, out reqData);
                    SendFailedParameters(notFound);
                    Thread.Sleep(1500);
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
                }
            }
            else
            {
                mVsxDoc.UpdateParameterFromDocument(readControls, out ids, out dataIds);
                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out reqData);
                SendFailedParameters(notFound);
                Thread.Sleep(1500);
            }

            if (readControls.Count > 0)
            {
                int tmpInt = -1;
                int.TryParse(readControls.Values[0], out tmpInt);
                // Masking with 0x11 keeps bits 0 and 4, so the result is 0, 1, 16 or 17. For
                // example, after the restart branch the list holds the single value 16, and 16 &
                // 0x11 = 16 sends the reply, while a value of 2 gives 0 and no reply. An
                // unparsable value leaves tmpInt at 0.
                int resetValue = (tmpInt & (int)0x11);
                if ((resetValue >= 16 && resetValue <= 19) ||
                    resetValue == 0xFF)
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.RESET.ToString(), Modifiers.RESET.ToString()));
                }
            }
        }

        public override void DestroyProcessor()
        {

        }
    }
}
