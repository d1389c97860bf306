using System;
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.Types
{
    /// <summary>
    /// One point of a line: image and world position with quality, intensity and ids.
    /// </summary>
    public class Coordinate : ICoordinate, ICloneable
    {
        public Point2D ImageCoordinate { get; set; }
        public Point3D WorldCoordinate { get; set; }
        public float Quality { get; set; }
        public float Intensity { get; set; }
        public ushort LineId { get; set; }
        public ushort SegmentId { get; set; }
        public bool Valid { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class LineSingle
    {
        public List<ICoordinate> Points { get; set; } = new List<ICoordinate>();
    }

    public class LineMulti : ILineMulti
    {
        public List<LineSingle> Lines { get; } = new List<LineSingle>();
    }

    public enum DrawingType
    {
        DETECTION
    }

    /// <summary>
    /// A polygon of 3D corner points drawn as the given type.
    /// </summary>
    public class Polygon3DSingle
    {
        public DrawingType Type { get; }

        public List<Point3D> Points { get; } = new List<Point3D>();

        public Polygon3DSingle(DrawingType type)
        {
            Type = type;
        }

        public void Add(short x, short y, short z)
        {
            Points.Add(new Point3D(x, y, z));
        }
    }

    /// <summary>
    /// Lines, polygons and modbus data of one multi line frame.
    /// </summary>
    public class DrawingResultContainer
    {
        public ushort DataVersion { get; set; }
        public ushort Status { get; set; }
        public uint FrameCounter { get; set; }
        public LineMulti Lines { get; set; } = new LineMulti();
        public ushort[] ModBusData { get; set; }

        public List<Polygon3DSingle> PointContainerList { get; } = new List<Polygon3DSingle>();

        public void AddPointContainer(Polygon3DSingle polygon)
        {
            PointContainerList.Add(polygon);
        }

        public void ClearPointContainerList()
        {
            PointContainerList.Clear();
        }
    }
}
