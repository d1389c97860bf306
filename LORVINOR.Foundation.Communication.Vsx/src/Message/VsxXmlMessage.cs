/*
 * Carries an XML document as text, together with a VSX version number taken from the frame header.
 * GenerateData encodes the XML with Encoding.Default and tags it CIS_XML.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxXmlMessage : IVsxMessage
  {
    /// <summary>
    /// The version stays 1 until Initialize reads it from a frame.
    /// </summary>
    public int VsxVersion { get; set; } = 1;
    
    public VsxXmlMessage(bool hasHeader = true)
    {
      if(!hasHeader)
      {
        throw new NotImplementedException("Was not needed until now, see VsxImageDataRegionMessage, for an how to implement.");
      }
    }

    public VsxXmlMessage(string xml)
    {
      Xml = xml;
    }

    public void Initialize(byte[] frame)
    {
      // VsxVersion is the Int16 at byte 2 of the header. The Int32 at VsxMessageHeader.Length
      // gives the byte count of the XML text that follows it.
      int dataLength = BitConverter.ToInt32(frame, VsxMessageHeader.Length);
      VsxVersion = BitConverter.ToInt16(frame, 2);
      Xml = Encoding.Default.GetString(frame, VsxMessageHeader.Length + 4, dataLength);
    }

    public string Xml { get; set; }
    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      data = Encoding.Default.GetBytes(Xml);
      typeCode = (ushort)VsxDataContentType.CIS_XML;
    }

    public void GenerateData(out string data, out char typeCode)
    {
      throw new NotImplementedException();
    }

    public void GenerateData(out string data)
    {
      throw new NotImplementedException();
    }

    public void GenerateData(string data, char typeCode)
    {
      throw new NotImplementedException();
    }

    public void Dispose()
    {
      //nothing to dispose
    }

    public Object Clone()
    {
      // The clone keeps both the XML text and the version number.
      return new VsxXmlMessage(true)
      {
        Xml = this.Xml,
        VsxVersion = this.VsxVersion
      };
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.XML_DATA;

    [JsonIgnore]
    public string MessageName => "XmlData";


  }
}
