/*
 * Serializes a lookup-table calibration into a calibration-data payload with type code 4. The
 * payload is a 20-byte header of 16-bit fields, followed by one 16-bit value for each enabled axis
 * at every grid point. GenerateData reads the grid and step sizes from Lut and scales the X/Z
 * limits and each point coordinate by a fixed 160. It writes them in BitConverter's host byte
 * order at the offsets held in CalibrationHeader. The message is prepared by setting Lut, the
 * limits and the axis flags before GenerateData is called, and Clone carries those settings into a
 * new instance.
 */
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxCalibrationMessage: VsxMessageBase
    {
        /// <summary>
        /// Source of the grid; when it is null, GenerateData emits an empty payload but still
        /// reports type code 4.
        /// </summary>
        public LookUpTableCalibration Lut;
        /// <summary>
        /// The limits use the same units as the grid coordinates; GenerateData multiplies them by
        /// 160 and truncates toward zero, so -20 becomes -3200 and 125 becomes 20000.
        /// </summary>
        public double MinX = -20;
        public double MaxX = 20;
        public double MinZ = 65;
        public double MaxZ = 125;
        /// <summary>
        /// Each enabled flag adds one 16-bit value per grid point, and clearing one shrinks the
        /// payload and shifts the later axes forward.
        /// </summary>
        public bool XCoords = true;
        public bool YCoords = true;
        public bool ZCoords = true;

        public VsxCalibrationMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 4;
            if (Lut == null)
            {
                data = Array.Empty<byte>();
                return;
            }

            // With scaleXYZ at 160, a coordinate must stay within about ±204.8 (32767 / 160) for
            // its scaled value to fit a 16-bit short.
            var scaleC = 64;
            var scaleXYZ = 160;
            var minX = (int)(MinX * scaleXYZ);
            var maxX = (int)(MaxX * scaleXYZ);
            var minZ = (int)(MinZ * scaleXYZ);
            var maxZ = (int)(MaxZ * scaleXYZ);
            // Counts the enabled axes, from 0 to 3.
            var dimension = (XCoords ? 1 : 0) + (YCoords ? 1 : 0) + (ZCoords ? 1 : 0);
            // Two bytes per axis per grid point plus the header, e.g. a 10×8 grid with all three
            // axes gives 10*8*3*2 + 20 = 500 bytes.
            var dataLength = Lut.GridHeight * Lut.GridWidth * dimension * 2 + CalibrationHeader.HeaderLength;
            data = new byte[dataLength];

            // Fill in header Grid size
            Array.Copy(BitConverter.GetBytes((ushort)Lut.GridWidth), 0, data, CalibrationHeader.GridWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort)Lut.GridHeight), 0, data, CalibrationHeader.GridHeight, 2);

            // Fill in header Step size
            Array.Copy(BitConverter.GetBytes((ushort)Lut.StepWidth), 0, data, CalibrationHeader.StepWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort)Lut.StepHeight), 0, data, CalibrationHeader.StepHeight, 2);

            // Fill in header scale values
            Array.Copy(BitConverter.GetBytes((ushort)scaleC), 0, data, CalibrationHeader.ScaleC, 2);
            Array.Copy(BitConverter.GetBytes((ushort)scaleXYZ), 0, data, CalibrationHeader.ScaleXYZ, 2);
            // Negative limits go through int to ushort, which keeps the two's complement bits, so
            // -3200 is written as the same two bytes a short -3200 would produce.
            Array.Copy(BitConverter.GetBytes((ushort)minX), 0, data, CalibrationHeader.MinX, 2);
            Array.Copy(BitConverter.GetBytes((ushort)maxX), 0, data, CalibrationHeader.MaxX, 2);
            Array.Copy(BitConverter.GetBytes((ushort)minZ), 0, data, CalibrationHeader.MinZ, 2);
            Array.Copy(BitConverter.GetBytes((ushort)maxZ), 0, data, CalibrationHeader.MaxZ, 2);
            // Point data starts right after the header; pos advances by 2 for each written axis
            // and ends exactly at dataLength.
            var pos = CalibrationHeader.HeaderLength;
            // Width is the outer loop, so all rows of column 0 are written first, then column 1,
            // and a reader has to walk the grid in the same order.
            for (var i = 0; i < Lut.GridWidth; i++)
            {
                for (var j = 0; j < Lut.GridHeight; j++)
                {
                    var point = Lut.GetGridPosition(i, j);
                    if (XCoords)
                    {
                        // Each coordinate is scaled and truncated toward zero, e.g. X = 1.503
                        // gives 240.48 and is stored as 240.
                        Array.Copy(BitConverter.GetBytes((short)(point.X * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                    if (YCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short)(point.Y * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                    if (ZCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short)(point.Z * scaleXYZ)), 0, data, pos, 2);
                        pos += 2;
                    }
                }
            }
        } // GenerateData


        public override object Clone()
        {
            // The copy keeps Status and whether a header is present (HeaderOffset > 0);
            // _cloneMessage is assigned before CloneHeader is called.
            _cloneMessage = new VsxCalibrationMessage(Status, (HeaderOffset > 0))
            {
                Lut = Lut,
                MinX = MinX,
                MaxX = MaxX,
                MinZ = MinZ,
                MaxZ = MaxZ,
                XCoords = XCoords,
                YCoords = YCoords,
                ZCoords = ZCoords,
            };

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.CALIBRATION_DATA;

        [JsonIgnore]
        public override string MessageName => "CalibrationData";


        //      Calibration Header:
        // UInt16 extrinsic_grid_width      Grid width
        // UInt16 extrinsic_grid_height     Grid height
        // UInt16 extrinsic_step_width      Table step width in camera pixel
        // UInt16 extrinsic_step_height     Table step height in camera pixel
        // UInt16 extrinsic_scale_c         common scale factor for c-tilt
        // UInt16 extrinsic_scale XYZ       common scale factor for XYZ
        // UInt16 extrinsic_min_x           lower limit of Edge X-coordinate
        // UInt16 extrinsic_max_x           upper limit of Edge X-coordinate
        // UInt16 extrinsic_min_z           lower limit of Edge Z-coordinate
        // UInt16 extrinsic_max_z           upper limit of Edge z-coordinate
        private static class CalibrationHeader
        {
            /// <summary>
            /// Byte offsets within the payload, two bytes apart, matching the field list above;
            /// HeaderLength 20 covers the ten 16-bit fields.
            /// </summary>
            public static int GridWidth = 0;
            public static int GridHeight = 2;
            public static int StepWidth = 4;
            public static int StepHeight = 6;
            public static int ScaleC = 8;
            public static int ScaleXYZ = 10;
            public static int MinX = 12;
            public static int MaxX = 14;
            public static int MinZ = 16;
            public static int MaxZ = 18;
            public const int HeaderLength = 20;
        } // CalibrationHeader
    } // VsxCalibrationMessage
} // LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
