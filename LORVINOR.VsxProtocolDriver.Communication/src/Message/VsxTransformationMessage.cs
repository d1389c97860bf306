/*
 * Carries a rigid transformation, made of a translation vector and a rotation quaternion, as a
 * protocol message. Initialize reads seven doubles from a received frame, starting after the
 * header. GenerateData writes the same seven doubles into a 56-byte payload. Both use the offsets
 * in TransformationDataPosition, so reading and writing share one layout. GetTransformationMatrix
 * combines the stored values into one System.Numerics matrix. Clone copies the fields and then
 * hands the copy to the base class's header cloning.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using LORVINOR.VsxProtocolDriver.Types;
    using System;
    using System.Text.Json.Serialization;
    using System.Numerics;

    public class VsxTransformationMessage : VsxMessageBase, IVsxTransformation
    {
        public double TranslationTX { get; set; }

        public double TranslationTY { get; set; }

        public double TranslationTZ { get; set; }

        public double QuaternionQ0 { get; set; }

        public double QuaternionQ1 { get; set; }

        public double QuaternionQ2 { get; set; }

        public double QuaternionQ3 { get; set; }

        #region ctor
        public VsxTransformationMessage(UInt16 id, bool hasHeader) : base(id, hasHeader)
        {
        }

        public VsxTransformationMessage()
        {
        }
        #endregion ctor

        #region overrides VsxMessageBase
        /// <summary>
        /// These type properties return constants, so JsonIgnore keeps them out of serialized
        /// output.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.TRANSFORMATION_DATA;
            }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "TransformationData";
            }
        }

        /// <summary>
        /// Each value is read at HeaderOffset plus its fixed offset, using the machine's byte
        /// order. For example, with HeaderOffset 10, QuaternionQ0 comes from bytes 34 to 41.
        /// BitConverter throws if the frame is shorter than HeaderOffset + 56 bytes.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            this.TranslationTX = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.TranslationTXPos);
            this.TranslationTY = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.TranslationTYPos);
            this.TranslationTZ = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.TranslationTZPos);
            this.QuaternionQ0 = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.QuaternionQ0Pos);
            this.QuaternionQ1 = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.QuaternionQ1Pos);
            this.QuaternionQ2 = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.QuaternionQ2Pos);
            this.QuaternionQ3 = BitConverter.ToDouble(frame, this.HeaderOffset + TransformationDataPosition.QuaternionQ3Pos);
        }

        public Matrix4x4 GetTransformationMatrix()
        {
            // The System.Numerics Quaternion constructor takes (x, y, z, w). Q0 is therefore
            // passed last as the scalar part, and Q1 to Q3 form the vector part. All values are
            // narrowed from double to float.
            var rotationMatrix = Matrix4x4.CreateFromQuaternion(new Quaternion((float)QuaternionQ1, (float)QuaternionQ2, (float)QuaternionQ3, (float)QuaternionQ0));
            var translationMatrix = Matrix4x4.CreateTranslation((float)TranslationTX, (float)TranslationTY, (float)TranslationTZ);

            // System.Numerics uses row vectors, so rotation * translation rotates a point first
            // and then translates it, and the translation ends up in M41 to M43. Example: Q0 = 1,
            // Q1 to Q3 = 0 and T = (1, 2, 3) give the identity matrix with M41 = 1, M42 = 2 and
            // M43 = 3.
            return rotationMatrix * translationMatrix;
        }

        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            typeCode = VsxTypeCode.Transformation;
            // The payload holds only the seven 8-byte doubles (7 × 8 = 56). No header bytes are
            // included.
            data = new byte[TransformationDataPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(TranslationTX), 0, data, TransformationDataPosition.TranslationTXPos, 8);
            Array.Copy(BitConverter.GetBytes(TranslationTY), 0, data, TransformationDataPosition.TranslationTYPos, 8);
            Array.Copy(BitConverter.GetBytes(TranslationTZ), 0, data, TransformationDataPosition.TranslationTZPos, 8);
            Array.Copy(BitConverter.GetBytes(QuaternionQ0), 0, data, TransformationDataPosition.QuaternionQ0Pos, 8); 
            Array.Copy(BitConverter.GetBytes(QuaternionQ1), 0, data, TransformationDataPosition.QuaternionQ1Pos, 8);
            Array.Copy(BitConverter.GetBytes(QuaternionQ2), 0, data, TransformationDataPosition.QuaternionQ2Pos, 8);
            Array.Copy(BitConverter.GetBytes(QuaternionQ3), 0, data, TransformationDataPosition.QuaternionQ3Pos, 8);
        }

        public override object Clone()
        {
            // Status is passed as the constructor's id, and hasHeader is taken from HeaderOffset >
            // 0. The copy must be stored in _cloneMessage before CloneHeader runs, because that
            // same field is what gets returned.
            this._cloneMessage = new VsxTransformationMessage(this.Status, this.HeaderOffset > 0)
            {
                TranslationTX = this.TranslationTX,
                TranslationTY = this.TranslationTY,
                TranslationTZ = this.TranslationTZ,
                QuaternionQ0 = this.QuaternionQ0,
                QuaternionQ1 = this.QuaternionQ1,
                QuaternionQ2 = this.QuaternionQ2,
                QuaternionQ3 = this.QuaternionQ3
            };

            this.CloneHeader();

            return this._cloneMessage;
        }

        #endregion overrides VsxMessageBase

        #region member functions

        [JsonIgnore]
        public VsxType VsxDataType
        {
            get
            {
                return VsxType.TransformMatrix;
            }
        }
        #endregion member functions

        /// <summary>
        /// Byte offsets inside the payload, each field 8 bytes wide. DataLength is the end of the
        /// last field, 48 + 8 = 56.
        /// </summary>
        private static class TransformationDataPosition
        {
            public static Int32 TranslationTXPos = 0;
            public static Int32 TranslationTYPos = 8;
            public static Int32 TranslationTZPos = 16;
            public static Int32 QuaternionQ0Pos = 24;
            public static Int32 QuaternionQ1Pos = 32;
            public static Int32 QuaternionQ2Pos = 40;
            public static Int32 QuaternionQ3Pos = 48;
            public static Int32 DataLength = 56;
        }
    }
}
