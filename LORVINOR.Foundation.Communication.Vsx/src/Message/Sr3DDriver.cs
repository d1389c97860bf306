/*
 * Converts a 16-bit disparity image into three float images holding the X, Y and Z coordinates of
 * each pixel, and writes them back into the same container under the CalibratedA, CalibratedB and
 * CalibratedC tags. ProcessDeviceData first filters on the tag. It then pulls the disparity image,
 * a disparity descriptor (either of two message versions) and a transformation message from the
 * container, and stops quietly if any of them is missing or of the wrong type. Each valid pixel is
 * triangulated from baseline, focal length and principal point, then moved by the transformation
 * matrix. Output arrays and headers are reused across calls while the image size stays the same.
 */
using System;
using System.Numerics;
using System.Text;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary>
    /// Handles processing the calibrated A channel, B channel, and C channel.
    /// </summary>
    class Sr3DDriver
    {
        /// <summary>
        /// Tags that identify particular message contents.
        /// </summary>
        enum DataTagNames { LeftRaw, RightRaw, LeftRectified, RightRectified, DisparityC, DisparityDesc, CalibratedA, CalibratedB, CalibratedC, Transformation, Confidence }

        /// <summary>
        /// The message type.
        /// </summary>
        internal static int Type
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Processes the acquired data.
        /// </summary>
        /// <param name="tag">The hierarchical tag describing the message contents.</param>
        /// <param name="container">The message's container.</param>
        /// <returns>False if the tag is not a calibrated channel. True otherwise.</returns>
        internal static bool ProcessDeviceData(string tag, VsxDynamicContainerMessage container)
        {
            // The tag is compared with enum names through ToString, so it must equal
            // "CalibratedA", "CalibratedB" or "CalibratedC" exactly, case included; any other tag
            // returns false.
            if (tag != DataTagNames.CalibratedA.ToString() &&
                tag != DataTagNames.CalibratedB.ToString() &&
                tag != DataTagNames.CalibratedC.ToString())
            {
                return false;
            }

            // All three inputs must be present. If any is absent, the tag still counts as handled
            // and true is returned without touching the output images.
            if (!container.ContainsMessage(DataTagNames.DisparityC.ToString()) ||
                !container.ContainsMessage(DataTagNames.DisparityDesc.ToString()) ||
                !container.ContainsMessage(DataTagNames.Transformation.ToString()))
            {
                return true;
            }

            // The disparity entry must be an image message with 16 bits per pixel; any other
            // message type makes the as-cast yield null, and processing stops with true.
            VsxImageData2Message disparity = container.IncludedMessages[DataTagNames.DisparityC.ToString()].Item2 as VsxImageData2Message;
            if (disparity == null)
            {
                return true;
            }

            double focalLength;
            double principalPointU;
            double principalPointV;
            double baseline = 0;
            // Both descriptor versions supply the same four fields; any other message type under
            // DisparityDesc ends processing with true.
            if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2)
            {
                VsxDisparityDescriptor2Message disparityDescriptor = container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 as VsxDisparityDescriptor2Message;
                focalLength = disparityDescriptor.FocalLength;
                principalPointU = disparityDescriptor.PrincipalPointU;
                principalPointV = disparityDescriptor.PrincipalPointV;
                baseline = disparityDescriptor.Baseline;
            }
            else if (container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2.MessageType == VsxMessageType.DISPARITY_DESCRIPTOR_DATA)
            {
                VsxDisparityDescriptorMessage disparityDescriptor = container.IncludedMessages[DataTagNames.DisparityDesc.ToString()].Item2 as VsxDisparityDescriptorMessage;
                focalLength = disparityDescriptor.FocalLength;
                principalPointU = disparityDescriptor.PrincipalPointU;
                principalPointV = disparityDescriptor.PrincipalPointV;
                baseline = disparityDescriptor.Baseline;
            }
            else
            {
                return true;
            }

            VsxTransformationMessage tx = container.IncludedMessages[DataTagNames.Transformation.ToString()].Item2 as VsxTransformationMessage;
            if (tx == null)
            {
                return true;
            }

            // A missing output channel is created and added to the container, so after a full run
            // all three calibrated tags exist even when the call was made for only one of them.
            VsxImageData2Message calibratedA;
            if (container.ContainsMessage(DataTagNames.CalibratedA.ToString()))
            {
                calibratedA = container.IncludedMessages[DataTagNames.CalibratedA.ToString()].Item2 as VsxImageData2Message;
            }
            else
            {
                calibratedA = new VsxImageData2Message(false);
                container.AddMessage(DataTagNames.CalibratedA.ToString(), calibratedA);
            }

            VsxImageData2Message calibratedB;
            if (container.ContainsMessage(DataTagNames.CalibratedB.ToString()))
            {
                calibratedB = container.IncludedMessages[DataTagNames.CalibratedB.ToString()].Item2 as VsxImageData2Message;
            }
            else
            {
                calibratedB = new VsxImageData2Message(false);
                container.AddMessage(DataTagNames.CalibratedB.ToString(), calibratedB);
            }

            VsxImageData2Message calibratedC;
            if (container.ContainsMessage(DataTagNames.CalibratedC.ToString()))
            {
                calibratedC = container.IncludedMessages[DataTagNames.CalibratedC.ToString()].Item2 as VsxImageData2Message;
            }
            else
            {
                calibratedC = new VsxImageData2Message(false);
                container.AddMessage(DataTagNames.CalibratedC.ToString(), calibratedC);
            }

            // The float buffer is reallocated only when the pixel count changes; for example, a
            // 640 x 480 disparity needs 307200 floats. A buffer of matching size is overwritten in
            // place.
            if (calibratedA.ImageDataFloats.Length != disparity.Height * disparity.Width)
            {
                calibratedA.ImageDataFloats = null;
                calibratedA.ImageDataFloats = new float[disparity.Height * disparity.Width];
            }

            if (calibratedB.ImageDataFloats.Length != disparity.Height * disparity.Width)
            {
                calibratedB.ImageDataFloats = null;
                calibratedB.ImageDataFloats = new float[disparity.Height * disparity.Width];
            }

            if(calibratedC.ImageDataFloats.Length != disparity.Height * disparity.Width)
            {
                calibratedC.ImageDataFloats = null;
                calibratedC.ImageDataFloats = new float[disparity.Height * disparity.Width];
            }

            // Parameters are converted to float once, outside the pixel loop. Subtracting half a
            // pixel shifts the principal point, so a descriptor value of 320 becomes 319.5 in the
            // column offset below.
            float focalLengthF = (float)focalLength;
            float halfPixel = 0.5F;
            float principalPointUF = (float)principalPointU - halfPixel;
            float principalPointVF = (float)principalPointV - halfPixel;
            float baselineF = (float)baseline;

            float disparityScale = (float)disparity.CoordinateScale;
            float disparityOffset = (float)disparity.CoordinateOffset;
            // The invalid marker is compared with the raw 16-bit value, before scale and offset
            // are applied.
            ushort disparityInvalidData = (ushort)disparity.InvalidDataValue;

            Matrix4x4 mR = tx.GetTransformationMatrix();

            // count walks the output arrays densely and always equals row * Width + col, whereas
            // input rows are LinePitch bytes apart.
            int count = 0;
            for (int row = 0; row < disparity.Height; row++)
            {
                for (int col = 0; col < disparity.Width; col++)
                {
                    // Each pixel is two bytes read in host byte order at row * LinePitch + col *
                    // 2; for example, row 2, col 3 with a pitch of 1280 reads bytes 2566 and 2567.
                    ushort disparityValue = BitConverter.ToUInt16(disparity.ImageData, row * disparity.LinePitch + col * 2);
                    if (disparityValue != disparityInvalidData)
                    {
                        // The raw disparity is scaled to real units; for example, raw 400 with
                        // scale 0.0625 and offset 0 gives 25.
                        float disparityF = disparityValue * disparityScale + disparityOffset;
                        if (disparityF > 0)
                        {
                            // ooz is baseline over disparity, so baseline 100 and disparity 25
                            // give 4. Then col 330 against a principal point of 319.5 gives u =
                            // 42, and a focal length of 1000 gives d = 4000. A larger disparity
                            // yields a smaller ooz and so a nearer point.
                            float ooz = baselineF / disparityF;
                            float u = (col - principalPointUF) * ooz;
                            float v = (row - principalPointVF) * ooz;
                            float d = focalLengthF * ooz;

                            // The point (u, v, d, 1) is multiplied as a row vector by the matrix,
                            // using its first three columns and the translation row M41 to M43, as
                            // System.Numerics does in Vector3.Transform.
                            calibratedA.ImageDataFloats[count] = mR.M11 * u + mR.M21 * v + mR.M31 * d + mR.M41;
                            calibratedB.ImageDataFloats[count] = mR.M12 * u + mR.M22 * v + mR.M32 * d + mR.M42;
                            calibratedC.ImageDataFloats[count] = mR.M13 * u + mR.M23 * v + mR.M33 * d + mR.M43;
                        }
                        else
                        {
                            // A non-positive scaled disparity cannot be triangulated. It is
                            // written as positive infinity, which keeps it distinct from the NaN
                            // used for pixels carrying the invalid marker.
                            calibratedA.ImageDataFloats[count] = float.PositiveInfinity;
                            calibratedB.ImageDataFloats[count] = float.PositiveInfinity;
                            calibratedC.ImageDataFloats[count] = float.PositiveInfinity;
                        }
                    }
                    else
                    {
                        // Pixels carrying the invalid marker become NaN in all three channels.
                        calibratedA.ImageDataFloats[count] = float.NaN;
                        calibratedB.ImageDataFloats[count] = float.NaN;
                        calibratedC.ImageDataFloats[count] = float.NaN;
                    }
                    count++;
                }
            }

            // The outputs hold final coordinates, so scale 1 and offset 0 tell readers to use the
            // floats unchanged. NaN as the invalid value matches the NaN written above, and the
            // axis bounds are set to NaN rather than taken from the data.
            calibratedA.FrameCounter = calibratedB.FrameCounter = calibratedC.FrameCounter = disparity.FrameCounter;
            calibratedA.CoordinateScale = calibratedB.CoordinateScale = calibratedC.CoordinateScale = 1.0;
            calibratedA.CoordinateOffset = calibratedB.CoordinateOffset = calibratedC.CoordinateOffset = 0.0;
            calibratedA.InvalidDataValue = calibratedB.InvalidDataValue = calibratedC.InvalidDataValue = double.NaN;
            calibratedA.AxisMin = calibratedB.AxisMin = calibratedC.AxisMin = double.NaN;
            calibratedA.AxisMax = calibratedB.AxisMax = calibratedC.AxisMax = double.NaN;

            // One header buffer serves all three channels: width, height and pitch are written
            // once, and only the format field is rewritten before each InitializeHeader call.
            byte[] header = new byte[VsxImageData2Message.ImageData2Header.HeaderLength];
            Array.Copy(BitConverter.GetBytes(disparity.Width),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.WidthPos,
                       4);
            Array.Copy(BitConverter.GetBytes(disparity.Height),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.HeightPos,
                       4);
            // The line pitch is Width * 4 because each output value is a 4-byte float packed
            // without row padding, unlike the input pitch.
            Array.Copy(BitConverter.GetBytes((disparity.Width * 4)),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.LinePitchPos,
                       4);
            // Channel A is marked with the X axis format, B with the Y axis and C with the Z axis.
            Array.Copy(BitConverter.GetBytes((uint)VsxImageData2Message.ImageData2Header.ImageFormat.FPF_X_Axis),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.FormatPos,
                       4);
            calibratedA.InitializeHeader(header);

            Array.Copy(BitConverter.GetBytes((uint)VsxImageData2Message.ImageData2Header.ImageFormat.FPF_Y_Axis),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.FormatPos,
                       4);
            calibratedB.InitializeHeader(header);

            Array.Copy(BitConverter.GetBytes((uint)VsxImageData2Message.ImageData2Header.ImageFormat.FPF_Z_Axis),
                       0,
                       header,
                       VsxImageData2Message.ImageData2Header.FormatPos,
                       4);
            calibratedC.InitializeHeader(header);

            return true;
        }
    }
}
