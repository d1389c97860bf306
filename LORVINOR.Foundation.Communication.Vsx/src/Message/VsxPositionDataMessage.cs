/*
 * Carries position data as a text string. Initialize decodes it from a frame that has an Int32
 * length after the standard header. GenerateData encodes it back to bytes tagged as PAR.
 * Encoding.Default is used in both directions, so its platform-dependent code page must match on
 * both ends.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxPositionDataMessage : IVsxMessage
  {
    public VsxPositionDataMessage(bool hasHeader = true)
    {
      if(!hasHeader)
      {
        throw new NotImplementedException("Was not needed until now, see VsxImageDataRegionMessage, for an how to implement.");
      }
    }

    public VsxPositionDataMessage(string positionData)
    {
      PositionData = positionData;
    }

    public void Initialize(byte[] frame)
    {
      // The Int32 length sits at VsxMessageHeader.Length and the text follows it. A length running
      // past the frame end makes GetString throw.
      int dataLength = BitConverter.ToInt32(frame, VsxMessageHeader.Length);
      PositionData = Encoding.Default.GetString(frame, VsxMessageHeader.Length + 4, dataLength);      
    }

    public string PositionData { get; set; }

    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      // After the bool constructor and before Initialize, PositionData is null, and GetBytes then
      // throws ArgumentNullException.
      data = Encoding.Default.GetBytes(PositionData);
      typeCode = (ushort)VsxDataContentType.PAR;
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
      return new VsxPositionDataMessage(true)
      {
        PositionData = this.PositionData
      };
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.POSITION_DATA;

    [JsonIgnore]
    public string MessageName => "PositionData";
  }
}
