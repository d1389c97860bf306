/*
 * Turns a stereo disparity image into three float images holding the X, Y and Z of each pixel's 3D
 * point, and stores them back in the same container. ProcessDeviceData is the only entry point: it
 * accepts only the three calibrated tags, and it needs the disparity image, its descriptor and a
 * transformation message in the container. When any of these is missing or has the wrong type, it
 * returns true without computing anything. Output messages already in the container are reused and
 * resized, while missing ones are created and added. HasConsistentDimensions guards the byte reads
 * of the disparity buffer before the per-pixel loop runs.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using System;
    using System.Numerics;

    /// <summary>
    /// Sr3DDriver process extern incoming data
    /// Unpack from container messages ( Only when container contains required messages )
    ///  -Left image, right image, disparity image, calibration matrix, disparity descriptor
    /// Do 3D calculation for 3D output
    /// Wrap to output messages for transmitting
    ///  - VsxImageData2Message point cloud messages : PointMatrixX PointMatrixY PointMatrixZ
    /// </summary>
    internal class Sr3DDriver
    {
        internal static int Type => 1;

        /// <summary>
        /// Member names become the container's message keys through ToString(), so renaming a
        /// member changes the tag string it matches.
        /// </summary>
        enum DataTagNames
        {
            LeftRaw,
            RightRaw,
            LeftRectified,
            RightRectified,
            DisparityC,
            DisparityDesc,
            CalibratedA,
            CalibratedB,
            CalibratedC,
            Transformation,
            Confidence,
        }

        // Outside data names
        /// <summary>
        /// Main data process function
        /// Get data from Container
        ///   - Check if Data container contains those required data for 3D operation
        ///   - Unpack data (left, disparity, calibration matrix, disparity descriptor) from container
        ///   - Do 3D calculation
        ///   - Wrap to point cloud message containers
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        internal static bool ProcessDeviceData(string tag, VsxDynamicContainerMessage container)
        {
            // Returns false only when the tag is none of the three calibrated output tags; every
            // later exit returns true, including the ones that compute nothing.
            if (tag != DataTagNames.CalibratedA.ToString() &&
                tag != DataTagNames.CalibratedB.ToString() &&
                tag != DataTagNames.CalibratedC.ToString() )
            {
                return false;
            }
            // All three inputs must be present; otherwise nothing is computed and any existing
            // outputs are left as they are.
            if (!container.ContainsMessage(DataTagNames.DisparityC.ToString()) ||
                    !container.ContainsMessage(DataTagNames.DisparityDesc.ToString()) ||
                    !container.ContainsMessage(DataTagNames.Transformation.ToString()))
            {
                return true;
            }
            if (container.IncludedMessages[DataTagNames.DisparityC.ToString()].Item2 is not VsxImageData2Message imageData)
            {
                return true;
            }

            double focalLength = 0;
            double principalPointU = 0;
            double principalPointV = 0;
            double baseline = 0;
            // Both descriptor versions supply the same four camera values, and any other
            // descriptor type ends the call.
            if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2)
            {
                if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 is VsxDisparityDescriptor2Message disparityDesc)
                {
                    focalLength = disparityDesc.FocalLength;
                    principalPointU = disparityDesc.PrincipalPointU;
                    principalPointV = disparityDesc.PrincipalPointV;
                    baseline = disparityDesc.Baseline;
                }
            }
            else if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA)
            {
                if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 is VsxDisparityDescriptorMessage disparityDesc)
                {
                    focalLength = disparityDesc.FocalLength;
                    principalPointU = disparityDesc.PrincipalPointU;
                    principalPointV = disparityDesc.PrincipalPointV;
                    baseline = disparityDesc.Baseline;
                }
            }
            else
            {
                return true;
            }

            if (container.IncludedMessages[DataTagNames.Transformation.ToString()].Item2 is not VsxTransformationMessage transformation)
            {
                return true;
            }

            // Checked before any output is touched, so a disparity buffer too short for its width,
            // height and pitch leaves the outputs unchanged.
            if (!HasConsistentDimensions(imageData))
            {
                return true; // Nothing to do (yet)
            }

            // An existing X output is reused so its float buffer can be kept between frames;
            // otherwise a new message is added to the container under the CalibratedA tag, and Y
            // and Z below follow the same pattern.
            VsxImageData2Message newPointsX;
            if (container.ContainsMessage(DataTagNames.CalibratedA.ToString()) &&
                container.IncludedMessages[DataTagNames.CalibratedA.ToString()].Item2 is VsxImageData2Message)
            {
                newPointsX = (VsxImageData2Message)container.IncludedMessages[DataTagNames.CalibratedA.ToString()].Item2;
            }
            else
            {
                newPointsX = new VsxImageData2Message(0, false);
                container.AddMessage(DataTagNames.CalibratedA.ToString(), newPointsX);
            }

            VsxImageData2Message newPointsY;
            if (container.ContainsMessage(DataTagNames.CalibratedB.ToString()) &&
                container.IncludedMessages[DataTagNames.CalibratedB.ToString()].Item2 is VsxImageData2Message)
            {
                newPointsY = (VsxImageData2Message)container.IncludedMessages[DataTagNames.CalibratedB.ToString()].Item2;
            }
            else
            {
                newPointsY = new VsxImageData2Message(0, false);
                container.AddMessage(DataTagNames.CalibratedB.ToString(), newPointsY);
            }

            VsxImageData2Message newPointsZ;
            if (container.ContainsMessage(DataTagNames.CalibratedC.ToString()) &&
                container.IncludedMessages[DataTagNames.CalibratedC.ToString()].Item2 is VsxImageData2Message)
            {
                newPointsZ = (VsxImageData2Message)container.IncludedMessages[DataTagNames.CalibratedC.ToString()].Item2;
            }
            else
            {
                newPointsZ = new VsxImageData2Message(0, false);
                container.AddMessage(DataTagNames.CalibratedC.ToString(), newPointsZ);
            }

            // Buffers are reallocated only when the pixel count changes; for example, 640x480
            // frames keep the same 307200-element array from frame to frame.
            if (newPointsX.ImageDataFloats.Length != imageData.Height * imageData.Width)
            {
                newPointsX.ImageDataFloats = new float[imageData.Height * imageData.Width];
            }
            if (newPointsY.ImageDataFloats.Length != imageData.Height * imageData.Width)
            {
                newPointsY.ImageDataFloats = new float[imageData.Height * imageData.Width];
            }
            if (newPointsZ.ImageDataFloats.Length != imageData.Height * imageData.Width)
            {
                newPointsZ.ImageDataFloats = new float[imageData.Height * imageData.Width];
            }
            
            // cx and cy are the principal point minus half a pixel, so a principal point of
            // (320.5, 240.5) gives cx = 320 and cy = 240.
            var fx = (float)focalLength;
            var fxCP = 0.5f;
            var cx = (float)principalPointU - fxCP;
            var cy = (float)principalPointV - fxCP;
            var b = (float) baseline;

            var coordinateScale = (float)imageData.CoordinateScale;
            var coordinateOffset = (float)imageData.CoordinateOffset;
            // The invalid marker is compared with the raw 16-bit value before scale and offset are
            // applied.
            ushort invalid = (ushort)imageData.InvalidDataValue;
            Matrix4x4 m = transformation.GetTransformationMatrix();
            // index advances row by row, so the outputs are dense Width*Height arrays with no line
            // padding, while the input rows are LinePitch bytes apart.
            int index = 0;
            for (int iY = 0; iY < imageData.Height; iY++)
                for (int iX = 0; iX < imageData.Width; iX++)
                {
                    // Each disparity is two bytes in the machine's byte order, starting at byte
                    // LinePitch*row + 2*column.
                    ushort d = BitConverter.ToUInt16(imageData.ImageData, iY * imageData.LinePitch + iX * 2);
                    if (d != invalid)    // valid disparity point
                    {
                        // Worked example: raw 1000 with scale 0.0625 and offset 0 gives disparity
                        // 62.5; with baseline 100 the scale is 1.6, so z = 1.6*fx and x =
                        // 1.6*(column - cx).
                        var disparity = d * coordinateScale + coordinateOffset;
                        // A disparity of zero or less after scaling is stored as +Infinity, while
                        // raw invalid values become NaN, so consumers can tell the two cases
                        // apart.
                        if (disparity > 0)
                        {
                            var scale = b / disparity;
                            var x = (iX - cx) * scale;
                            var y = (iY - cy) * scale;
                            var z = fx * scale;
                            // camera to world
                            newPointsX.ImageDataFloats[index] = m.M11 * x + m.M21 * y + m.M31 * z + m.M41;
                            // Each output coordinate is one column of the System.Numerics matrix
                            // applied to the row vector (x, y, z, 1), so the translation comes
                            // from M41, M42 and M43.
                            newPointsY.ImageDataFloats[index] = m.M12 * x + m.M22 * y + m.M32 * z + m.M42;
                            newPointsZ.ImageDataFloats[index] = m.M13 * x + m.M23 * y + m.M33 * z + m.M43;
                        }
                        else
                        {
                            newPointsX.ImageDataFloats[index] = float.PositiveInfinity;
                            newPointsY.ImageDataFloats[index] = float.PositiveInfinity;
                            newPointsZ.ImageDataFloats[index] = float.PositiveInfinity;
                        }
                    }
                    else
                    {
                        // invalid disparity point
                        newPointsX.ImageDataFloats[index] = float.NaN;
                        newPointsY.ImageDataFloats[index] = float.NaN;
                        newPointsZ.ImageDataFloats[index] = float.NaN;
                    }
                    index++;
                }

            // One header buffer serves all three outputs, and only the format field is overwritten
            // between the InitializeHeader calls, so each output carries its own coordinate type.
            byte[] headerData = new byte[VsxImageData2Message.ImageData2Header.HeaderLength];
            Array.Copy(BitConverter.GetBytes(imageData.Width), 0, headerData, VsxImageData2Message.ImageData2Header.WidthPos, 4);
            Array.Copy(BitConverter.GetBytes(imageData.Height), 0, headerData, VsxImageData2Message.ImageData2Header.HeightPos, 4);
            // Line pitch is Width*4 because each output pixel is one four-byte float with no
            // padding.
            Array.Copy(BitConverter.GetBytes(imageData.Width * 4), 0, headerData, VsxImageData2Message.ImageData2Header.LinePitchPos, 4);
            Array.Copy(BitConverter.GetBytes((uint)VsxDataTypeCode.Coord3D_A32f), 0, headerData, VsxImageData2Message.ImageData2Header.FormatPos, 4);
            newPointsX.InitializeHeader(headerData);
            Array.Copy(BitConverter.GetBytes((uint)VsxDataTypeCode.Coord3D_B32f), 0, headerData, VsxImageData2Message.ImageData2Header.FormatPos, 4);
            newPointsY.InitializeHeader(headerData);
            Array.Copy(BitConverter.GetBytes((uint)VsxDataTypeCode.Coord3D_C32f), 0, headerData, VsxImageData2Message.ImageData2Header.FormatPos, 4);
            newPointsZ.InitializeHeader(headerData);
            // Set after InitializeHeader, which reads every header field (frame counter, scale, ...) from headerData.
            newPointsY.FrameCounter = newPointsZ.FrameCounter = newPointsX.FrameCounter = imageData.FrameCounter;
            // The outputs hold final coordinates, so scale 1 and offset 0 mean readers apply no
            // conversion, and the NaN invalid value matches the NaN written for invalid pixels.
            newPointsY.CoordinateScale = newPointsZ.CoordinateScale = newPointsX.CoordinateScale = 1.0;
            newPointsY.CoordinateOffset = newPointsZ.CoordinateOffset = newPointsX.CoordinateOffset = 0.0;
            newPointsY.InvalidDataValue = newPointsZ.InvalidDataValue = newPointsX.InvalidDataValue = double.NaN;
            newPointsY.AxisMin = newPointsZ.AxisMin = newPointsX.AxisMin = double.NaN;
            newPointsY.AxisMax = newPointsZ.AxisMax = newPointsX.AxisMax = double.NaN;

            return true;
        }

        /// <summary>
        /// Checks that every byte the pixel loop reads lies inside ImageData: the last row starts
        /// at (height-1)*pitch and needs width*2 bytes.
        /// </summary>
        private static bool HasConsistentDimensions(VsxImageData2Message image)
        {
            // Widened to long so products such as (height-1)*pitch cannot overflow int.
            long width = image.Width;
            long height = image.Height;
            long pitch = image.LinePitch;
            if (width < 0 || height < 0 || pitch < 0)
            {
                return false;
            }
            // An empty image is accepted; the loop then does nothing, and the outputs become
            // zero-length arrays with matching headers.
            if (width == 0 || height == 0)
            {
                return true;
            }
            // Rows must not overlap, but a single-row image needs no pitch check because only row
            // 0 is read.
            if (height > 1 && pitch < width * 2)
            {
                return false;
            }
            long length = image.ImageData?.LongLength ?? 0;
            // Example: width 640, height 480 and pitch 1280 need 479*1280 + 1280 = 614400 bytes; a
            // null buffer counts as length 0 and fails.
            return (height - 1) * pitch + width * 2 <= length;
        }
    }
}
