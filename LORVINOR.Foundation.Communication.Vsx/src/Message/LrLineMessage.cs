/*
 * Decodes profile frames into one or more lines of coordinates. Initialize reads a 20-byte line
 * header placed after the transport header and takes the status from the transport header. It then
 * calls CopyDataToLine once per declared line, and each call turns one block of the frame into a
 * list of Coordinate values. Image coordinates are divided by scaleC and world coordinates by
 * scaleXYZ, both taken from the header. Line exposes the first line and Lines the whole set.
 */
using System;
using System.Collections.Generic;
using LORVINOR.Types;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrLineMessage : IMessage
    {
        private LineMulti _lines;
        private ushort _frameCounter;
        private ushort _status;

        /// <summary>
        /// Byte offsets of the 16-bit header fields, measured from the start of the line header;
        /// Initialize reads Format, Width, CountLines, ScaleC, ScaleXYZ and FrameCounter.
        /// </summary>
        private static class LineHeader
        {
            public const int Format = 0;
            public const int Width = 2;
            public const int CountLines = 4;
            public const int ScaleC = 6;
            public const int ScaleXYZ = 8;
            public const int MinX = 10;
            public const int MaxX = 12;
            public const int MinZ = 14;
            public const int MaxZ = 16;
            public const int FrameCounter = 18;
            public const int HeaderLength = 20; // Data is after header
        }

        #region Helper functions
        public void Initialize(byte[] frame)
        {
            int format = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.Format + LrTransport.HeaderPosition.HeaderLength);
            int width = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.Width + LrTransport.HeaderPosition.HeaderLength);

            int countLines = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.CountLines + LrTransport.HeaderPosition.HeaderLength);

            // The scales arrive as unsigned 16-bit integers and are held as float so that later
            // divisions keep their fractions; a scale of 0 turns the divided coordinates into
            // infinity or NaN.
            float scaleC = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.ScaleC + LrTransport.HeaderPosition.HeaderLength);
            float scaleXYZ = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.ScaleXYZ + LrTransport.HeaderPosition.HeaderLength);

            _frameCounter = BitConverter.ToUInt16(frame, LrLineMessage.LineHeader.FrameCounter + LrTransport.HeaderPosition.HeaderLength);
            // Status is taken from the transport header, not from the line header.
            _status = BitConverter.ToUInt16(frame, LrTransport.HeaderPosition.Status);

            // A new LineMulti is made on each call, so running Initialize again replaces the
            // earlier lines instead of appending to them.
            _lines = new LineMulti();
            
            for (int c = 0; c < countLines; c++)
            {
                LineSingle line = new LineSingle();

                int offsetForLine = LrLineMessage.LineHeader.HeaderLength + LrTransport.HeaderPosition.HeaderLength; // this is the offset to the first line
                offsetForLine += (int)(c * (width * 6 * 2)); // add the correct offset to point to the start of the n_th line

                line.Points = CopyDataToLine(frame, offsetForLine, format, width, countLines, scaleC, scaleXYZ);
                _lines.Lines.Add(line);
            }

        }

        #endregion

        private List<Coordinate> CopyDataToLine(byte[] frame, int offset, int format, int width, int lineCount, float scaleC, float scaleXYZ)
        {
            List<Coordinate> line = new List<Coordinate>();
            

            int worldXOffset = offset + 2;
            int worldYOffset = offset + 4;
            int worldZOffset = offset + 6;
            int qualityOffset = offset + 8;
            int intensityOffset = offset + 10;
            // Added to the column index to give the image Y; widths not listed keep 0.5. For
            // example, width 476 gives point 0 an image Y of 2.5, while width 480 gives 0.5.
            float shift = (float)0.5;

            // Need to add a shift to the transformation to the sensor's coordinates, as the Y value is offset (hardware limitation)
            if (width == 478 || width == 238 || width == 118)
                shift = (float)1.5;
            else if (width == 476 || width == 236 || width == 116)
                shift = (float)2.5;
            else if (width == 474 || width == 234 || width == 114)
                shift = (float)3.5;

            if (format == 0x3F)
            {
                int bufferMultiplier = 6;
                for (int c = 0; c < width; c++)
                {
                    // index counts 16-bit words, six per point, in the order rawX, worldX, worldY,
                    // worldZ, quality, intensity; for example c = 3 gives index 18, so rawX sits
                    // at offset + 36 and worldZ at offset + 42.
                    int index = (c * bufferMultiplier);

                    Coordinate coordinate = new Coordinate();

                    //Get the raw x value and the yvalue of the point
                    //Both of these are in hardware coordinates
                    ushort rawX = BitConverter.ToUInt16(frame, offset + (2 * index));
                    // rawX / scaleC is a float division; for example rawX 1000 with scaleC 16
                    // gives 62.5.
                    coordinate.ImageCoordinate = new Point2D((double)(rawX / scaleC), (double)(c + shift));

                    short worldX = (BitConverter.ToInt16(frame, worldXOffset + (2 * index)));
                    short worldY = (BitConverter.ToInt16(frame, worldYOffset + (2 * index)));
                    short worldZ = (BitConverter.ToInt16(frame, worldZOffset + (2 * index)));
                    // World values are read as signed, so they can be negative after scaling; for
                    // example -320 with scaleXYZ 64 gives -5.
                    coordinate.WorldCoordinate = new Point3D((double)(worldX / scaleXYZ), (double)(worldY / scaleXYZ), (double)(worldZ / scaleXYZ));

                    coordinate.Quality = (float)BitConverter.ToInt16(frame, qualityOffset + (2 * index));
                    coordinate.Intensity = (float)(BitConverter.ToInt16(frame, intensityOffset + (2 * index)) / 128);
                    // A point counts as valid only when its quality field is non-zero.
                    coordinate.Valid = coordinate.Quality != 0 ? true : false;

                    line.Add(coordinate);
                }
            }
            else
            {
                // Other formats hold one signed 16-bit value per point, two bytes apart, and
                // always use a 0.5 row shift; world, quality and intensity are set to zero.
                for (int c = 0; c < width; c++)
                {
                    Coordinate coordinate = new Coordinate();

                    short rawX = BitConverter.ToInt16(frame, offset + (2 * c));
                    coordinate.ImageCoordinate = new Point2D((double)(rawX / scaleC), (double)(c + 0.5f));

                    coordinate.WorldCoordinate = new Point3D(0, 0, 0);
                    coordinate.Quality = 0;
                    coordinate.Intensity = 0;

                    line.Add(coordinate);
                }
            }
            return line;
        }

        #region Handling Multi-lines

        /// <summary>
        /// Returns only the points of the first line, so it needs Initialize to have run on a frame
        /// that declares at least one line.
        /// </summary>
        public List<Coordinate> Line
        {
            get
            {
                return _lines.Lines[0].Points;
            }
        }

        public LineMulti Lines
        {
            get
            {
                return _lines;
            }
        }

        #endregion

        public ushort FrameCounter
        {
            get
            {
                return _frameCounter;
            }
        }

        public ushort Status
        {
            get
            {
                return _status;
            }
        }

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
    }
}
