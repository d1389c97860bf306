/*
 * Serializes a lookup-table calibration into the binary calibration payload. The payload is a
 * 20-byte header of ten 16-bit fields followed by the grid points as 16-bit fixed-point
 * coordinates. The X/Y/Z flags choose which coordinates each grid point contributes. The Min/Max
 * bounds are scaled into the header the same way as the points, and with no table the payload is
 * empty.
 */
using System;
using System.Text.Json.Serialization;
using LORVINOR.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxCalibrationMessage : VsxMessageBase
    {
        /// <summary>
        /// Byte offsets of the header fields, each two bytes after the previous one (0, 2, ... 18),
        /// giving a HeaderLength of 20; static initializers run in textual order, so each offset
        /// can build on the one above it.
        /// </summary>
        private static class CalibrationHeader
        {
            public static int GridWidth = 0;
            public static int GridHeight = GridWidth + 2;
            public static int StepWidth = GridHeight + 2;
            public static int StepHeight = StepWidth + 2;
            public static int ScaleC = StepHeight + 2;
            public static int ScaleXYZ = ScaleC + 2;
            public static int MinX = ScaleXYZ + 2;
            public static int MaxX = MinX + 2;
            public static int MinZ = MaxX + 2;
            public static int MaxZ = MinZ + 2;
            public static int HeaderLength = MaxZ + 2;
        }

        public VsxCalibrationMessage(ushort id, bool hasHeader = true)
            : base(id, hasHeader) {}
        public VsxCalibrationMessage() {}

        /// <summary>
        /// When this is null, GenerateData still sets the type code but emits no bytes.
        /// </summary>
        public LookUpTableCalibration Lut;

        public double MinX = -20; // mm
        public double MaxX =  20; // mm
        public double MinZ =  65; // mm
        public double MaxZ = 125; // mm
        /// <summary>
        /// Each enabled flag adds two bytes per grid point to the payload.
        /// </summary>
        public bool XCoords = true;
        public bool YCoords = true;
        public bool ZCoords = true;

        #region IVsxMessageBase Members

        /// <summary>
        /// convert into bytes
        /// </summary>
        /// <param name="data"> data bytes</param>
        /// <param name="typeCode">typeCode defined by message type</param>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = VsxTypeCode.CalibrationData;
            if (Lut == null)
            {
                data = Array.Empty<byte>();
                return;
            }
            const int scaleC = 64;
            // Millimetre values are multiplied by 160 and truncated, so one unit is 1/160 mm and a
            // signed 16-bit field spans about ±204.8 mm.
            const int scaleXYZ = 160;
            // Example: MinX -20 gives -3200, which the ushort cast writes with the same two bytes
            // as short -3200.
            int minX = (int)(MinX * scaleXYZ);
            int maxX = (int)(MaxX * scaleXYZ);
            int minZ = (int)(MinZ * scaleXYZ);
            int maxZ = (int)(MaxZ * scaleXYZ);
            var coordCount = (XCoords ? 1 : 0) + (YCoords ? 1 : 0) + (ZCoords ? 1 : 0);
            // Example: a 10x8 grid with all three coordinates enabled needs 10*8*3*2 + 20 = 500
            // bytes.
            var dataSize = Lut.GridHeight * Lut.GridWidth * coordCount * 2 + CalibrationHeader.HeaderLength;
            data = new byte[dataSize];

            Array.Copy(BitConverter.GetBytes((ushort) Lut.GridWidth), 0, data, CalibrationHeader.GridWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort) Lut.GridHeight), 0, data, CalibrationHeader.GridHeight, 2);
            Array.Copy(BitConverter.GetBytes((ushort)Lut.StepWidth), 0, data, CalibrationHeader.StepWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort)Lut.StepHeight), 0, data, CalibrationHeader.StepHeight, 2);
            Array.Copy(BitConverter.GetBytes((ushort) scaleC), 0, data, CalibrationHeader.ScaleC, 2);
            Array.Copy(BitConverter.GetBytes((ushort) scaleXYZ), 0, data, CalibrationHeader.ScaleXYZ, 2);
            Array.Copy(BitConverter.GetBytes((ushort) minX), 0, data, CalibrationHeader.MinX, 2);
            Array.Copy(BitConverter.GetBytes((ushort) maxX), 0, data, CalibrationHeader.MaxX, 2);
            Array.Copy(BitConverter.GetBytes((ushort) minZ), 0, data, CalibrationHeader.MinZ, 2);
            Array.Copy(BitConverter.GetBytes((ushort) maxZ), 0, data, CalibrationHeader.MaxZ, 2);
            int pos = CalibrationHeader.HeaderLength;
            // The outer loop runs over grid columns and the inner loop over rows, so points are
            // written column by column, each as X, Y, Z for whichever flags are enabled.
            for (int i = 0; i < Lut.GridWidth; i++)
            {
                for (int j = 0; j < Lut.GridHeight; j++)
                {
                    var xyz = Lut.GetGridPosition(i, j);
                    if (XCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short) (xyz.X * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                    if (YCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short) (xyz.Y * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                    if (ZCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short) (xyz.Z * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                }
            }
        }

        public override object Clone()
        {
            // The copy takes Lut, the bounds and the flags, and Status is passed in as the
            // constructor's id.
            _cloneMessage = new VsxCalibrationMessage(Status, (HeaderOffset > 0))
            {
                Lut = Lut, MinX = MinX, MaxX = MaxX, MinZ = MinZ, MaxZ = MaxZ,
                XCoords = XCoords, YCoords = YCoords, ZCoords = ZCoords
            };

            CloneHeader();

            return _cloneMessage;
        }
        [JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.CALIBRATION_DATA;
        [JsonIgnore] public override string MessageName => "CalibrationData";

        #endregion
    }
}
