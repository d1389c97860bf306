/*
 * Derives a calibrated point cloud from a container of device data. When asked for one of the
 * three Calibrated tags, it reads the disparity image, its descriptor (either descriptor message
 * type) and a transformation. It then triangulates each pixel into camera coordinates and
 * transforms the result. The three output coordinates go into float images stored in the container
 * under CalibratedA, CalibratedB and CalibratedC; existing messages and arrays are reused when
 * present and created otherwise. Each output gets a freshly built header that differs only in its
 * format field. If an input is missing or inconsistent, the container is left as it was.
 */
using System;
using System.Text;
using System.Numerics;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class Sr3DDriver
    {
        internal static int Type { get { return 1; } }

        /// <summary>
        /// Member names, turned into strings with ToString, are the keys used to look up and store
        /// messages in the container.
        /// </summary>
        private enum DataTagNames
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

        /// <summary>
        /// Returns false only when tag is not one of the three Calibrated tags. For those tags it
        /// returns true whether or not anything was computed, so true does not mean the outputs
        /// were filled. One call for any of the three tags fills all three outputs.
        /// </summary>
        internal static bool ProcessDeviceData(string tag, VsxDynamicContainerMessage container)
        {
            if ((tag != DataTagNames.CalibratedA.ToString()) &&
                (tag != DataTagNames.CalibratedB.ToString()) &&
                (tag != DataTagNames.CalibratedC.ToString()))
            {
                // Do nothing
                return false;
            }

            // All three inputs must be present; otherwise nothing is computed.
            if (container.ContainsMessage(DataTagNames.DisparityC.ToString()) &&
                container.ContainsMessage(DataTagNames.DisparityDesc.ToString()) &&
                container.ContainsMessage(DataTagNames.Transformation.ToString()))
            {
                var disparity = container.IncludedMessages[DataTagNames.DisparityC.ToString()].Item2 as VsxImageData2Message;
                if (disparity == null)
                {
                    return true; // Nothing to do (yet)
                }

                double focalLength, principalPointU, principalPointV, baseline;
                if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2)
                {
                    var disparityDesc = container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 as VsxDisparityDescriptor2Message;
                    focalLength = disparityDesc.FocalLength;
                    principalPointU = disparityDesc.PrincipalPointU;
                    principalPointV = disparityDesc.PrincipalPointV;
                    baseline = disparityDesc.Baseline;
                }
                else if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA)
                {
                    var disparityDesc = container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 as VsxDisparityDescriptorMessage;
                    focalLength = disparityDesc.FocalLength;
                    principalPointU = disparityDesc.PrincipalPointU;
                    principalPointV = disparityDesc.PrincipalPointV;
                    baseline = disparityDesc.Baseline;
                }
                else
                {
                    return true; // Nothing to do (yet)
                }

                var trans = container.IncludedMessages[DataTagNames.Transformation.ToString()].Item2 as VsxTransformationMessage;
                if (trans == null)
                {
                    return true; // Nothing to do (yet)
                }

                // Rejects a disparity image whose rows would reach past its byte array, which
                // keeps the BitConverter reads in the loop below within bounds.
                if (!HasConsistentDimensions(disparity))
                {
                    return true; // Nothing to do (yet)
                }

                VsxImageData2Message x1, x2, x3;

                // The first time, output messages are created without a header and registered in
                // the container. Later calls reuse them, so their arrays are overwritten in place.
                if (container.ContainsMessage(DataTagNames.CalibratedA.ToString()))
                {
                    x1 = container.IncludedMessages[DataTagNames.CalibratedA.ToString()].Item2 as VsxImageData2Message;
                }
                else
                {
                    x1 = new VsxImageData2Message(0, false);
                    container.AddMessage(DataTagNames.CalibratedA.ToString(), x1);
                }

                if (container.ContainsMessage(DataTagNames.CalibratedB.ToString()))
                {
                    x2 = container.IncludedMessages[DataTagNames.CalibratedB.ToString()].Item2 as VsxImageData2Message;
                }
                else
                {
                    x2 = new VsxImageData2Message(0, false);
                    container.AddMessage(DataTagNames.CalibratedB.ToString(), x2);
                }

                if (container.ContainsMessage(DataTagNames.CalibratedC.ToString()))
                {
                    x3 = container.IncludedMessages[DataTagNames.CalibratedC.ToString()].Item2 as VsxImageData2Message;
                }
                else
                {
                    x3 = new VsxImageData2Message(0, false);
                    container.AddMessage(DataTagNames.CalibratedC.ToString(), x3);
                }

                // Each output holds one float per pixel in row order without padding. An array of
                // a different size is replaced; one of the right size is kept. Example: a 640 x
                // 480 disparity gives 307200 floats per output.
                if (x1.ImageDataFloats.Length != disparity.Height * disparity.Width)
                {
                    x1.ImageDataFloats = null;
                    x1.ImageDataFloats = new float[disparity.Height * disparity.Width];
                }
                if (x2.ImageDataFloats.Length != disparity.Height * disparity.Width)
                {
                    x2.ImageDataFloats = null;
                    x2.ImageDataFloats = new float[disparity.Height * disparity.Width];
                }
                if (x3.ImageDataFloats.Length != disparity.Height * disparity.Width)
                {
                    x3.ImageDataFloats = null;
                    x3.ImageDataFloats = new float[disparity.Height * disparity.Width];
                }

                var f = (float)focalLength;
                // The principal point is shifted by half a pixel before it is subtracted from the
                // integer column and row indices.
                var cu = (float)principalPointU - 0.5f;
                var cv = (float)principalPointV - 0.5f;
                var bl = (float)baseline;
                var scale = (float)disparity.CoordinateScale;
                var offset = (float)disparity.CoordinateOffset;
                // Raw pixel values equal to this marker become NaN in all three outputs.
                var dataInvalid = (ushort)disparity.InvalidDataValue;

                var a = trans.GetTransformationMatrix();

                var k = 0;
                for (int r = 0; r < disparity.Height; r++)
                {
                    for (int c = 0; c < disparity.Width; c++)
                    {
                        // Each disparity pixel is two bytes at row * LinePitch + column * 2. They
                        // are read in machine byte order and turned into a disparity with scale
                        // and offset.
                        var dataShort = BitConverter.ToUInt16(disparity.ImageData, r * disparity.LinePitch + c * 2);
                        if (dataShort != dataInvalid) {
                            var disparityData = (float)((dataShort * scale) + offset);
                            // A non-positive disparity has no finite depth and becomes +Infinity
                            // in all outputs.
                            if (disparityData > 0.0f) {
                                // Triangulation example: with f = 1000, baseline 0.1 and disparity
                                // 50, overD = 0.002 and zo = 2.0. A pixel 100 columns right of cu
                                // gets xo = 0.2.
                                var overD = bl / disparityData;
                                var xo = (c - cu) * overD;
                                var yo = (r - cv) * overD;
                                var zo = f * overD;

                                // The camera point is multiplied as a row vector by the matrix, so
                                // M41, M42 and M43 add the translation.
                                x1.ImageDataFloats[k] = a.M11 * xo + a.M21 * yo + a.M31 * zo + a.M41;
                                x2.ImageDataFloats[k] = a.M12 * xo + a.M22 * yo + a.M32 * zo + a.M42;
                                x3.ImageDataFloats[k] = a.M13 * xo + a.M23 * yo + a.M33 * zo + a.M43;

                            }
                            else
                            {
                                x1.ImageDataFloats[k] = float.PositiveInfinity;
                                x2.ImageDataFloats[k] = float.PositiveInfinity;
                                x3.ImageDataFloats[k] = float.PositiveInfinity;
                            }
                        }
                        else
                        {
                            x1.ImageDataFloats[k] = float.NaN;
                            x2.ImageDataFloats[k] = float.NaN;
                            x3.ImageDataFloats[k] = float.NaN;
                        }

                        k++;
                    }
                }

                // Outputs carry the disparity's frame counter and hold plain coordinates, hence
                // scale 1 and offset 0; NaN stands in for the invalid value and both axis limits.
                x1.FrameCounter = x2.FrameCounter = x3.FrameCounter = disparity.FrameCounter;
                x1.CoordinateScale = x2.CoordinateScale = x3.CoordinateScale = 1.0;
                x1.CoordinateOffset = x2.CoordinateOffset = x3.CoordinateOffset = 0.0;
                x1.InvalidDataValue = x2.InvalidDataValue = x3.InvalidDataValue = double.NaN;
                x1.AxisMin = x2.AxisMin = x3.AxisMin = double.NaN;
                x1.AxisMax = x2.AxisMax = x3.AxisMax = double.NaN;

                // The header records the disparity's width and height and a line pitch of width *
                // 4 bytes, one float per pixel. The same buffer is reused, and only the format
                // field is rewritten before each of the three InitializeHeader calls.
                var newHeader = new byte[VsxImageData2Message.ImageData2Header.HeaderLength];
                Array.Copy(BitConverter.GetBytes(disparity.Width), 0, newHeader, VsxImageData2Message.ImageData2Header.WidthPos, 4);
                Array.Copy(BitConverter.GetBytes(disparity.Height), 0, newHeader, VsxImageData2Message.ImageData2Header.HeightPos, 4);
                Array.Copy(BitConverter.GetBytes(disparity.Width * (4)), 0, newHeader, VsxImageData2Message.ImageData2Header.LinePitchPos, 4);
                Array.Copy(BitConverter.GetBytes((uint)VsxIDataFormat.CALIBRATED_POINT_CLOUD_X), 0, newHeader, VsxImageData2Message.ImageData2Header.FormatPos, 4);
                x1.InitializeHeader(newHeader);
                Array.Copy(BitConverter.GetBytes((uint)VsxIDataFormat.CALIBRATED_POINT_CLOUD_Y), 0, newHeader, VsxImageData2Message.ImageData2Header.FormatPos, 4);
                x2.InitializeHeader(newHeader);
                Array.Copy(BitConverter.GetBytes((uint)VsxIDataFormat.CALIBRATED_POINT_CLOUD_Z), 0, newHeader, VsxImageData2Message.ImageData2Header.FormatPos, 4);
                x3.InitializeHeader(newHeader);
            }
            return true;
        }

        /// <summary>
        /// Checks that the last pixel's two bytes fit within ImageData, computing in long so large
        /// dimensions cannot overflow. A negative field fails, while an empty image passes and
        /// yields empty outputs. Example: width 640, height 480 and pitch 1280 need 479 * 1280 +
        /// 1280 = 614400 bytes.
        /// </summary>
        private static bool HasConsistentDimensions(VsxImageData2Message image)
        {
            long width = image.Width;
            long height = image.Height;
            long pitch = image.LinePitch;
            if (width < 0 || height < 0 || pitch < 0)
            {
                return false;
            }
            if (width == 0 || height == 0)
            {
                return true;
            }
            // With more than one row, each row must be at least two bytes per pixel wide; a single
            // row needs no pitch check.
            if (height > 1 && pitch < width * 2)
            {
                return false;
            }
            long length = image.ImageData?.LongLength ?? 0;
            return (height - 1) * pitch + width * 2 <= length;
        }
    }
}
