/*
 * Turns the sensor's counter reading into a result XML node; Parse and ResetCounter have empty
 * bodies.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using LORVINOR.VC_DorbeVex.Data;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    static class CounterWorker
    {
        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc, int colorValue)
        {

        }
        public static void ResetCounter()
        {

        }
        /// <summary>
        /// Returns false and leaves resultNode untouched when the read fails. Otherwise the first
        /// four bytes are read as an Int32 in machine byte order and set as the index attribute of
        /// a shallow copy of the COUNT result, which is appended to a shallow copy of the results
        /// configuration.
        /// </summary>
        public static bool GetMeasurement(PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode resultNode)
        {
            byte[] measuredData;
            if (!mSensor.GetCounter(out measuredData))
            {
                return false;
            }
            int value = BitConverter.ToInt32(measuredData, 0);
            resultNode = mDAO.GetResultsConfiguration().CloneNode(false);
            XmlElement node = mDAO.GetResult(Results.COUNT.ToString()).CloneNode(false) as XmlElement;
            node.Attributes[Attributes.index.ToString()].Value = value.ToString();
            resultNode.AppendChild(node);
            return true;
        }
    }
}
