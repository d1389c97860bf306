/*
 * Carries a status string. Initialize reads a length-prefixed text after the standard header, and
 * GenerateData encodes it with Encoding.Default, tagged CIS_STATUS.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxStatusMessage : IVsxMessage
  {
    public VsxStatusMessage(bool hasHeader)
    {
      if(!hasHeader)
      {
        throw new NotImplementedException("Was not needed until now, see VsxImageDataRegionMessage, for an how to implement.");
      }
    }

    public VsxStatusMessage(string status)
    {
      Status = status;
    }

    public void Initialize(byte[] frame)
    {
      // The Int32 at VsxMessageHeader.Length gives the byte count of the text that follows it.
      int dataLength = BitConverter.ToInt32(frame, VsxMessageHeader.Length);
      Status = Encoding.Default.GetString(frame, VsxMessageHeader.Length + 4, dataLength);
    }

    public string Status { get; set; }
    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      // Status is null after the bool constructor until Initialize or the setter fills it, and
      // GetBytes throws on null.
      data = Encoding.Default.GetBytes(Status);
      typeCode = (ushort)VsxDataContentType.CIS_STATUS;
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
      
    }

    public Object Clone()
    {
      // The clone copies the status string, which is the only state this message holds.
      return new VsxStatusMessage(this.Status)
      {
        Status = this.Status
      };
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.STATUS_DATA;

    [JsonIgnore]
    public string MessageName => "StatusData";
  }
}
