/*
 * Read-only views of a measured point, with image and world positions, quality, intensity and
 * validity, and of a list of lines.
 */
using System.Collections.Generic;
using LORVINOR.Types;

namespace LORVINOR.VsxProtocolDriver.Types
{
    public interface ICoordinate
    {
        Point2D ImageCoordinate { get; }
        Point3D WorldCoordinate { get; }
        float Quality { get; }
        float Intensity { get; }
        bool Valid { get; }
    }

    public interface ILineMulti
    {
        List<LineSingle> Lines { get; }
    }
}
