/*
 * Reply holder adding an XML version number and a Hashtable of features.
 */
using System.Collections;

namespace LORVINOR.VsxProtocolDriver
{
    internal class TcsGetFeatureList : TcsDataReceived
    {
        public float XmlVersion { get; set; }
        public Hashtable FeatureList { get; set; }
    }
}
