/*
 * Serializes a calibration lookup table into a binary payload: a 20-byte header of 16-bit fields,
 * then one 16-bit value per enabled coordinate component for every grid point. Both constructors
 * end in the eight-argument one, which stores the table, the X and Z limits and three component
 * flags; Clone rebuilds a message from those same values. GenerateData is the working output path.
 * It derives the payload length from the grid size and the number of enabled components, writes
 * the header, then walks the grid. Limits and coordinates are scaled by 160 into fixed-point
 * integers, which BitConverter writes in the machine's byte order.
 */
using Newtonsoft.Json;
using LORVINOR.Types;
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    internal class VsxCalibrationMessage : IVsxMessage
    {

        /// <summary>
        /// Enables all three coordinate components, so each grid point takes 6 bytes of payload.
        /// </summary>
        public VsxCalibrationMessage(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ) :
            this(lut, minX, maxX, minZ, maxZ, true, true, true) { }
        /// <summary>
        /// These defaults are always overwritten, since both constructors end by assigning every
        /// field.
        /// </summary>
        double _minX = -20;
        double _maxX = 20;
        double _minZ = 65;
        double _maxZ = 125;
        bool _xCoords = true;
        bool _yCoords = true;
        bool _zCoords = true;

        public VsxCalibrationMessage(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords, bool zCoords)
        {
       
            _lut = lut;
            _minX = minX;
            _maxX = maxX;
            _minZ = minZ; 
            _maxZ = maxZ;
            _xCoords = xCoords;
            _yCoords = yCoords;
            _zCoords = zCoords;
        }

        #region IVsxMessage        

        public void Initialize(byte[] frame)
        {
            throw new NotImplementedException();
        }

        private LookUpTableCalibration _lut;

        /// <summary>
        /// Byte offsets of the 2-byte header fields: each is its predecessor plus 2, giving 0, 2, …
        /// 18 and HeaderLength 20. Static initializers run in textual order, so each field must
        /// stay below the one it builds on.
        /// </summary>
        private static class CalibrationHeader
        {
            static public int GridWidth = 0;
            static public int GridHeight = GridWidth + 2;
            static public int StepWidth = GridHeight + 2;
            static public int StepHeight = StepWidth + 2;
            static public int ScaleC = StepHeight + 2;
            static public int ScaleXYZ = ScaleC + 2;
            static public int MinX = ScaleXYZ + 2;
            static public int MaxX = MinX + 2;
            static public int MinZ = MaxX + 2;
            static public int MaxZ = MinZ + 2;
            static public int HeaderLength = MaxZ + 2;
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 4; // just do it, otherwise it is a pain to break the encapsulation
            
            // scaleC is only written to the header. scaleXYZ turns a limit of -20 into -3200 and
            // 125 into 20000, and the int cast truncates toward zero.
            int scaleC = 64;
            int scaleXYZ = 160;
            int minX = (int)(_minX * scaleXYZ);
            int maxX = (int)(_maxX * scaleXYZ);
            int minZ = (int) (_minZ * scaleXYZ);
            int maxZ = (int)(_maxZ * scaleXYZ);

            // Example: a 10 by 8 grid with all three components gives 10*8*3*2+20 = 500 bytes;
            // with only Z enabled it gives 10*8*1*2+20 = 180.
            int numCoordParams = (_xCoords? 1 : 0) + (_yCoords? 1 : 0) + (_zCoords? 1 : 0);
            int dataLength = _lut.GridHeight * _lut.GridWidth * numCoordParams * 2 + CalibrationHeader.HeaderLength;

            data = new byte[dataLength];
            Array.Copy(BitConverter.GetBytes((ushort)_lut.GridWidth), 0, data, CalibrationHeader.GridWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort)_lut.GridHeight), 0, data, CalibrationHeader.GridHeight, 2);
            Array.Copy(BitConverter.GetBytes((ushort)_lut.StepWidth), 0, data, CalibrationHeader.StepWidth, 2);
            Array.Copy(BitConverter.GetBytes((ushort)_lut.StepHeight), 0, data, CalibrationHeader.StepHeight, 2);
            Array.Copy(BitConverter.GetBytes((ushort)scaleC), 0, data, CalibrationHeader.ScaleC, 2);
            Array.Copy(BitConverter.GetBytes((ushort)scaleXYZ), 0, data, CalibrationHeader.ScaleXYZ, 2);
            // Negative limits keep their bits through the ushort cast, so -3200 is written as the
            // same two bytes as the short -3200.
            Array.Copy(BitConverter.GetBytes((ushort)minX), 0, data, CalibrationHeader.MinX, 2);
            Array.Copy(BitConverter.GetBytes((ushort)maxX), 0, data, CalibrationHeader.MaxX, 2);
            Array.Copy(BitConverter.GetBytes((ushort)minZ), 0, data, CalibrationHeader.MinZ, 2);
            Array.Copy(BitConverter.GetBytes((ushort)maxZ), 0, data, CalibrationHeader.MaxZ, 2);
            
            
            int idx = CalibrationHeader.HeaderLength;

            // Points are written x-major: every y of column 0, then every y of column 1. Within a
            // point the enabled components follow in X, Y, Z order, each advancing idx by 2, so
            // idx ends exactly at dataLength.
            for (int x = 0; x < _lut.GridWidth; x++)
            {
                for (int y = 0; y < _lut.GridHeight; y++)
                {
                    var gridPos = _lut.GetGridPosition(x, y);
                    if (_xCoords)
                    {
                        // A coordinate of 1.5 becomes 240. The short cast truncates toward zero,
                        // and only scaled values within ±32767 fit in the 2 bytes.
                        Array.Copy(BitConverter.GetBytes((short)(gridPos.X * scaleXYZ)), 0, data, idx, 2);
                        idx += 2;
                    }
                    if (_yCoords) {
                        Array.Copy(BitConverter.GetBytes((short)(gridPos.Y * scaleXYZ)), 0, data, idx, 2);
                        idx += 2;
                    }
                    if (_zCoords)
                    {
                        Array.Copy(BitConverter.GetBytes((short)(gridPos.Z * scaleXYZ)), 0, data, idx, 2);
                        idx += 2;
                    }

                }
            }
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.CALIBRATION_DATA;

        [JsonIgnore]
        public string MessageName => "CalibrationData";


        public void Dispose()
        {
        }

        /// <summary>
        /// Built from the same lookup table, limits and flags, so its GenerateData output matches
        /// this instance's.
        /// </summary>
        public object Clone()
        {
            return new VsxCalibrationMessage(_lut, _minX, _maxX, _minZ, _maxZ, _xCoords, _yCoords, _zCoords);
        }
        #endregion IVsxMessage
    }

}
