using System.Collections.Generic;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Data
{
    /// <summary>
    /// Answers the questions about a sensor's parameters from its descriptions: which VSX controls
    /// a PxV parameter feeds, where each control sits in the parameter bytes, and the templates of
    /// the measurement, sharpness and result messages.
    /// </summary>
    internal interface IParameterDAO
    {
        string GetSensorXml();
        string GetVersionXml();
        void GetAllParameterIds(out uint[] defaultParameterIds, out uint[] fieldbusParameterIds);
        void GetAllLedParameterIds(out uint[] ledParameterIds);
        string GetControlAttributeValue(string controlId, string attribute);
        string GetParameterAttributeValue(string pxvId, string attribute, ParameterType type);
        bool GetPxVIdfromControl(string controlId, out string pxvId, out ParameterType type);
        string[] GetVsxIdsfromParameter(string pxvId, ParameterType type);
        SortedList<string, string> GetSwitchedControls(SortedList<string, string> controlValues);
        SortedList<string, string> GetMergeControls(SortedList<string, string> controlValues);
        XmlNode GetMeasurementConfiguration();
        XmlNode GetMeasurement(string name);
        XmlNode GetSharpnessConfiguration();
        XmlNode GetSharpness(string name);
        XmlNode GetResultsConfiguration();
        XmlNode GetResult(string name);
    }
}
