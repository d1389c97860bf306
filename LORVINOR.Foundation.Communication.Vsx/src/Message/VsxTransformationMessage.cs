/*
 * Carries a rigid transform as three translation components and a quaternion, all doubles.
 * Initialize reads seven consecutive 8-byte values after an optional 12-byte header. GenerateData
 * writes the same 56-byte block without a header. GetTransformationMatrix combines the values into
 * a System.Numerics matrix. BitConverter reads and writes the values in the machine's byte order.
 */
using Newtonsoft.Json;
using System;
using System.Numerics;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxTransformationMessage : IVsxMessage
  {
    private int headerOffset;

    public double TranslationTX { get; set; }
    public double TranslationTY { get; set; }
    public double TranslationTZ { get; set; }
    public double QuaternionQ0 { get; set; }
    public double QuaternionQ1 { get; set; }
    public double QuaternionQ2 { get; set; }
    public double QuaternionQ3 { get; set; }

    /// <summary>
    /// These are the byte offsets of each double in the 56-byte block, in the order TX, TY, TZ, Q0,
    /// Q1, Q2, Q3.
    /// </summary>
    private static class TransformationDataPosition
    {
      public static int TranslationTXPos = 0;
      public static int TranslationTYPos = 8;
      public static int TranslationTZPos = 16;

      public static int QuaternionQ0Pos = 24;
      public static int QuaternionQ1Pos = 32;
      public static int QuaternionQ2Pos = 40;
      public static int QuaternionQ3Pos = 48;

      public static int DataLength = 56;
    }

    public VsxTransformationMessage(bool hasHeader)
    {
      headerOffset = hasHeader ? 12 : 0;
    }

    /// <summary>
    /// With a header, the doubles start at byte 12; for example, QuaternionQ0 is read at 36. The
    /// frame must hold at least headerOffset + 56 bytes, or BitConverter throws.
    /// </summary>
    public void Initialize(byte[] frame)
    {
      TranslationTX = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.TranslationTXPos);
      TranslationTY = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.TranslationTYPos);
      TranslationTZ = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.TranslationTZPos);

      QuaternionQ0 = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.QuaternionQ0Pos);
      QuaternionQ1 = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.QuaternionQ1Pos);
      QuaternionQ2 = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.QuaternionQ2Pos);
      QuaternionQ3 = BitConverter.ToDouble(frame, headerOffset + TransformationDataPosition.QuaternionQ3Pos);
    }

    public Matrix4x4 GetTransformationMatrix()
    {
      // Quaternion takes (x, y, z, w), so Q0 is the scalar part and Q1 to Q3 are the vector part.
      // The doubles are narrowed to float. The matrix is a pure rotation only for a unit
      // quaternion, and the length is not checked here.
      var rotationMatrix = Matrix4x4.CreateFromQuaternion(new Quaternion((float)this.QuaternionQ1,
                                                                         (float)this.QuaternionQ2,
                                                                         (float)this.QuaternionQ3,
                                                                         (float)this.QuaternionQ0));
      var translationMatrix = Matrix4x4.CreateTranslation((float)TranslationTX,
                                                          (float)TranslationTY,
                                                          (float)TranslationTZ);
      // System.Numerics transforms row vectors, so rotation * translation rotates a point first
      // and then moves it. Example: Q0 = Q3 = 0.7071 (90 degrees about Z) with translation (1, 2,
      // 3) maps (1, 0, 0) to (0, 1, 0) and then to (1, 3, 3).
      return rotationMatrix * translationMatrix;
    }

    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      // The 56-byte output carries no header, so a headerless message such as a clone reads it
      // back at the same offsets.
      typeCode = (ushort)VsxDataContentType.BIG_IETF_QUAT;
      data = new byte[TransformationDataPosition.DataLength];

      Array.Copy(BitConverter.GetBytes(TranslationTX), 0, data, TransformationDataPosition.TranslationTXPos, sizeof(double));
      Array.Copy(BitConverter.GetBytes(TranslationTY), 0, data, TransformationDataPosition.TranslationTYPos, sizeof(double));
      Array.Copy(BitConverter.GetBytes(TranslationTZ), 0, data, TransformationDataPosition.TranslationTZPos, sizeof(double));
      
      Array.Copy(BitConverter.GetBytes(QuaternionQ0), 0, data, TransformationDataPosition.QuaternionQ0Pos, sizeof(double));
      Array.Copy(BitConverter.GetBytes(QuaternionQ1), 0, data, TransformationDataPosition.QuaternionQ1Pos, sizeof(double));
      Array.Copy(BitConverter.GetBytes(QuaternionQ2), 0, data, TransformationDataPosition.QuaternionQ2Pos, sizeof(double));
      Array.Copy(BitConverter.GetBytes(QuaternionQ3), 0, data, TransformationDataPosition.QuaternionQ3Pos, sizeof(double));
    }

    public void GenerateData(out string data)
    {
      throw new NotImplementedException("function not implemented yet");
    }

    public void Dispose()
    {
      //nothing to dispose
    }

    public Object Clone()
    {
      return new VsxTransformationMessage(false)
      {
        TranslationTX = this.TranslationTX,
        TranslationTY = this.TranslationTY,
        TranslationTZ = this.TranslationTZ,
        QuaternionQ0 = this.QuaternionQ0,
        QuaternionQ1 = this.QuaternionQ1,
        QuaternionQ2 = this.QuaternionQ2,
        QuaternionQ3 = this.QuaternionQ3
      };
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.TRANSFORMATION_DATA;

    [JsonIgnore]
    public string MessageName => "TransformationData";


  }
}
