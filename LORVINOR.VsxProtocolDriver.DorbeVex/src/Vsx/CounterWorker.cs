using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Xml;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    #region Counter
    /// <summary>
    /// Builds the result XML for the single counter value.
    /// </summary>
    static class CounterWorker
    {
        // Dependend tasks
        public static void Parse(string idType, Byte[] data, VsxDocument mVsxDoc, int colorValue)
        {

        }

        public static void ResetCounter()
        {
        }


        // Events
        /// <summary>
        /// If no parameters will be returnd a false will be returnd
        /// </summary>
        public static bool GetMeasurement(PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode resultNode)
        {
            byte[] counter;
            // On failure, resultNode is left untouched and false is returned.
            if (!mSensor.GetCounter(out counter))
                return false;
            // Reads the first 4 counter bytes in the platform's byte order, so the counter must be
            // at least 4 bytes long.
            int value = BitConverter.ToInt32(counter, 0);
            // The shallow clone keeps only the element itself, so old result children are dropped.
            resultNode = mDAO.GetResultsConfiguration().CloneNode(false); // Celone without childnodes
            // The template must carry a Value attribute, because the indexer below returns null
            // otherwise.
            XmlElement valueNode = mDAO.GetResult(Results.Single.ToString()).CloneNode(false) as XmlElement; // Clone with attributes
            valueNode.Attributes[Attributes.Value.ToString()].Value = value.ToString(); // Save value in node
            resultNode.AppendChild(valueNode); // add value node to parent node
            return true;
        }
    }
    #endregion
}
