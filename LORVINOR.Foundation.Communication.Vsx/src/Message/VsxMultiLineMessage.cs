/*
 * Decodes a multi-line measurement frame into segment lines, a frame counter, detection quads and
 * ModBus words, collected in a DrawingResultContainer. The Line, FrameCounter and Status
 * properties mirror parts of that container. Initialize walks typed, length-prefixed records after
 * a fixed header and dispatches each record by its type. Line records go through CalculateLine,
 * which reads scale divisors and default values and then a fixed number of points whose fields are
 * chosen by a bit mask. Points are grouped into one LineSingle per segment id. An exception in the
 * record walk clears the lines, the frame counter and the point containers.
 */
using Newtonsoft.Json;
using LORVINOR.Types;
using System;
using System.Collections.Generic;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
  public class VsxMultiLineMessage : IVsxMessage
  {
    /// <summary>
    /// _frameCounter and _status copy the values stored in _drawResults, so FrameCounter and Status
    /// can be read without going through it.
    /// </summary>
    private uint _frameCounter;
    private ushort _status;
    private DrawingResultContainer _drawResults;

    private const ushort LineDataVersion = 3;
    /// <summary>
    /// This is the byte offset of the UInt16 record count. The first record's type follows at byte
    /// 14.
    /// </summary>
    private const int MultiLineDataOffset = 12;

    private LineMulti _lines = new LineMulti();

    public VsxMultiLineMessage(bool hasHeader = true)
    {
      if (!hasHeader)
      {
        throw new NotImplementedException("Was not needed until now, see VsxImageDataRegionMessage, for an how to implement.");
      }
    }

    /// <summary>
    /// The frame holds a UInt16 status at byte 6 and the record count at byte 12, followed by
    /// records laid out back to back as UInt16 type, Int32 length and payload. All values are read
    /// in the machine's byte order, which is little-endian on common hardware. Each call replaces
    /// the DrawingResultContainer with a new one.
    /// </summary>
    public void Initialize(byte[] frame)
    {
      try
      {
        _drawResults = new DrawingResultContainer();
        _drawResults.DataVersion = 3;
        _drawResults.Status = BitConverter.ToUInt16(frame, 6);
        _status = _drawResults.Status;
        var lineCount = BitConverter.ToUInt16(frame, MultiLineDataOffset + VariableHeader.LineCount);
        int offset = MultiLineDataOffset;
        int dataLength = 0;
        // The loop variable offset sits 2 bytes before each record's type: the type is at
        // offset+2, the length at offset+4 and the payload at offset+8. Stepping by dataLength + 6
        // (type, length and payload) keeps that relation for the next record. Example: count at
        // 12, first type at 14, payload at 20; with dataLength 4 the next type is at 24.
        for (int i = 0; i < lineCount; offset += dataLength + 6, i++)
        {
          // Enum.GetName returns null for a code the enum lacks, and Enum.Parse then throws. An
          // unknown type code therefore sends the whole frame to the catch block below.
          var tStr = Enum.GetName(typeof(MultiLineDataTypes), (BitConverter.ToUInt16(frame, VariableHeader.Type + offset)));
          var type = (MultiLineDataTypes)Enum.Parse(typeof(MultiLineDataTypes), tStr);
          dataLength = BitConverter.ToInt32(frame, VariableHeader.DataLength + offset);
          // Rejects a negative length or a payload that would run past the end of the frame.
          // Example: with a 100-byte frame and offset 12, the payload starts at 20, so at most 80
          // bytes are allowed.
          if (dataLength < 0 || dataLength > frame.Length - (VariableHeader.HeaderLength + offset))
          {
            throw new ArgumentOutOfRangeException(nameof(frame), "Data length exceeds the frame size.");
          }
          // Record types outside these four cases, such as RoiMinX or TeachArea, are stepped over
          // by their length without being read.
          switch (type)
          {
            case MultiLineDataTypes.FrameCounter:
              _drawResults.FrameCounter = BitConverter.ToUInt32(frame, VariableHeader.HeaderLength + offset);
              _frameCounter = _drawResults.FrameCounter;
              break;
            case MultiLineDataTypes.Detection:
              // A detection payload is four vertices of three Int16 values each (24 bytes), drawn
              // as a red rectangle.
              _drawResults.AddPointContainer(CalculateQuad(frame, VariableHeader.HeaderLength + offset, DrawingType.RECTANGLE_RED));
              break;
            case MultiLineDataTypes.LineData:
              // Each segment found in the line payload becomes one LineSingle, which is added to
              // both _lines and the drawing results.
              foreach (var tLine in CalculateLine(frame, offset + VariableHeader.HeaderLength, dataLength).Values)
              {
                _lines.Lines.Add(tLine);
                _drawResults.Lines.Lines.Add(tLine);
              }
              break;
            case MultiLineDataTypes.ST_ModBusData:
              // An odd length drops its last byte. Example: dataLength 7 gives 3 words copied from
              // 6 bytes.
              _drawResults.ModBusData = new ushort[dataLength / 2];
              Buffer.BlockCopy(frame, VariableHeader.HeaderLength + offset, _drawResults.ModBusData, 0, (dataLength / 2) * 2);
              break;
          }          
        }
      }
      catch (Exception)
      {
        // Exceptions from the loop land here, including the length check and unknown type codes.
        // Lines, frame counter and point containers are emptied. Status and any ModBus data read
        // earlier stay set.
        _lines.Lines.Clear();
        _frameCounter = 0;
        _drawResults.Lines.Lines.Clear();
        _drawResults.ClearPointContainerList();
      }
    }

    /// <summary>
    /// Reads four consecutive X, Y, Z Int16 triples starting at offset, 6 bytes per vertex, with no
    /// scaling applied.
    /// </summary>
    private Polygon3DSingle CalculateQuad(byte[] frame, int offset, DrawingType type)
    {
      var tRegion = new Polygon3DSingle(type);
      for (var i = 0; i < 4; i++)
      {
        var tX = BitConverter.ToInt16(frame, offset);
        offset += 2;
        var tY = BitConverter.ToInt16(frame, offset);
        offset += 2;
        var tZ = BitConverter.ToInt16(frame, offset);
        offset += 2;
        tRegion.Add(tX, tY, tZ);
      }
      return tRegion;
    }

    /// <summary>
    /// The payload starts with six UInt16 header words: format mask, point count (width), three
    /// scale divisors and the default-value mask. Next comes one UInt16 for each bit set in the
    /// default mask, then width points holding one 2-byte field for each bit set in format. Both
    /// masks use the field order C, X, Y, Z, Q, I, R, LINE_ID, SEGMENT_ID, R0 to R6.
    /// </summary>
    private Dictionary<int, LineSingle> CalculateLine(byte[] frame, int offset, int count)
    {
      var result = new Dictionary<int, LineSingle>();
      int format = BitConverter.ToUInt16(frame, MultiLineHeader.Format + offset);
      int width = BitConverter.ToUInt16(frame, MultiLineHeader.Width + offset);
      // The scales are floats, so raw / scale is a float division. Example: raw 1234 with scaleXYZ
      // 100 becomes 12.34. A scale of 0 gives infinity or NaN rather than an exception.
      float scaleC = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleC + offset);
      float scaleR = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleR + offset);
      float scaleXYZ = BitConverter.ToUInt16(frame, MultiLineHeader.ScaleXYZ + offset);
      int defaultValueContent = BitConverter.ToUInt16(frame, MultiLineHeader.DefaultValueFormat + offset);
      Coordinate defaultValue = new Coordinate();
      defaultValue.Quality = 1.0f;
      // This makes pos equal to offset + 12, the first byte after the fixed header.
      int pos = offset + MultiLineHeader.DefaultValueFormat + 2;
      int defaultC = 0, defaultR = 0;
      int defaultX = 0, defaultY = 0, defaultZ = 0;
      try
      {
        // Default values are read as unsigned. When C comes before R, the image coordinate is
        // built with defaultR still 0 and rebuilt once R is read. X, Y and Z rebuild the world
        // coordinate the same way.
        if ((defaultValueContent & (int)ContentPosition.C) == (int)ContentPosition.C)
        {
          defaultC = BitConverter.ToUInt16(frame, pos);
          defaultValue.ImageCoordinate = new Point2D(defaultC / scaleC, defaultR / scaleR);
          defaultValue.ContentValues[0] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.X) == (int)ContentPosition.X)
        {
          defaultX = BitConverter.ToUInt16(frame, pos);
          defaultValue.WorldCoordinate = new Point3D(defaultX / scaleXYZ, defaultY / scaleXYZ, defaultZ / scaleXYZ);
          defaultValue.ContentValues[1] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.Y) == (int)ContentPosition.Y)
        {
          defaultY = BitConverter.ToUInt16(frame, pos);
          defaultValue.WorldCoordinate = new Point3D(defaultX / scaleXYZ, defaultY / scaleXYZ, defaultZ / scaleXYZ);
          defaultValue.ContentValues[2] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.Z) == (int)ContentPosition.Z)
        {
          defaultZ = BitConverter.ToUInt16(frame, pos);
          defaultValue.WorldCoordinate = new Point3D(defaultX / scaleXYZ, defaultY / scaleXYZ, defaultZ / scaleXYZ);
          defaultValue.ContentValues[3] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.Q) == (int)ContentPosition.Q)
        {
          // Q is stored as the raw UInt16 without scaling, replacing the starting quality of 1.0.
          defaultValue.Quality = BitConverter.ToUInt16(frame, pos);
          defaultValue.ContentValues[4] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.I) == (int)ContentPosition.I)
        {
          // UInt16 / 128 is integer division, so the fraction is lost. Example: 300 becomes 2.
          defaultValue.Intensity = (BitConverter.ToUInt16(frame, pos) / 128);
          defaultValue.ContentValues[5] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R) == (int)ContentPosition.R)
        {
          defaultR = BitConverter.ToUInt16(frame, pos);
          defaultValue.ImageCoordinate = new Point2D(defaultC / scaleC, defaultR / scaleR);
          defaultValue.ContentValues[6] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.LINE_ID) == (int)ContentPosition.LINE_ID)
        {
          defaultValue.LineId = BitConverter.ToUInt16(frame, pos);
          defaultValue.ContentValues[7] = true;
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.SEGMENT_ID) == (int)ContentPosition.SEGMENT_ID)
        {
          defaultValue.SegmentId = BitConverter.ToUInt16(frame, pos);
          defaultValue.ContentValues[8] = true;
          pos += 2;
        }
        // Reserved bits only move pos past their 2-byte field.
        if ((defaultValueContent & (int)ContentPosition.R0) == (int)ContentPosition.R0)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R1) == (int)ContentPosition.R1)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R2) == (int)ContentPosition.R2)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R3) == (int)ContentPosition.R3)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R4) == (int)ContentPosition.R4)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R5) == (int)ContentPosition.R5)
        {
          pos += 2;
        }
        if ((defaultValueContent & (int)ContentPosition.R6) == (int)ContentPosition.R6)
        {
          pos += 2;
        }
      }
      catch (Exception) { }
      // An exception from reading past the frame end in the default block is swallowed. The
      // defaults read so far are kept, and the points start where pos stopped.
      int dataPos = pos;
      // Reads width points, each advancing dataPos by 2 bytes per bit set in format. Example:
      // format 0x000E (X, Y, Z) uses 6 bytes per point, so width 3 takes 18 bytes.
      for (int i = 0; i < width; i++)
      {
        // Each point starts as a clone of the default coordinate, so fields absent from format
        // keep the default values and ContentValues flags.
        Coordinate value = (Coordinate)defaultValue.Clone();
        int c = defaultC, r = defaultR;
        // Point components start at the defaults. Once any of X, Y or Z is present, the
        // whole world coordinate is rebuilt and the absent axes keep their default values. C and R
        // behave the same way for the image coordinate.
        int x = defaultX, y = defaultY, z = defaultZ;
        try
        {
          if ((format & (int)ContentPosition.C) == (int)ContentPosition.C)
          {
            // A point's C, X, Y, Z and R are read as signed Int16, unlike the unsigned defaults.
            c = BitConverter.ToInt16(frame, dataPos);
            value.ImageCoordinate = new Point2D(c / scaleC, r / scaleR);
            value.ContentValues[0] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.X) == (int)ContentPosition.X)
          {
            x = BitConverter.ToInt16(frame, dataPos);
            value.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);
            value.ContentValues[1] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.Y) == (int)ContentPosition.Y)
          {
            y = BitConverter.ToInt16(frame, dataPos);
            value.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);
            value.ContentValues[2] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.Z) == (int)ContentPosition.Z)
          {
            z = BitConverter.ToInt16(frame, dataPos);
            value.WorldCoordinate = new Point3D(x / scaleXYZ, y / scaleXYZ, z / scaleXYZ);
            value.ContentValues[3] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.Q) == (int)ContentPosition.Q)
          {
            value.Quality = BitConverter.ToUInt16(frame, dataPos);
            value.ContentValues[4] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.I) == (int)ContentPosition.I)
          {
            value.Intensity = BitConverter.ToUInt16(frame, dataPos) / 128;
            value.ContentValues[5] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R) == (int)ContentPosition.R)
          {
            r = BitConverter.ToInt16(frame, dataPos);
            value.ImageCoordinate = new Point2D(c / scaleC, r / scaleR);
            value.ContentValues[6] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.LINE_ID) == (int)ContentPosition.LINE_ID)
          {
            value.LineId = BitConverter.ToUInt16(frame, dataPos);
            value.ContentValues[7] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.SEGMENT_ID) == (int)ContentPosition.SEGMENT_ID)
          {
            value.SegmentId = BitConverter.ToUInt16(frame, dataPos);
            value.ContentValues[8] = true;
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R0) == (int)ContentPosition.R0)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R1) == (int)ContentPosition.R1)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R2) == (int)ContentPosition.R2)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R3) == (int)ContentPosition.R3)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R4) == (int)ContentPosition.R4)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R5) == (int)ContentPosition.R5)
          {
            dataPos += 2;
          }
          if ((format & (int)ContentPosition.R6) == (int)ContentPosition.R6)
          {
            dataPos += 2;
          }

          // A point is valid only when its quality equals 1.0. With no Q in either mask it stays
          // 1.0; a raw Q of 1 is valid, while 0 or 2 is not. This line is skipped if a read above
          // threw.
          value.Valid = (value.Quality == 1.0f);
        }
        catch (Exception) { }
        
        // conversion from point3d to a LineContainer
        if (!result.ContainsKey(value.SegmentId))
        {
          result[value.SegmentId] = new LineSingle();
          result[value.SegmentId].Points = new List<Coordinate>();
        }
        // A partly read point is still added to its segment, because read failures above are
        // swallowed. Points within a segment keep their frame order.
        result[value.SegmentId].Points.Add(value);
      }
      return result;
    }

    private LineSingle CalculateSrLine(byte[] frame, int offset, int count)
    {
      var result = new LineSingle();
      result.Points = new List<Coordinate>();
      for (int i = offset; i < (count - 3); i += 4)
      {
        double xRaw = (((int)frame[i + 1]) * 256) + ((int)frame[i + 0]);
        double zRaw = (((int)frame[i + 3]) * 256) + ((int)frame[i + 2]);
        if ((((int)frame[i + 1]) & 0x80) != 0)
          xRaw -= 65536;
        if ((((int)frame[i + 3]) & 0x80) != 0)
          zRaw -= 65536;
        Coordinate value = new Coordinate();
        if (zRaw < 32767.0)
        {
          value.WorldCoordinate = new Point3D(xRaw, 0.0f, zRaw);
        }
        else
        {
          value.WorldCoordinate = new Point3D(xRaw, 0.0f, Double.PositiveInfinity);
        }
        result.Points.Add(value);
      }
      return result;
    }

    public LineMulti Line => _lines;

    public uint FrameCounter => _frameCounter;

    public ushort Status => _status;

    /// <summary>
    /// DrawResults is null until Initialize has run.
    /// </summary>
    public DrawingResultContainer DrawResults => _drawResults;

    public void GenerateData(out byte[] data, out ushort typeCode)
    {
      throw new NotImplementedException();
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
      throw new NotImplementedException();
    }

    public Object Clone()
    {
      return new VsxMultiLineMessage();
    }

    [JsonIgnore]
    public VsxMessageType MessageType => VsxMessageType.MULTI_LINE_DATA;

    [JsonIgnore]
    public string MessageName => "MultiLine";
    
    //Header definitions
    static class VariableHeader
    {
      /// <summary>
      /// These offsets are relative to the loop offset in Initialize: count (meaningful only at the
      /// first record), type, length, and the 8-byte distance to the payload.
      /// </summary>
      public static int LineCount = 0 * sizeof(UInt16);
      public static int Type = 1 * sizeof(UInt16);
      public static int DataLength = 2 * sizeof(UInt16);
      public static int HeaderLength = 4 * sizeof(UInt16);
    }   

    /// <summary>
    /// These are offsets within a line-data payload. The default values begin right after
    /// DefaultValueFormat, at byte 12.
    /// </summary>
    static class MultiLineHeader
    {
      public static int Format = 0 * sizeof(UInt16);
      public static int Width = 1 * sizeof(UInt16);
      public static int ScaleC = 2 * sizeof(UInt16);
      public static int ScaleR = 3 * sizeof(UInt16);
      public static int ScaleXYZ = 4 * sizeof(UInt16);
      public static int DefaultValueFormat = 5 * sizeof(UInt16);
      public static int FixHeaderLength = 6 * sizeof(UInt16);
    }

    /// <summary>
    /// Record type codes; Initialize decodes only FrameCounter, Detection, LineData and
    /// ST_ModBusData.
    /// </summary>
    enum MultiLineDataTypes
    {
      FrameCounter = 1,
      RoiMinX = 2,
      RoiMaxX = 3,
      RoiMinZ = 4,
      RoiMaxZ = 5,
      EncoderCounter = 6,
      MeasurementArea = 7,
      Detection = 8,
      TeachArea = 9,
      EvaluationArea = 10,

      LineData = 256,
      ST_ModBusData = 257
    }

    /// <summary>
    /// Each bit stands for one 2-byte field. The set bits, checked from lowest to highest, fix
    /// which fields are present and their order. R0 to R6 take space but carry no value.
    /// </summary>
    enum ContentPosition
    {
      C = 0x0001,
      X = 0x0002,
      Y = 0x0004,
      Z = 0x0008,
      Q = 0x0010,
      I = 0x0020,
      R = 0x0040,

      LINE_ID = 0x0080,
      SEGMENT_ID = 0x0100,

      R0 = 0x0200,
      R1 = 0x0400,
      R2 = 0x0800,
      R3 = 0x1000,
      R4 = 0x2000,
      R5 = 0x4000,
      R6 = 0x8000
    }
  }
}
