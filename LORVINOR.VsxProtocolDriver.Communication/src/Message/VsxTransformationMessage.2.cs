using System;
using System.Numerics;
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Represents a VSX transformation message containing homogeneous transformation matrix for 6DoF position data 
    /// and type of VsxData from 3Space device.
    /// </summary>
    /// <remarks>This class provides access to translation and quaternion values used to describe 
    /// the transformation matrix. It is typically used in VSX scenarios where precise 
    /// spatial relationships between coordinate systems are required.</remarks>
    /// <seealso cref="VsxMessageBase" />
    /// <seealso cref="IVsxTransformation" />
    /// <seealso cref="IVsxData" />
    public class VsxTransformationMessage : VsxMessageBase, IVsxTransformation, IVsxData
    {
        /// <summary>Translation x-axes</summary>
        public double TranslationTX { get; private set; }

        /// <summary>Translation y-axes</summary>
        public double TranslationTY { get; private set; }

        /// <summary>Translation z-axes</summary>
        public double TranslationTZ { get; private set; }

        /// <summary>Quaternion q0 value</summary>
        public double QuaternionQ0 { get; private set; }

        /// <summary>Quaternion q1 value</summary>
        public double QuaternionQ1 { get; private set; }

        /// <summary>Quaternion q2 value</summary>
        public double QuaternionQ2 { get; private set; }

        /// <summary>Quaternion q3 value</summary>
        public double QuaternionQ3 { get; private set; }

        /// <summary>
        /// Positions and lenght of message datas.
        /// </summary>
        private static class TransformationDataPosition
        {
            /// <summary>
            /// Seven doubles packed back to back with no padding: TX at 0, TY at 8, TZ at 16, Q0 at
            /// 24, Q1 at 32, Q2 at 40, Q3 at 48.
            /// </summary>
            public static int TranslationTXPos = 0 * sizeof(double);
            public static int TranslationTYPos = 1 * sizeof(double);
            public static int TranslationTZPos = 2 * sizeof(double);
            public static int QuaternionQ0Pos  = 3 * sizeof(double);
            public static int QuaternionQ1Pos  = 4 * sizeof(double);
            public static int QuaternionQ2Pos  = 5 * sizeof(double);
            public static int QuaternionQ3Pos  = 6 * sizeof(double);
            /// <summary>
            /// 7 * 8 = 56 bytes, which is both the payload GenerateData writes and the span
            /// Initialize reads after HeaderOffset.
            /// </summary>
            public static int DataLength       = 7 * sizeof(double);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VsxTransformationMessage"/> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="hasHeader">if set to <c>true</c> [has header].</param>
        public VsxTransformationMessage(ushort id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Initializes this message with a frame of data.
        /// </summary>
        /// <param name="frame">Frame of data.</param>
        public override void Initialize(byte[] frame)
        {
            // HeaderOffset is read only after base.Initialize has run on this frame.
            base.Initialize(frame);

            // Each read needs 8 bytes from HeaderOffset + position. With a header offset of 16,
            // the frame must hold at least 16 + 56 = 72 bytes, or BitConverter throws
            // ArgumentException. Values are read in the machine's byte order, the same order
            // GenerateData writes.
            TranslationTX = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.TranslationTXPos);
            TranslationTY = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.TranslationTYPos);
            TranslationTZ = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.TranslationTZPos);
            QuaternionQ0 = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.QuaternionQ0Pos);
            QuaternionQ1 = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.QuaternionQ1Pos);
            QuaternionQ2 = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.QuaternionQ2Pos);
            QuaternionQ3 = BitConverter.ToDouble(frame, HeaderOffset + TransformationDataPosition.QuaternionQ3Pos);
        }

        /// <summary>
        /// Calculates and returns the transformation matrix based on the current rotation and translation values.
        /// </summary>
        /// <remarks>The returned matrix combines the rotation specified by QuaternionQ1, QuaternionQ2,
        /// QuaternionQ3, and QuaternionQ0 with the translation defined by TranslationTX, TranslationTY, and
        /// TranslationTZ. This matrix can be used to transform points from local space to world space or to
        /// apply the same transformation to other objects.</remarks>
        /// <returns>A Matrix4x4 structure representing the combined rotation and translation transformation.</returns>
        public Matrix4x4 GetTransformationMatrix()
        {
            // System.Numerics.Quaternion takes (x, y, z, w), so Q1..Q3 are the vector part and Q0
            // is the scalar part. The doubles are narrowed to float here, so the matrix carries
            // only single precision.
            Matrix4x4 rotation = Matrix4x4.CreateFromQuaternion(
                new Quaternion((float)QuaternionQ1, (float)QuaternionQ2, (float)QuaternionQ3, (float)QuaternionQ0));
            // CreateFromQuaternion does not normalise, so a quaternion that is not unit length
            // yields a matrix that also scales.
            Matrix4x4 translation = Matrix4x4.CreateTranslation((float)TranslationTX, (float)TranslationTY, (float)TranslationTZ);
            // System.Numerics uses row vectors (v * M), so this product rotates first and then
            // translates. The translation lands in M41..M43, and swapping the operands would
            // rotate the translation too.
            return rotation * translation;
        }

        /// <summary>
        /// Generates the binary representation of the message data and its corresponding type code for transmission
        /// or serialization.
        /// </summary>
        /// <param name="data">When this method returns, contains the byte array that represents the message data in wire format.</param>
        /// <param name="typeCode">When this method returns, contains the type code that identifies the format and structure of the
        /// generated message data.</param>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Type code 20 pairs with the fixed 56-byte layout above, with no length or header
            // inside the payload.
            typeCode = 20;
            // Generate internal data space
            data = new byte[TransformationDataPosition.DataLength];

            // Copy translation x-axes to internal data space
            Array.Copy(BitConverter.GetBytes(TranslationTX), 0, data, TransformationDataPosition.TranslationTXPos, sizeof(double));

            // Copy translation y-axes to internal data space
            Array.Copy(BitConverter.GetBytes(TranslationTY), 0, data, TransformationDataPosition.TranslationTYPos, sizeof(double));

            // Copy translation z-axes to internal data space
            Array.Copy(BitConverter.GetBytes(TranslationTZ), 0, data, TransformationDataPosition.TranslationTZPos, sizeof(double));

            // Copy quaternion q0 to internal data space
            Array.Copy(BitConverter.GetBytes(QuaternionQ0), 0, data, TransformationDataPosition.QuaternionQ0Pos, sizeof(double));

            // Copy quaternion q1 to internal data space
            Array.Copy(BitConverter.GetBytes(QuaternionQ1), 0, data, TransformationDataPosition.QuaternionQ1Pos, sizeof(double));

            // Copy quaternion q2 to internal data space
            Array.Copy(BitConverter.GetBytes(QuaternionQ2), 0, data, TransformationDataPosition.QuaternionQ2Pos, sizeof(double));

            // Copy quaternion q3 to internal data space
            Array.Copy(BitConverter.GetBytes(QuaternionQ3), 0, data, TransformationDataPosition.QuaternionQ3Pos, sizeof(double));
        }

        /// <summary>
        /// Create a new message based on this message.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // Copies all seven values, so the clone serialises to the same 56 bytes. Setting the
            // private setters from the initializer works because the code is inside the same
            // class. The header flag is again recovered from HeaderOffset > 0.
            _cloneMessage = new VsxTransformationMessage(Status, HeaderOffset > 0)
            {
                TranslationTX = TranslationTX,
                TranslationTY = TranslationTY,
                TranslationTZ = TranslationTZ,
                QuaternionQ0 = QuaternionQ0,
                QuaternionQ1 = QuaternionQ1,
                QuaternionQ2 = QuaternionQ2,
                QuaternionQ3 = QuaternionQ3,
            };
            // CloneHeader runs after _cloneMessage is assigned, since it takes no argument and
            // works on that stored instance.
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// Gets the type of the message as defined by the VsxProtocolDriver.VsxMessageType enumeration.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization, allowing the
        /// message type to be determined programmatically rather than via external JSON input.</remarks>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.TRANSFORMATION_DATA;

        /// <summary>
        /// Gets the name of the message as a string.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization. Use this property to
        /// identify the message type in logs, UI elements, or other contexts where a human-readable label is
        /// required.</remarks>
        [JsonIgnore]
        public override string MessageName => "TransformationData";

        /// <summary>
        /// Gets the VSX data type associated with the current transformation.
        /// </summary>
        /// <remarks>The returned value indicates the format of the data transmitted for VSX
        /// transformations. This property is read-only and does not require parameters.</remarks>
        [JsonIgnore]
        public VsxType VsxDataType => VsxType.VSX_3F;
    }
}
