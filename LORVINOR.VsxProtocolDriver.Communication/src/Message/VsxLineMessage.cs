/*
 * Decodes a line frame into a LineMulti of coordinate lists, and encodes one back in the same
 * layout. Initialize reads the header, keeps the format and both scales in fields, and calls
 * CopyDataToLine once per line with that line's byte offset. CopyDataToLine turns the raw 16-bit
 * values into scaled image and world coordinates. GenerateData reuses the stored format and
 * scales, so a decoded message re-encodes with its original scaling.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Laser lines (type code 3): a 20-byte line header, then CountLines lines of Width points.
    /// With format 0x3F each point is six 16-bit values (image column, world X, Y, Z, quality,
    /// intensity); otherwise only the image column is used. A line takes Width * 12 bytes.
    /// </summary>
    public class VsxLineMessage : VsxMessageBase
    {
        private static class LineHeader
        {
            /// <summary>
            /// Byte offsets inside the line header, counted from the start of the payload.
            /// Initialize adds HeaderOffset to them; GenerateData does not.
            /// </summary>
            public const int Format = 0;
            public const int Width = 2;
            public const int CountLines = 4;
            public const int ScaleC = 6;
            public const int ScaleXYZ = 8;
            /// <summary>
            /// Initialize does not read MinX through MaxZ.
            /// </summary>
            public const int MinX = 10;
            public const int MaxX = 12;
            public const int MinZ = 14;
            public const int MaxZ = 16;
            public const int FrameCounter = 18;
            public const int HeaderLength = 20; // Data is after header
        }

        public VsxLineMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxLineMessage()
        {
        }

        /// <summary>
        /// Points per line.
        /// </summary>
        public ushort Width { get; set; }

        public ushort CountLines { get; set; }

        public ushort FrameCounter { get; set; }

        public ILineMulti Lines { get; set; } = new LineMulti();

        // Format and scales of the received frame, written again by GenerateData.
        private int _format = 0x3F;
        private float _scaleC = 1;
        private float _scaleXYZ = 1;

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // The scales are stored as floats, so the divisions in CopyDataToLine are done in
            // floating point: a raw column of 1000 with ScaleC 10 gives 100.0.
            int format = _format = BitConverter.ToUInt16(frame, LineHeader.Format + HeaderOffset);
            Width = BitConverter.ToUInt16(frame, LineHeader.Width + HeaderOffset);
            CountLines = BitConverter.ToUInt16(frame, LineHeader.CountLines + HeaderOffset);
            float scaleC = _scaleC = BitConverter.ToUInt16(frame, LineHeader.ScaleC + HeaderOffset);
            float scaleXYZ = _scaleXYZ = BitConverter.ToUInt16(frame, LineHeader.ScaleXYZ + HeaderOffset);
            FrameCounter = BitConverter.ToUInt16(frame, LineHeader.FrameCounter + HeaderOffset);

            var lines = new LineMulti();
            for (int c = 0; c < CountLines; c++)
            {
                // offset to the first line, plus the length of the lines before this one
                int offsetForLine = LineHeader.HeaderLength + HeaderOffset + (c * (Width * 6 * 2));
                lines.Lines.Add(new LineSingle { Points = CopyDataToLine(frame, offsetForLine, format, Width, scaleC, scaleXYZ) });
            }
            Lines = lines;
        }

        private static List<ICoordinate> CopyDataToLine(byte[] frame, int offset, int format, int width, float scaleC, float scaleXYZ)
        {
            var line = new List<ICoordinate>();
            // The row value of point c is c + shift, so by default point 0 lies at 0.5.
            float shift = 0.5f;

            // The sensor's row coordinate is offset for these widths (hardware limitation).
            if (width == 478 || width == 238 || width == 118)
                shift = 1.5f;
            else if (width == 476 || width == 236 || width == 116)
                shift = 2.5f;
            else if (width == 474 || width == 234 || width == 114)
                shift = 3.5f;

            for (int c = 0; c < width; c++)
            {
                var coordinate = new Coordinate();
                // In format 0x3F each point takes 12 bytes. The column is read as unsigned, the
                // three world values are signed and share ScaleXYZ, and intensity is in units of
                // 1/128, so a raw 256 gives 2.0. A quality of 0 marks the point invalid.
                if (format == 0x3F)
                {
                    int index = offset + (c * 6 * 2);
                    ushort rawX = BitConverter.ToUInt16(frame, index);
                    coordinate.ImageCoordinate = new Point2D(rawX / scaleC, c + shift);
                    coordinate.WorldCoordinate = new Point3D(BitConverter.ToInt16(frame, index + 2) / scaleXYZ,
                                                             BitConverter.ToInt16(frame, index + 4) / scaleXYZ,
                                                             BitConverter.ToInt16(frame, index + 6) / scaleXYZ);
                    coordinate.Quality = BitConverter.ToInt16(frame, index + 8);
                    coordinate.Intensity = BitConverter.ToInt16(frame, index + 10) / 128f;
                    coordinate.Valid = coordinate.Quality != 0;
                }
                else
                {
                    // In any other format, points are 2 bytes apart and the column is read as
                    // signed. The row is always c + 0.5, without the width-based shift, and the
                    // world coordinate is the origin.
                    short rawX = BitConverter.ToInt16(frame, offset + (2 * c));
                    coordinate.ImageCoordinate = new Point2D(rawX / scaleC, c + 0.5f);
                    coordinate.WorldCoordinate = new Point3D(0, 0, 0);
                }
                line.Add(coordinate);
            }
            return line;
        }

        /// <summary>
        /// Writes the header and the lines in the layout Initialize reads, with the format and scales
        /// of the received frame (0x3F and 1 for a message made here); MinX to MaxZ stay 0.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = VsxTypeCode.LineData;
            // The payload holds no transport header and takes 20 + lines * Width * 12 bytes. The
            // line count comes from the lines present, not from the CountLines property.
            data = new byte[LineHeader.HeaderLength + Lines.Lines.Count * Width * 6 * 2];
            BitConverter.GetBytes((ushort)_format).CopyTo(data, LineHeader.Format);
            BitConverter.GetBytes(Width).CopyTo(data, LineHeader.Width);
            BitConverter.GetBytes((ushort)Lines.Lines.Count).CopyTo(data, LineHeader.CountLines);
            // The scales go back to 16-bit integers: a message built here writes 1, and a received
            // one writes the value it read.
            BitConverter.GetBytes((ushort)_scaleC).CopyTo(data, LineHeader.ScaleC);
            BitConverter.GetBytes((ushort)_scaleXYZ).CopyTo(data, LineHeader.ScaleXYZ);
            BitConverter.GetBytes(FrameCounter).CopyTo(data, LineHeader.FrameCounter);
            for (int l = 0; l < Lines.Lines.Count; l++)
            {
                int offsetForLine = LineHeader.HeaderLength + (l * (Width * 6 * 2));
                for (int c = 0; c < Width; c++)
                {
                    // Each line must hold at least Width points, since points are indexed by
                    // position up to Width - 1.
                    ICoordinate point = Lines.Lines[l].Points[c];
                    if (_format != 0x3F)
                    {
                        // Outside format 0x3F only the column is written, scaled and rounded, into
                        // the same 2-byte slots that Initialize reads.
                        BitConverter.GetBytes((short)Math.Round(point.ImageCoordinate.X * _scaleC)).CopyTo(data, offsetForLine + (2 * c));
                        continue;
                    }
                    int index = offsetForLine + (c * 6 * 2);
                    // Each value is multiplied by its scale and rounded, which reverses the
                    // division in CopyDataToLine: a column of 100.0 with ScaleC 10 writes 1000,
                    // and intensity 2.0 writes 256.
                    BitConverter.GetBytes((ushort)Math.Round(point.ImageCoordinate.X * _scaleC)).CopyTo(data, index);
                    BitConverter.GetBytes((short)Math.Round(point.WorldCoordinate.X * _scaleXYZ)).CopyTo(data, index + 2);
                    BitConverter.GetBytes((short)Math.Round(point.WorldCoordinate.Y * _scaleXYZ)).CopyTo(data, index + 4);
                    BitConverter.GetBytes((short)Math.Round(point.WorldCoordinate.Z * _scaleXYZ)).CopyTo(data, index + 6);
                    // Quality is written without scaling, matching the raw read in CopyDataToLine.
                    BitConverter.GetBytes((short)point.Quality).CopyTo(data, index + 8);
                    BitConverter.GetBytes((short)Math.Round(point.Intensity * 128f)).CopyTo(data, index + 10);
                }
            }
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.LINE_DATA;

        [JsonIgnore]
        public override string MessageName => "LineData";
    }
}
