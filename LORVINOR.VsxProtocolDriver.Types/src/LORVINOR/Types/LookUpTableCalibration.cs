namespace LORVINOR.Types
{
    /// <summary>
    /// A calibration look-up table: a grid of GridWidth x GridHeight nodes, StepWidth x StepHeight
    /// pixels apart, each holding the world position of its pixel.
    /// </summary>
    public class LookUpTableCalibration
    {
        private readonly Point3D[,] _gridPositions;

        public int GridWidth { get; }
        public int GridHeight { get; }
        public int StepWidth { get; }
        public int StepHeight { get; }

        /// <param name="gridPositions">World positions indexed [column, row].</param>
        public LookUpTableCalibration(int stepWidth, int stepHeight, Point3D[,] gridPositions)
        {
            _gridPositions = gridPositions;
            GridWidth = gridPositions.GetLength(0);
            GridHeight = gridPositions.GetLength(1);
            StepWidth = stepWidth;
            StepHeight = stepHeight;
        }

        /// <summary>
        /// World position of grid node (x, y), i.e. of pixel (x * StepWidth, y * StepHeight).
        /// </summary>
        public Point3D GetGridPosition(int x, int y)
        {
            return _gridPositions[x, y];
        }
    }
}
