/*
 * Carries a result text tagged CIS_JSON. Initialize reads it either as a length-prefixed string
 * after the standard header or as the whole frame when no header is expected. GenerateData encodes
 * _resultString back with Encoding.Default.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxResultDataMessage : IVsxMessage
  {
    private bool _hasHeader;
    private string _resultString = "";

    public VsxResultDataMessage(bool hasHeader = true)
    {
      _hasHeader = hasHeader;
    }

    /// <summary>
    /// This constructor leaves _hasHeader false, so Initialize on such an instance decodes the
    /// entire frame as text.
    /// </summary>
    public VsxResultDataMessage(string resultString)
    {
      _resultString = resultString;
    }

    public void Initialize(byte[] frame)
    {
      if(_hasHeader)
      {
        // The Int32 length sits at VsxMessageHeader.Length and the text follows it.
        int dataLength = BitConverter.ToInt32(frame, VsxMessageHeader.Length);
        ResultString = Encoding.Default.GetString(frame, VsxMessageHeader.Length + 4, dataLength);
      }
      else
      {
        ResultString = Encoding.Default.GetString(frame, 0, frame.Length);
      }
    }

    public string ResultString { get => _resultString; set => _resultString = value; }
    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      // Encodes _resultString, which backs ResultString and is also set by the string constructor.
      data = Encoding.Default.GetBytes(_resultString);
      typeCode = (ushort)VsxDataContentType.CIS_JSON;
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
      // The clone is headerless, so a later Initialize on it reads the whole frame as text.
      return new VsxResultDataMessage(false)
      {
        ResultString = this.ResultString
      };
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.RESULT_DATA;

    [JsonIgnore]
    public string MessageName => "ResultData";
  }
}
