/*
 * Turns a received frame into a typed message. The one-argument overload takes the type code from
 * the frame's header and assumes the frame has a header. The three-argument overload maps a type
 * code onto a message class and builds it with package id 0. It then calls Initialize with the
 * frame, which either reads the header, including the real package id, or takes the whole frame as
 * payload.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using System;

    /// <summary>
    /// Builds the message of a received frame; the type code chooses the message class
    /// (VsxTypeCode).
    /// </summary>
    public static class VsxMessageFactory
    {
        /// <summary>
        /// Builds the message of a frame that starts with the header; the type code is read from
        /// byte 4 of the frame.
        /// </summary>
        public static IVsxMessageBase CreateVsxRequest(byte[] frame)
        {
            // This reads a single byte at the header's Type position, not the 16-bit field that
            // VsxMessageBase.Initialize later reads into Type.
            return CreateVsxRequest(frame[(int)Transport.HeaderPosition.Type], frame, true);
        }

        /// <summary>
        /// Builds the message of type code <paramref name="type"/> and initializes it from the
        /// frame; without a header the frame holds only the payload (container entries).
        /// Codes without a message class give a VsxDebugMessage.
        /// </summary>
        public static IVsxMessageBase CreateVsxRequest(int type, byte[] frame, bool hasHeader)
        {
            VsxMessageBase resultMessage;

            // The cases mix VsxTypeCode constants with VsxMessageType values cast to int. C#
            // rejects duplicate case labels, so each code maps to exactly one class.
            switch (type)
            {
                case VsxTypeCode.XmlData:
                    // Every message starts with package id 0. With a header, Initialize overwrites
                    // Status from the frame; without one, Status stays 0.
                    resultMessage = new VsxXmlMessage(0, hasHeader);
                    break;
                case VsxTypeCode.ImageData:
                    resultMessage = new VsxImageMessage(0, hasHeader);
                    break;
                case VsxTypeCode.LineData:
                    resultMessage = new VsxLineMessage(0, hasHeader);
                    break;
                case VsxTypeCode.CalibrationData:
                    resultMessage = new VsxCalibrationMessage(0, hasHeader);
                    break;
                case VsxTypeCode.LogData:
                    resultMessage = new VsxLogMessage(0, hasHeader);
                    break;
                case VsxTypeCode.ResultData:
                    resultMessage = new VsxResultDataMessage(0, hasHeader);
                    break;
                case VsxTypeCode.ImageDataRegion:
                    resultMessage = new VsxImageDataRegionMessage(0, hasHeader);
                    break;
                case VsxTypeCode.StatusData:
                    resultMessage = new VsxStatusMessage(0, hasHeader);
                    break;
                case VsxTypeCode.FirmwareUpdateData:
                    resultMessage = new VsxFirmwareUpdateMessage(0, hasHeader);
                    break;
                case VsxTypeCode.PositionData:
                    resultMessage = new VsxPositionDataMessage(0, hasHeader);
                    break;
                case VsxTypeCode.DrawData:
                    resultMessage = new VsxDrawDataMessage(0, hasHeader);
                    break;
                case VsxTypeCode.MultiLineData:
                    resultMessage = new VsxMultiLineMessage(0, hasHeader);
                    break;
                case VsxTypeCode.RawData:
                    resultMessage = new VsxRawDataMessage(0, hasHeader);
                    break;
                case VsxTypeCode.ImageData2:
                    resultMessage = new VsxImageData2Message(0, hasHeader);
                    break;
                // The container is built without the hasHeader argument, so the flag passed to
                // this method does not reach it.
                case VsxTypeCode.DynamicContainer:
                    resultMessage = new VsxDynamicContainerMessage(0);
                    break;
                case VsxTypeCode.DisparityDescriptor:
                    resultMessage = new VsxDisparityDescriptorMessage(0, hasHeader);
                    break;
                case VsxTypeCode.Transformation:
                    resultMessage = new VsxTransformationMessage(0, hasHeader);
                    break;
                case VsxTypeCode.CaptureInformation:
                    resultMessage = new VsxCaptureInformationMessage(0, hasHeader);
                    break;
                case VsxTypeCode.DisparityDescriptor2:
                    resultMessage = new VsxDisparityDescriptor2Message(0, hasHeader);
                    break;
                case VsxTypeCode.DeviceStatus:
                    resultMessage = new VsxDeviceStatusDataMessage(0, hasHeader);
                    break;
                case VsxTypeCode.File:
                    resultMessage = new VsxFileMessage(0, hasHeader);
                    break;
                case VsxTypeCode.Session:
                    resultMessage = new VsxSessionMessage(0, hasHeader);
                    break;
                // These codes come from VsxMessageType rather than VsxTypeCode and are cast to int
                // to fit the switch.
                case (int)VsxMessageType.OLR2_MODBUS_DATA:
                    resultMessage = new VsxOlr2ModbusDataMessage(0, hasHeader);
                    break;
                case (int)VsxMessageType.OLR2_CAPTURE_INFORMATION:
                    resultMessage = new VsxOlr2CaptureInformationMessage(0, hasHeader);
                    break;
                case (int)VsxMessageType.APPLICATION_RESULT_DATA:
                    resultMessage = new VsxApplicationResultDataMessage(0, hasHeader);
                    break;
                // Unknown codes still produce a message, a VsxDebugMessage, so this method never
                // returns null.
                default:
                    resultMessage = new VsxDebugMessage(0, hasHeader);
                    break;
            }

            // Initialize runs after construction because the constructor only fixes the header
            // setting; the frame's contents are read here.
            resultMessage.Initialize(frame);
            return resultMessage;
        }
    }
}
