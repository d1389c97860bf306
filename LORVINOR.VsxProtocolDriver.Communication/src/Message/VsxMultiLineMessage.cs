/*
 * Parses a received multi-line frame into line geometry, a frame counter, detection quads and
 * Modbus words; it produces no payload when sending. Initialize walks a count-prefixed list of
 * typed, length-prefixed blocks after HeaderOffset and handles each known type in turn: frame
 * counters are read inline, detection blocks go through CalculateQuad, line blocks through
 * CalculateLine, and Modbus blocks are block-copied. Each parsed line is added both to the
 * LineMulti behind Line and to the DrawingResultContainer behind DrawResults, so the two hold the
 * same LineSingle objects. An exception raised after base.Initialize is caught, and the lines,
 * point containers and frame counter are reset instead of the exception propagating.
 */
using System.Text.Json.Serialization;

using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Messages processed by a VSX are instances of this class.
    /// </summary>
    public class VsxMultiLineMessage : VsxMessageBase
    {
        /// <summary>
        /// offset positions in Multi Line Data
        /// </summary>
        private static class VariableHeader
        {
            /// <summary>
            /// Offsets are relative to the running block offset, which sits two bytes before each
            /// block's Type field; LineCount (the block count) is read only once, at HeaderOffset.
            /// For the first block, Type is at HeaderOffset+2, the Int32 DataLength at +4 and the
            /// payload at +8.
            /// </summary>
            public static int LineCount = 0;
            public static int Type = 2;
            public static int DataLength = 4;
            /// <summary>
            /// The payload starts here; because the loop advances by 6 + DataLength, the next Type
            /// field lands directly after the payload.
            /// </summary>
            public static int HeaderLength = 8;
        }

        /// <summary>
        /// Multi Line Header offset position
        /// </summary>
        private static class MultiLineHeader
        {
            /// <summary>
            /// These are offsets of six UInt16 fields at the start of a LineData payload; the
            /// per-line default values begin right after DefaultValueFormat, at payload offset 12.
            /// </summary>
            public static int Format = 0;
            /// <summary>
            /// Width is used as the number of points that follow the default values.
            /// </summary>
            public static int Width = 2;
            public static int ScaleC = 4;
            public static int ScaleR = 6;
            /// <summary>
            /// ScaleXYZ divides X, Y and Z, while ScaleC and ScaleR divide the image column and
            /// row.
            /// </summary>
            public static int ScaleXYZ = 8;
            public static int DefaultValueFormat = 10;
        }

        /// <summary>
        /// Content flags of a line point
        /// </summary>
        private enum ContentPosition
        {
            /// <summary>Image column</summary>
            C = 1,
            /// <summary>X coordinate</summary>
            X = 2,
            /// <summary>Y coordinate</summary>
            Y = 4,
            /// <summary>Z coordinate</summary>
            Z = 8,
            /// <summary>Quality</summary>
            Q = 16,
            /// <summary>Intensity</summary>
            I = 32,
            /// <summary>Image row</summary>
            R = 64,
            /// <summary>Line id</summary>
            LINE_ID = 128,
            /// <summary>Segment id</summary>
            SEGMENT_ID = 256,
            /// <summary>Reserved, skipped</summary>
            R0 = 512,
            /// <summary>Reserved, skipped</summary>
            R1 = 1024,
            /// <summary>Reserved, skipped</summary>
            R2 = 2048,
            /// <summary>Reserved, skipped</summary>
            R3 = 4096,
            /// <summary>Reserved, skipped</summary>
            R4 = 8192,
            /// <summary>Reserved, skipped</summary>
            R5 = 16384,
            /// <summary>Reserved, skipped</summary>
            R6 = 32768,
        }

        /// <summary>
        /// DataTypes
        /// </summary>
        private enum MultiLineDataTypes
        {
            /// <summary>
            /// These are the block type codes read at offset+2. Initialize handles FrameCounter,
            /// Detection, LineData and ST_ModBusData; any other value, listed or not, is stepped
            /// over by its length.
            /// </summary>
            FrameCounter = 0x01,    // uint32
            RoiMinX = 0x02,         // double
            RoiMaxX = 0x03,         // double
            RoiMinZ = 0x04,         // double
            RoiMaxZ = 0x05,         // double
            EncoderCounter = 0x06,  // Uint64
            MeasurementArea = 0X07, // ushort[N] N:related with VariableHeader.DataLength
            /// <summary>
            /// CalculateQuad reads this payload as four vertices of three signed 16-bit values, 24
            /// bytes in all.
            /// </summary>
            Detection = 0x08,
            TeachArea = 0x09,
            EvaluationArea = 0x0A,
            /// <summary>
            /// CalculateLine parses this payload; one block can yield several lines, one per
            /// segment id.
            /// </summary>
            LineData = 0x100,       // ushort[N] N:related with VariableHeader.DataLength
            ST_ModBusData = 0x101,  // ushort[N] N:related with VariableHeader.DataLength
        }

        /// <summary>
        /// frame counter
        /// </summary>
        private uint _frameCounter;
        /// <summary>
        /// cashed drawing result
        /// </summary>
        private DrawingResultContainer _drawResults;

        /// <summary>
        /// supported version of data format of VsxLine
        /// </summary>
        private const UInt16 LineDataVersion = 3;

        /// <summary>
        /// Instance of LineMulti like as diver VSX.MultiLine.
        /// </summary>
        private LineMulti _lines = new LORVINOR.Types.LineMulti();

        /// <summary>
        /// </summary>
        /// <param name="id">id for this message. 受信され登録された地のid</param>
        /// <param name="hasHeader">header is included or not. ヘッダー有無</param>
        public VsxMultiLineMessage(UInt16 id, bool hasHeader = true) : base(id, true)
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public VsxMultiLineMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        /// <param name="frame">contents of this message. バイナリデータ格納場所</param>
        public override void Initialize(byte[] frame)
        {
            // It runs before the try block, so its exceptions propagate; every read below is
            // relative to HeaderOffset.
            base.Initialize(frame);

            try
            {
                // It is created first inside the try so that the catch can clear it, and
                // DataVersion is tagged with the supported LineDataVersion of 3.
                _drawResults = new DrawingResultContainer()
                {
                    DataVersion = LineDataVersion,
                    Status = Status,
                };
                // This is the number of typed blocks in the frame; like every BitConverter read
                // here, it uses host byte order.
                int count = BitConverter.ToUInt16(frame, VariableHeader.LineCount + HeaderOffset);
                int offset = HeaderOffset;
                int tmp = 0;

                // The offset advances by 6 + tmp. Example: with HeaderOffset 0, a FrameCounter
                // block of length 4 has Type at 2, length at 4 and value at 8; the next offset is
                // 10, so the next Type is at 12, right after the four payload bytes. continue
                // still runs this increment.
                for (int i = 0; i < count; i++, offset += 6 + tmp)
                {
                    // Enum.GetName returns null for a code not declared in MultiLineDataTypes, so
                    // such a block gets a null type and is skipped; its length is still read,
                    // which keeps the walk aligned.
                    string str = Enum.GetName(typeof(MultiLineDataTypes), BitConverter.ToUInt16(frame, VariableHeader.Type + offset));
                    MultiLineDataTypes? type = str == null ? null : (MultiLineDataTypes)Enum.Parse(typeof(MultiLineDataTypes), str);
                    // This is the payload length in bytes, read as a signed Int32; every block,
                    // handled or not, uses it to step to the next block.
                    tmp = BitConverter.ToInt32(frame, VariableHeader.DataLength + offset);
                    if (type != null)
                    {
                        switch ((MultiLineDataTypes)type)
                        {
                            case MultiLineDataTypes.FrameCounter:
                                // The 32-bit counter is stored both in the draw results and in the
                                // field behind the FrameCounter property.
                                _drawResults.FrameCounter = BitConverter.ToUInt32(frame, VariableHeader.HeaderLength + offset);
                                _frameCounter = _drawResults.FrameCounter;
                                continue;

                            case MultiLineDataTypes.Detection:
                                // The detection payload starts at the block's HeaderLength offset,
                                // and CalculateQuad reads 24 bytes from there.
                                _drawResults.AddPointContainer(CalculateQuad(frame, VariableHeader.HeaderLength + offset, DrawingType.DETECTION));
                                continue;

                            case MultiLineDataTypes.LineData:
                                // Each returned LineSingle is appended to both containers, so
                                // several LineData blocks in one frame accumulate in the same
                                // lists.
                                foreach (var line in CalculateLine(frame, offset + VariableHeader.HeaderLength, tmp).Values)
                                {
                                    _lines.Lines.Add(line);
                                    _drawResults.Lines.Lines.Add(line);
                                }
                                continue;

                            case MultiLineDataTypes.ST_ModBusData:
                                int modBusStart = VariableHeader.HeaderLength + offset;
                                // A negative length or a payload that runs past the frame end is
                                // rejected. Example: a 20-byte frame with modBusStart 16 and tmp 6
                                // fails because 6 > 4. The throw lands in the catch below, which
                                // resets the parsed state.
                                if (tmp < 0 || modBusStart < 0 || tmp > frame.Length - modBusStart)
                                {
                                    throw new ArgumentOutOfRangeException(nameof(frame));
                                }
                                _drawResults.ModBusData = new ushort[tmp / 2];
                                // Buffer.BlockCopy packs each pair of bytes into one ushort, so
                                // ModBusData holds tmp / 2 elements.
                                Buffer.BlockCopy(frame, VariableHeader.HeaderLength + offset, _drawResults.ModBusData, 0, tmp / 2 * 2);
                                continue;
                        }

                    }
                }
            }
            catch (Exception)
            {
                // This resets what was parsed, so a truncated or malformed frame leaves no partial
                // lines, points or counter. DrawResults stays non-null once created, with its
                // other fields as already set.
                _lines.Lines.Clear();
                _frameCounter = 0;
                _drawResults?.Lines.Lines.Clear();
                _drawResults?.ClearPointContainerList();
            }
        }

        /// <summary>
        /// Roi, Teachain area, evalution area i s the same type, so it make it.
        /// </summary>
        private Polygon3DSingle CalculateQuad(byte[] frame, int offset, DrawingType type)
        {
            // It reads four vertices of three signed 16-bit values (x, y, z) with no scaling,
            // advancing the local offset by 6 per vertex; the caller's offset is unchanged because
            // it is passed by value.
            Polygon3DSingle quad = new Polygon3DSingle(type);
            for (int i = 0; i < 4; i++)
            {
                short x = BitConverter.ToInt16(frame, offset);
                offset += 2;
                short y = BitConverter.ToInt16(frame, offset);
                offset += 2;
                short z = BitConverter.ToInt16(frame, offset);
                offset += 2;
                quad.Add(x, y, z);
            }
            return quad;
        }

        /// <summary>
        /// VSX_LINE CalclateVsxLine
        /// </summary>
        private Dictionary<int, LineSingle> CalculateLine(byte[] frame, int offset, int count)
        {
            var lines = new Dictionary<int, LineSingle>();
            // This reads the 12-byte line header. lineFormat selects which fields each point
            // carries, lineWidth is the point count, the three scales divide raw values, and
            // defaultLineFormat selects which default fields follow the header.
            int lineFormat = BitConverter.ToUInt16(frame, MultiLineHeader.Format + offset);
            int lineWidth = BitConverter.ToUInt16(frame, MultiLineHeader.Width + offset);
            float lineScaleC = (float)BitConverter.ToUInt16(frame, MultiLineHeader.ScaleC + offset);
            float lineScaleR = (float)BitConverter.ToUInt16(frame, MultiLineHeader.ScaleR + offset);
            float lineScaleXYZ = (float)BitConverter.ToUInt16(frame, MultiLineHeader.ScaleXYZ + offset);
            int defaultLineFormat = BitConverter.ToUInt16(frame, MultiLineHeader.DefaultValueFormat + offset);
            // This template is copied for every point; Quality starts at 1, so a point whose
            // formats carry no Q field ends up valid.
            var master = new Coordinate
            {
                Quality = 1,
            };
            // ptr starts right after the header, at payload offset 12, and only ever moves
            // forward.
            int ptr = offset + VsxMultiLineMessage.MultiLineHeader.DefaultValueFormat + sizeof(ushort);
            // These raw default components stay 0 unless their flag is set in defaultLineFormat.
            int xP = 0, yP = 0, xC = 0, yC = 0, z = 0;

            try
            {
                // Default values appear in flag order C, X, Y, Z, Q, I, R, LINE_ID, SEGMENT_ID,
                // then seven reserved words, each two unsigned bytes; the checks must follow this
                // wire order because ptr is consumed sequentially.
                if ((defaultLineFormat & (int)ContentPosition.C) == (int)ContentPosition.C)
                {
                    xP = BitConverter.ToUInt16(frame, ptr);
                    // The image point is rebuilt from the current xP and yP, so the R check below
                    // can complete it. Example: xP 640 with ScaleC 2 and yP 0 gives (320, 0) for
                    // now.
                    master.ImageCoordinate = new Point2D(xP / lineScaleC, yP / lineScaleR);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.X) == (int)ContentPosition.X)
                {
                    xC = BitConverter.ToUInt16(frame, ptr);
                    // The world point is rebuilt after each of X, Y and Z, so the last one present
                    // carries all three. An int divided by a float gives a float, so a zero scale
                    // yields infinity or NaN rather than an exception.
                    master.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.Y) == (int)ContentPosition.Y)
                {
                    yC = BitConverter.ToUInt16(frame, ptr);
                    master.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.Z) == (int)ContentPosition.Z)
                {
                    z = BitConverter.ToUInt16(frame, ptr);
                    master.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.Q) == (int)ContentPosition.Q)
                {
                    master.Quality = (float)BitConverter.ToUInt16(frame, ptr);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.I) == (int)ContentPosition.I)
                {
                    // Intensity is the raw value divided by 128; for example, 384 becomes 3.0.
                    master.Intensity = (float)BitConverter.ToUInt16(frame, ptr) / 128;
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R) == (int)ContentPosition.R)
                {
                    yP = BitConverter.ToUInt16(frame, ptr);
                    master.ImageCoordinate = new Point2D(xP / lineScaleC, yP / lineScaleR);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.LINE_ID) == (int)ContentPosition.LINE_ID)
                {
                    master.LineId = BitConverter.ToUInt16(frame, ptr);
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.SEGMENT_ID) == (int)ContentPosition.SEGMENT_ID)
                {
                    master.SegmentId = BitConverter.ToUInt16(frame, ptr);
                    ptr += sizeof(Int16);
                }
                // Reserved words are skipped only to keep ptr aligned with the data that follows.
                if ((defaultLineFormat & (int)ContentPosition.R0) == (int)ContentPosition.R0)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R1) == (int)ContentPosition.R1)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R2) == (int)ContentPosition.R2)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R3) == (int)ContentPosition.R3)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R4) == (int)ContentPosition.R4)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R5) == (int)ContentPosition.R5)
                {
                    ptr += sizeof(Int16);
                }
                if ((defaultLineFormat & (int)ContentPosition.R6) == (int)ContentPosition.R6)
                {
                    ptr += sizeof(Int16);
                }
            }
            catch (Exception)
            {
            }

            // This is a snapshot of the defaults. A failed read in the block above is swallowed,
            // leaving whatever was parsed so far and ptr where it stopped.
            int xPDefault = xP, yPDefault = yP, xCDefault = xC, yCDefault = yC, zDefault = z;

            // There is one point per lineWidth, and ptr keeps advancing across points, so each
            // point consumes two bytes per flag set in lineFormat. Example: C|X|Z|Q (27) makes
            // each point 8 bytes.
            for (var count_ = 0; count_ < lineWidth; count_++)
            {
                // Each point starts as a copy of the template, so fields absent from lineFormat
                // keep their default values.
                Coordinate cd = (Coordinate)master.Clone();
                // These are reset for every point. Once X, Y or Z is present, the world coordinate
                // is rebuilt from these, so a component missing from lineFormat keeps its
                // default.
                xP = xPDefault;
                yP = yPDefault;
                xC = xCDefault;
                yC = yCDefault;
                z = zDefault;
                try
                {
                    if ((lineFormat & (int)ContentPosition.C) == (int)ContentPosition.C)
                    {
                        // Per-point position values are signed 16-bit, unlike the unsigned
                        // defaults: bytes FF FF give -1 here but 65535 in the defaults block.
                        xP = BitConverter.ToInt16(frame, ptr);
                        cd.ImageCoordinate = new Point2D(xP / lineScaleC, yP / lineScaleR);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.X) == (int)ContentPosition.X)
                    {
                        xC = BitConverter.ToInt16(frame, ptr);
                        cd.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.Y) == (int)ContentPosition.Y)
                    {
                        yC = BitConverter.ToInt16(frame, ptr);
                        cd.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.Z) == (int)ContentPosition.Z)
                    {
                        z = BitConverter.ToInt16(frame, ptr);
                        cd.WorldCoordinate = new Point3D(xC / lineScaleXYZ, yC / lineScaleXYZ, z / lineScaleXYZ);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.Q) == (int)ContentPosition.Q)
                    {
                        // Quality, intensity and both ids are read as unsigned 16-bit values.
                        cd.Quality = (float)BitConverter.ToUInt16(frame, ptr);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.I) == (int)ContentPosition.I)
                    {
                        cd.Intensity = (float)BitConverter.ToUInt16(frame, ptr) / 128;
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R) == (int)ContentPosition.R)
                    {
                        yP = BitConverter.ToInt16(frame, ptr);
                        cd.ImageCoordinate = new Point2D(xP / lineScaleC, yP / lineScaleR);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.LINE_ID) == (int)ContentPosition.LINE_ID)
                    {
                        cd.LineId = BitConverter.ToUInt16(frame, ptr);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.SEGMENT_ID) == (int)ContentPosition.SEGMENT_ID)
                    {
                        cd.SegmentId = BitConverter.ToUInt16(frame, ptr);
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R0) == (int)ContentPosition.R0)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R1) == (int)ContentPosition.R1)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R2) == (int)ContentPosition.R2)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R3) == (int)ContentPosition.R3)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R4) == (int)ContentPosition.R4)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R5) == (int)ContentPosition.R5)
                    {
                        ptr += sizeof(Int16);
                    }
                    if ((lineFormat & (int)ContentPosition.R6) == (int)ContentPosition.R6)
                    {
                        ptr += sizeof(Int16);
                    }
                    // This line is reached only if every read for this point succeeded. Quality 1
                    // marks the point valid and any other value marks it invalid; after a read
                    // error the point keeps the Valid value copied from the template.
                    cd.Valid = cd.Quality == 1;
                }
                catch (Exception)
                {
                }
                // Points are grouped by SegmentId into one LineSingle per distinct id, in arrival
                // order within each group; a point whose reads failed is still added.
                if (!lines.ContainsKey(cd.SegmentId))
                {
                    lines[cd.SegmentId] = new LineSingle();
                    lines[cd.SegmentId].Points = new List<ICoordinate>();
                }
                lines[cd.SegmentId].Points.Add(cd);
            }
            return lines;
        }

        /// <summary>
        /// ST_LINE CalclateSrLines
        /// </summary>
        private LineSingle CalculateSrLine(byte[] frame, int offset, int count)
        {
            // It decodes 4-byte records from offset while i < count - 3, so count acts as an end
            // index into frame rather than a length. Each record is a little-endian 16-bit x
            // followed by z and becomes the point (x, 0, z).
            var line = new LineSingle();
            line.Points = new List<ICoordinate>();
            for (int i = offset; i < count - 3; i += 4)
            {
                double x = (frame[i + 1] * 256 + frame[i]);
                double z = (frame[i + 3] * 256 + frame[i + 2]);

                // This performs manual sign extension: bytes 18 FC form 64536, and subtracting
                // 65536 gives -1000.
                if ((frame[i + 1] & 0x80) != 0)
                {
                    x = x - 65536;
                }
                if ((frame[i + 3] & 0x80) != 0)
                {
                    z = z - 65536;
                }

                Coordinate xz = new Coordinate();
                // After sign extension z is at most 32767, so only 0x7FFF takes the else branch
                // and becomes positive infinity.
                if (z < 32767)
                {
                    xz.WorldCoordinate = new Point3D(x, 0, z);
                }
                else
                {
                    xz.WorldCoordinate = new Point3D(x, 0, double.PositiveInfinity);
                }
                line.Points.Add(xz);
            }
            return line;
        }

        /// <summary>
        /// It holds the same LineSingle objects as DrawResults.Lines, since Initialize adds each
        /// parsed line to both.
        /// </summary>
        public LineMulti Line { get => _lines; }

        /// <summary>
        /// The value is zero until a FrameCounter block is parsed, and it is reset to zero when
        /// parsing fails.
        /// </summary>
        public uint FrameCounter { get => _frameCounter; }

        /// <summary>
        /// The value is null until Initialize runs.
        /// </summary>
        public DrawingResultContainer DrawResults { get => _drawResults; }

        /// <summary>
        /// Sending this message is not supported; no data is generated.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {   // not supported
            // The payload is empty, so only the type code carries information.
            data = Array.Empty<byte>();
            typeCode = VsxTypeCode.MultiLineData;
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            // Status is passed as the new id, and the header flag is derived from HeaderOffset.
            // Parsed lines, the counter and the draw results are not copied, so the clone carries
            // only what CloneHeader sets.
            _cloneMessage = new VsxMultiLineMessage(Status, HeaderOffset > 0);
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.MULTI_LINE_DATA;

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName => "MultiLine";
    }
}
