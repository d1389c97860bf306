/*
 * Holds a frame's payload as bytes. Initialize copies everything after an optional 12-byte header.
 * GenerateData returns a separate copy tagged BIG_RARE_INFO, so callers cannot change RawData
 * through it.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxRawDataMessage : IVsxMessage
  {
    private int headerOffset;

    public VsxRawDataMessage(bool hasHeader)
    {
      this.headerOffset = hasHeader ? 12 : 0;
    }

    public void Initialize(byte[] frame)
    {
      // Example: a 100-byte frame with a header yields 88 bytes. A headered frame shorter than 12
      // bytes gives a negative size and throws.
      this.RawData = new byte[frame.Length - headerOffset];
      Array.Copy(frame, headerOffset, this.RawData, 0, this.RawData.Length);
    }

    public byte[] RawData { get; internal set; }

    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      data = new byte[this.RawData.Length];
      Array.Copy(RawData, data, RawData.Length);
      typeCode = (ushort)VsxDataContentType.BIG_RARE_INFO;
    }

    public void GenerateData(out string data)
    {
      data = Encoding.Default.GetString(this.RawData);
    }

    public void Dispose()
    {
      // After Dispose, GenerateData and Clone throw NullReferenceException because RawData is
      // null.
      this.RawData = null;
    }

    public Object Clone()
    {
      // The clone is headerless, so a later Initialize on it keeps the whole frame.
      VsxRawDataMessage tResult = new VsxRawDataMessage(false);
      tResult.RawData = new byte[this.RawData.Length];
      Array.Copy(RawData, tResult.RawData, tResult.RawData.Length);
      return tResult;
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.RAW_DATA;

    [JsonIgnore]
    public string MessageName => "RawData";
  }
}
