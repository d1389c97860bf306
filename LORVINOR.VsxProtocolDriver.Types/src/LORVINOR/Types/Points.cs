namespace LORVINOR.Types
{
    /// <summary>
    /// A point in image coordinates. A value type, so an unset coordinate reads as (0, 0).
    /// </summary>
    public struct Point2D
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A point in world coordinates. A value type, so an unset coordinate reads as (0, 0, 0).
    /// </summary>
    public struct Point3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
