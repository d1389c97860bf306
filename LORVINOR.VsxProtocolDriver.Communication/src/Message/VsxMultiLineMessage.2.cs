/*
 * Parses a multi-line data frame into point lines, a frame counter, detection quads and Modbus
 * words. Initialize walks a chain of tagged records after the header and hands each tag to
 * CalculateQuad, CalculateLine or an inline read. Results go both into the Line collection and
 * into a fresh DrawingResultContainer, and the same LineSingle objects appear in both. An
 * exception while walking the records clears the collected lines, point containers and frame
 * counter rather than keep a partial set. The class only parses: GenerateData emits no payload,
 * and Clone builds a new instance and calls CloneHeader without copying parsed results.
 */
using System;
using System.Collections.Generic;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;
using Point2D = LORVINOR.Types.Point2D;
using Point3D = LORVINOR.Types.Point3D;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxMultiLineMessage : VsxMessageBase
    {

        /// <summary>
        /// Byte offsets inside a record, counted from the current offset. LineCount at 0 exists
        /// only before the first record, because Initialize advances by length plus 6 and so skips
        /// those two bytes for every later record. HeaderLength 8 is where the payload starts.
        /// </summary>
        private static class VariableHeader
        {
            public static int LineCount = 0;
            public static int Type = 2;
            public static int DataLength = 4;
            public static int HeaderLength = 8;
        }

        /// <summary>
        /// Byte offsets of the fixed 12-byte header that opens a LineData payload, as read by
        /// CalculateLine. The per-point default values start right after it, at FixHeaderLength.
        /// </summary>
        private static class MultiLineHeader
        {
            public static int Format = 0;
            public static int Width = 2;
            public static int ScaleC = 4;
            public static int ScaleR = 6;
            public static int ScaleXYZ = 8;
            public static int DefaultValueFormat = 10;
            public static int FixHeaderLength = 12;
        }

        /// <summary>
        /// Names for the fields a point can carry. CalculateLine reads them in the listed order, C
        /// through R6, but tests literal mask bits rather than these values.
        /// </summary>
        private enum ContentPosition
        {
            C = 0b1,
            X = 0b10,
            Y = 0b100,
            Z = 0b1000,
            Q = 0b10000,
            I = 0b100000,
            R = 0b1000000,
            LINE_ID = 0b10000000,
            SEGMENT_ID = 0b100000000,
            R0 = 0b1000000000,
            R1 = 0b10000000000,
            R2 = 0b100000000000,
            R3 = 0b1000000000000,
            R4 = 0b10000000000000,
            R5 = 16348,
            R6 = 0b1000000000000000
        }

        /// <summary>
        /// Current supported Tags in LineData
        /// </summary>
        private enum MultiLineDataTypes
        {
            /// <summary>
            /// Record tags. Values after FrameCounter count up by one, so RoiMinX is 2,
            /// EvaluationArea is 10 and ST_ModBusData is 0x101. Initialize acts on FrameCounter,
            /// Detection, LineData and ST_ModBusData; any other tag is stepped over using its
            /// length field.
            /// </summary>
            FrameCounter = 0x01,
            RoiMinX,
            RoiMaxX,
            RoiMinZ,
            RoiMaxZ,
            EncoderCounter,
            MeasurementArea,
            Detection,
            TeachArea,
            EvaluationArea,

            LineData = 0x100,
            ST_ModBusData,
        }

        /// <summary>
        /// Every per-point field and every default value takes two bytes, so each set mask bit
        /// moves the read position on by this much.
        /// </summary>
        const int CONTENT_TAG_LENGTH = 2;

        /// <summary>
        /// Stamped as DataVersion into each DrawingResultContainer that Initialize builds.
        /// </summary>
        const ushort LineDataVersion = 3;



        public VsxMultiLineMessage(ushort id, bool hasHeader = true) : base(id, true)
        {
        }

        /// <summary>
        /// Collects the LineSingle objects from LineData records; the same instances are also added
        /// to DrawResults.Lines.
        /// </summary>
        LORVINOR.Types.LineMulti _lines = new LORVINOR.Types.LineMulti();
        private uint _frameCounter;
        /// <summary>
        /// Rebuilt on every Initialize call, carrying Status and LineDataVersion.
        /// </summary>
        private DrawingResultContainer _drawResults;

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            try
            {
                _drawResults = new DrawingResultContainer()
                {
                    DataVersion = LineDataVersion,
                    Status = Status
                };
                // The first ushort after the header counts the tagged records that follow, not
                // points. The loop runs once per record.
                int lineCount = BitConverter.ToUInt16(frame, VariableHeader.LineCount + HeaderOffset);

                // offset marks the start of the record being read: the type is at offset+2, the
                // length at offset+4 and the payload at offset+8.
                int offset = HeaderOffset;
                for (int i = 0; i < lineCount;)
                {
                    // A tag outside MultiLineDataTypes makes GetName return null, so Enum.Parse
                    // throws. That lands in the catch below, which discards the lines and quads
                    // parsed so far.
                    string lineDataType = Enum.GetName(typeof(MultiLineDataTypes), BitConverter.ToUInt16(frame, VariableHeader.Type + offset));
                    MultiLineDataTypes type = (MultiLineDataTypes)Enum.Parse(typeof(MultiLineDataTypes), lineDataType);
                    // The length counts payload bytes only; it excludes the 6 bytes of tag and
                    // length.
                    int lineDataLength = BitConverter.ToInt32(frame, VariableHeader.DataLength + offset);
                    switch (type)
                    {
                        case MultiLineDataTypes.FrameCounter:
                            // The payload is a 32-bit counter, copied into both the container and
                            // the FrameCounter property.
                            _drawResults.FrameCounter = BitConverter.ToUInt32(frame, VariableHeader.HeaderLength + offset);
                            this._frameCounter = _drawResults.FrameCounter;
                            break;
                        case MultiLineDataTypes.Detection:
                            // A Detection payload holds four vertices of three 16-bit values each,
                            // 24 bytes read by CalculateQuad.
                            _drawResults.AddPointContainer(CalculateQuad(frame, VariableHeader.HeaderLength + offset, DrawingType.Detection));
                            break;
                        case MultiLineDataTypes.LineData:
                            LORVINOR.Types.LineSingle lineSingle;
                            // CalculateLine returns one LineSingle per segment id, and each one is
                            // shared by reference between Line and DrawResults.Lines.
                            foreach (var item in CalculateLine(frame, offset + VariableHeader.HeaderLength, lineDataLength).Values)
                            {
                                lineSingle = item;
                                _lines.Lines.Add(lineSingle);
                                _drawResults.Lines.Lines.Add(lineSingle);
                            }

                            break;
                        case MultiLineDataTypes.ST_ModBusData:
                            // lineDataLength is a byte count; each pair of bytes forms one ushort word.
                            _drawResults.ModBusData = new ushort[lineDataLength / 2];
                            // Copies whole words only: a 9-byte payload yields 4 words and its
                            // last byte is left out.
                            Buffer.BlockCopy(frame, VariableHeader.HeaderLength + offset,
                                _drawResults.ModBusData,
                                0,
                                _drawResults.ModBusData.Length * 2);
                            break;
                    }

                    // The next record's tag is read at offset+2, so adding length plus 6 puts it
                    // right after this payload. Example: with HeaderOffset 16 and a 4-byte first
                    // payload at 24..27, offset becomes 26 and the next tag is read at 28.
                    offset += lineDataLength + 6;
                    i++;
                }
            }
            catch (Exception e)
            {
                // A truncated frame or an unknown tag ends the walk here. Lines, point containers
                // and the frame counter are reset so that no partial set of lines or quads is
                // kept.
                _lines.Lines.Clear();
                _frameCounter = 0;
                _drawResults.Lines.Lines.Clear();
                _drawResults.ClearPointContainerList();
            }
        }

        /// <summary>
        /// Reads four vertices from 24 consecutive bytes; each vertex is a signed 16-bit x, y and
        /// z, six bytes in all. offset is a local copy, so the caller's position is untouched and
        /// Initialize advances by the record length instead.
        /// </summary>
        Polygon3DSingle CalculateQuad(byte[] frame, int offset, DrawingType type)
        {
            var quad = new Polygon3DSingle(type);

            short x, y, z;
            for (int i = 0; i < 4; i++)
            {

                x = BitConverter.ToInt16(frame, offset);
                offset += 2;

                y = BitConverter.ToInt16(frame, offset);
                offset += 2;

                z = BitConverter.ToInt16(frame, offset);
                offset += 2;

                quad.Add(x, y, z);
                
            }

            return quad;
        }

        /// <summary>
        /// Decodes one LineData payload in three parts: a fixed header, a block of default values
        /// selected by the default mask, then width points whose fields are selected by the format
        /// mask. Each point starts as a clone of the default coordinate and is then filled from its
        /// fields. Points are grouped by SegmentId into one LineSingle per distinct id. If neither
        /// mask carries a segment id, every point keeps the default's id and they all end up in a
        /// single line.
        /// </summary>
        Dictionary<int, LORVINOR.Types.LineSingle> CalculateLine(byte[] frame, int offset, int count)
        {
            Dictionary<int, LORVINOR.Types.LineSingle> lines = new Dictionary<int, LORVINOR.Types.LineSingle>();

            // format selects the fields each point carries, and width is the number of points.
            int format = BitConverter.ToUInt16(frame, MultiLineHeader.Format + offset);
            int width = BitConverter.ToUInt16(frame, MultiLineHeader.Width + offset);
            // Scales are raw unsigned divisors. An int divided by one of these floats gives a
            // float result, so a zero scale yields Infinity or NaN rather than an exception.
            // Example: c = 300 with scaleC = 100 gives image column 3.
            float scaleC = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleC + offset);
            float scaleR = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleR + offset);
            float scaleXYZ = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleXYZ + offset);
            int defaultValueFormat = BitConverter.ToUInt16(frame, MultiLineHeader.DefaultValueFormat + offset);

            var coordinateDefault = new Coordinate();
            // Quality 1 is the value later treated as valid, so points without a Q field count as
            // valid unless the defaults carry another quality.
            coordinateDefault.Quality = 1;
            // Defaults begin right after the 12-byte fixed header, that is, at FixHeaderLength.
            int defaultValueOffset = offset + MultiLineHeader.DefaultValueFormat + 2;
            int cDefault = 0, rDefault = 0, xDefault = 0, yDefault = 0, zDefault = 0;



            try
            {
                // Defaults are read in bit order, lowest bit first, two bytes per set bit. Each
                // coordinate is rebuilt from the defaults read so far, so with bits C and R set
                // the image point first uses row 0 and is replaced once R is read. Default fields
                // are read unsigned, while per-point fields are read signed.
                if ((defaultValueFormat & 0b1) == 0b1)
                {
                    cDefault = BitConverter.ToUInt16(frame, defaultValueOffset);
                    coordinateDefault.ImageCoordinate = new Point2D(cDefault / scaleC, rDefault / scaleR);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b10) == 0b10)
                {
                    xDefault = BitConverter.ToUInt16(frame, defaultValueOffset);
                    coordinateDefault.WorldCoordinate = new Point3D(xDefault / scaleXYZ, yDefault / scaleXYZ,
                        zDefault / scaleXYZ);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b100) == 0b100)
                {
                    yDefault = BitConverter.ToUInt16(frame, defaultValueOffset);
                    coordinateDefault.WorldCoordinate = new Point3D(xDefault / scaleXYZ, yDefault / scaleXYZ,
                        zDefault / scaleXYZ);

                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b1000) == 0b1000)
                {
                    zDefault = BitConverter.ToUInt16(frame, defaultValueOffset);
                    coordinateDefault.WorldCoordinate = new Point3D(xDefault / scaleXYZ, yDefault / scaleXYZ,
                        zDefault / scaleXYZ);

                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b10000) == 0b10000)
                {
                    coordinateDefault.Quality = BitConverter.ToUInt16(frame, defaultValueOffset);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b100000) == 0b100000)
                {
                    // Intensity is stored in units of 1/128: a raw value of 256 becomes 2.0.
                    coordinateDefault.Intensity =
                        (float) BitConverter.ToUInt16(frame, defaultValueOffset) / 128;
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b1000000) == 0b1000000)
                {
                    rDefault = BitConverter.ToUInt16(frame, defaultValueOffset);
                    coordinateDefault.ImageCoordinate = new Point2D(cDefault / scaleC, rDefault / scaleR);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b10000000) == 0b10000000)
                {
                    coordinateDefault.LineId = BitConverter.ToUInt16(frame, defaultValueOffset);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b100000000) == 0b100000000)
                {
                    coordinateDefault.SegmentId = BitConverter.ToUInt16(frame, defaultValueOffset);
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                // Values for bits R0 through R6 are not kept, but their two bytes must still be
                // stepped over so that later fields stay aligned.
                if ((defaultValueFormat & 0b1000000000) == 0b1000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b10000000000) == 0b10000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b100000000000) == 0b100000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b1000000000000) == 0b1000000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b10000000000000) == 0b10000000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b100000000000000) == 0b100000000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }

                if ((defaultValueFormat & 0b1000000000000000) == 0b1000000000000000)
                {
                    defaultValueOffset += CONTENT_TAG_LENGTH;
                }
            }
            catch (Exception exception)
            {

            }


            // Point data starts right after the last default consumed. If a default read ran past
            // the frame's end, this is left at the failing position.
            int offsetTmp = defaultValueOffset;

            // These locals hold the raw field values of the current point and restart at zero for
            // each point. Any X, Y or Z field that is present rebuilds the whole WorldCoordinate
            // from them, replacing the default's components.
            int c = 0, x = 0, y = 0, z = 0, r=0, q = 0, i = 0, u = 0;
            LORVINOR.Types.Coordinate coordinate;
            for (int j = 0; j < width; j++)
            {
                // Each point gets its own clone, so setting its fields never changes the shared
                // default.
                coordinate = (LORVINOR.Types.Coordinate)coordinateDefault.Clone();
                c = 0;
                r = 0;
                x = 0;
                y = 0;
                z = 0;
                q = 0;
                i = 0;
                u = 0;


                try
                {
                    // Fields follow in mask-bit order, two bytes each. Example: format 0b1010 with
                    // scaleXYZ 100, raw x 250 and raw z -50 reads 4 bytes and gives the world
                    // point (2.5, 0, -0.5).
                    if ((format & 0b1) == 0b1)
                    {
                        c = BitConverter.ToInt16(frame, offsetTmp);
                        coordinate.ImageCoordinate = new Point2D(c / scaleC, r / scaleR);
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b10) == 0b10)
                    {
                        x = BitConverter.ToInt16(frame, offsetTmp);
                        coordinate.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b100) == 0b100)
                    {
                        y = BitConverter.ToInt16(frame, offsetTmp);
                        coordinate.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);

                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b1000) == 0b1000)
                    {
                        z = BitConverter.ToInt16(frame, offsetTmp);
                        coordinate.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);

                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b10000) == 0b10000)
                    {
                        q = BitConverter.ToUInt16(frame, offsetTmp);
                        coordinate.Quality = q;
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b100000) == 0b100000)
                    {
                        i = BitConverter.ToUInt16(frame, offsetTmp);
                        coordinate.Intensity = (float)BitConverter.ToUInt16(frame, offsetTmp) / 128;
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b1000000) == 0b1000000)
                    {
                        r = BitConverter.ToInt16(frame, offsetTmp);
                        coordinate.ImageCoordinate = new Point2D(c / scaleC, r / scaleR);
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b10000000) == 0b10000000)
                    {
                        coordinate.LineId = BitConverter.ToUInt16(frame, offsetTmp);
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b100000000) == 0b100000000)
                    {
                        coordinate.SegmentId = BitConverter.ToUInt16(frame, offsetTmp);
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b1000000000) == 0b1000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b10000000000) == 0b10000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b100000000000) == 0b100000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b1000000000000) == 0b1000000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b10000000000000) == 0b10000000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b100000000000000) == 0b100000000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }

                    if ((format & 0b1000000000000000) == 0b1000000000000000)
                    {
                        offsetTmp += CONTENT_TAG_LENGTH;
                    }
                }
                catch (Exception exception)
                {

                }
                finally
                {
                    // This runs even when a read fails. A read past the frame's end leaves the
                    // point with the fields set so far, and offsetTmp does not move. Every later
                    // point then fails at the same spot and keeps the default's values. Only a
                    // Quality of exactly 1 marks a point valid.
                    coordinate.Valid = coordinate.Quality == 1;
                }

                // Points are bucketed by SegmentId in arrival order; a new id gets a LineSingle
                // with an empty point list.
                if (!lines.ContainsKey(coordinate.SegmentId))
                {
                    lines[coordinate.SegmentId] = new LORVINOR.Types.LineSingle();
                    lines[coordinate.SegmentId].Points = new List<ICoordinate>();
                }

                lines[coordinate.SegmentId].Points.Add(coordinate);
            }


            return lines;
        }

        /// <summary>
        /// Base on OLR2 VSX Protocol Document
        /// </summary>
        LORVINOR.Types.LineSingle CalculateSrLine(byte[] frame, int offset, int count)
        {
            // Reads consecutive 4-byte groups, each a little-endian signed 16-bit x followed by z.
            // count is an end index into frame, not a length from offset, and a trailing group
            // shorter than 4 bytes is left out.
            LORVINOR.Types.LineSingle lines = new LORVINOR.Types.LineSingle();
            lines.Points = new List<ICoordinate>();

            //Need referencing to OLR2 VSX Protocol Guide
            for (int i = offset; i < count - 3; i += 4)
            {
                // The bytes are assembled low byte first by hand and then sign-extended: bytes FF
                // FF give 65535, and subtracting 65536 gives -1.
                double x = frame[i + 1] * 0x100 + frame[i],
                    z = frame[i + 3] * 0x100 + frame[i + 2];
                if ((frame[i + 1] & 0x80) != 0) x -= 0x10000;
                if ((frame[i + 3] & 0x80) != 0) z -= 0x10000;
                var point = new LORVINOR.Types.Coordinate();
                // A z of 32767 or more becomes positive infinity; y is always 0.
                if (z < 32767)
                {
                    point.WorldCoordinate = new Point3D(x, 0, z);
                }
                else
                {
                    point.WorldCoordinate = new Point3D(x, 0, double.PositiveInfinity);
                }

                lines.Points.Add(point);
            }

            return lines;
        }

        /// <summary>
        /// Line and DrawResults.Lines hold the same LineSingle instances, so a change to one line's
        /// points shows in both.
        /// </summary>
        public LORVINOR.Types.LineMulti Line => _lines;
        public uint FrameCounter => _frameCounter;
        public DrawingResultContainer DrawResults => _drawResults;

        /// <summary>
        /// Yields an empty payload with only the type code set, so this message is not turned back
        /// into a frame from its parsed data.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Array.Empty<byte>();
            typeCode = (ushort)VsxMessageType.MULTI_LINE_DATA;
        }



        /// <summary>
        /// The copy is built from Status and gets its header through CloneHeader. It does not get
        /// the parsed lines, frame counter or draw results, which stay empty, zero or null until it
        /// is initialized.
        /// </summary>
        public override object Clone()
        {
            _cloneMessage = new VsxMultiLineMessage(Status, HeaderOffset > 0);
            CloneHeader();

            return _cloneMessage;
        }

        /// <summary>
        /// Kept out of Newtonsoft JSON output, like MessageName below.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.MULTI_LINE_DATA;

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName => "MultiLine";
    }
}
