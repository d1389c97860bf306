/*
 * Turns a received frame into the matching IMessage: it chooses a class by type code, then calls
 * Initialize on the frame before returning the result.
 */
using System;
using System.Windows.Forms;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    static class LrMessageFactory
    {
        public static IMessage CreateLrRequest(byte[] frame)
        {
            IMessage resultMessage;
            // Only the single byte at index 4 is taken as the type code, so codes are matched
            // within 0-255.
            ushort typeCode = frame[4];

            switch (typeCode)
            {
                case LrTypeCode.XmlData:
                    resultMessage = new LrXmlMessage();
                    break;
                case LrTypeCode.ImageData:
                    resultMessage = new LrImageMessage();
                    break;
                case LrTypeCode.LineData:
                    resultMessage = new LrLineMessage();
                    break;
                case LrTypeCode.LogData:
                    resultMessage = new LrLogMessage();
                    break;
                case LrTypeCode.ResultData:
                    resultMessage = new LrResultDataMessage();
                    break;
                case LrTypeCode.ImageDataRegion:
                    resultMessage = new LrImageDataRegionMessage();
                    break;
                case LrTypeCode.StatusData:
                    resultMessage = new LrStatusMessage();
                    break;
                // Codes without a case, including the calibration and firmware codes, first show
                // an error dialog and then throw, so the caller never receives a message.
                default:
                    MessageBox.Show(string.Format("Unsupported type code {0}", typeCode), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new ArgumentException(string.Format("Unsupported type code {0}", typeCode), "frame");
            }
            // Initialize runs here, so every message returned is already parsed from the frame.
            resultMessage.Initialize(frame);
            return resultMessage;
        }
    }
}
