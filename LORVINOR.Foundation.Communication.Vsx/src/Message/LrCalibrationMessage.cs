/*
 * Serializes a look-up-table calibration plus X and Z limits into a binary frame with message type
 * code 4. GenerateData writes a 20-byte header of ten 16-bit fields, then three 16-bit coordinates
 * per grid point, with limits and coordinates multiplied by 160 and truncated to integers.
 */
using System;
using System.Drawing.Imaging;
using LORVINOR.Types;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// 
    /// LR calibration message.
    /// 
    internal class LrCalibrationMessage : IMessage
    {
        ///
        /// LUT parameters 
        /// 
        private LookUpTableCalibration _lut;
        /// <summary>
        /// These defaults are always replaced by the constructor's arguments.
        /// </summary>
        private double _minX = -20;
        private double _maxX = 20;
        private double _minZ = 65;
        private double _maxZ = 125;

        #region IMessage Members
        public LrCalibrationMessage(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ)
        {
            _lut = lut;
            _minX = minX;
            _maxX = maxX;
            _minZ = minZ;
            _maxZ = maxZ;
        }

        public void Initialize(byte[] frame)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 4;
		    int scale =64;
		    int scaleXyz=160;
		    // Example: minX -20 gives -3200 and maxZ 125 gives 20000; negative results keep their
		    // two's-complement bits when cast to UInt16.
		    int minx = (int)(_minX*scaleXyz);
		    int maxx = (int) (_maxX*scaleXyz);
		    int minz = (int) (_minZ*scaleXyz);
		    int maxz = (int) (_maxZ*scaleXyz);

		    // Six bytes per grid point plus the header, so a 10 by 8 grid needs 10*8*6 + 20 = 500
		    // bytes.
		    int size = _lut.GridHeight*_lut.GridWidth*3*2+CalibrationHeader.HeaderLength;
		    data = new byte[size];

            // BitConverter writes in host byte order; each header field takes two bytes at the
            // offset named in CalibrationHeader.
            Array.Copy(BitConverter.GetBytes((UInt16)_lut.GridWidth), 0, data, CalibrationHeader.GridWidth, 2);
		    Array.Copy(BitConverter.GetBytes((UInt16)_lut.GridHeight), 0, data, CalibrationHeader.GridHeight, 2);
		    Array.Copy(BitConverter.GetBytes((UInt16)_lut.StepWidth), 0, data, CalibrationHeader.StepWidth, 2);
		    Array.Copy(BitConverter.GetBytes((UInt16)_lut.StepHeight), 0, data, CalibrationHeader.StepHeight, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)scale), 0, data, CalibrationHeader.ScaleC, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)scaleXyz), 0, data, CalibrationHeader.ScaleXYZ, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)minx), 0, data, CalibrationHeader.MinX, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)maxx), 0, data, CalibrationHeader.MaxX, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)minz), 0, data, CalibrationHeader.MinZ, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)maxz), 0, data, CalibrationHeader.MaxZ, 2);

		    int position = CalibrationHeader.HeaderLength;
		    // Points are written with the width index outer and the height index inner, so all
		    // points of column 0 come first, each as X, Y, Z.
		    for (int i = 0; i < _lut.GridWidth; i++)
            {
			    for (int j = 0; j < _lut.GridHeight; j++)
                {
				    Point3D gridPosition = _lut.GetGridPosition(i, j);
				    // Scaling by 160 leaves room in Int16 only for coordinates between about
				    // -204.8 and 204.8; for example 65.5 becomes 10480.
				    Array.Copy(BitConverter.GetBytes((Int16)(gridPosition.X*scaleXyz)), 0, data, position, 2);
				    position += 2;
				    Array.Copy(BitConverter.GetBytes((Int16)(gridPosition.Y*scaleXyz)), 0, data, position, 2);
				    position += 2;
				    Array.Copy(BitConverter.GetBytes((Int16)(gridPosition.Z*scaleXyz)), 0, data, position, 2);
				    position += 2;
			    }
		    }
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// 
        /// Calibration header consist of LUT parameters.
        /// 
        static class CalibrationHeader
        {
            /// <summary>
            /// Offsets step by two bytes, ten fields filling bytes 0 to 19.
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

            public static int HeaderLength = 20;
        }
    }
}
