/*
 * Numeric message type codes, used by the factory when it reads a frame and by the GenerateData
 * methods when they report a code.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    static class LrTypeCode
    {
        public const ushort XmlData = 0x0001;
        public const ushort ImageData = 0x0002;
        public const ushort LineData = 0x0003;

        /// <summary>
        /// The factory rejects these three codes and FirmwareUpdateData.
        /// </summary>
        public const ushort CalibrationData = 0x0004;
        public const ushort FirmwareDspData = 0x0005;
        public const ushort FirmwareFpgaData = 0x0006;

        public const ushort LogData = 0x0007;
        public const ushort ResultData = 0x0008;
        public const ushort ImageDataRegion = 0x0009;
        public const ushort StatusData = 0x000a;
        public const ushort FirmwareUpdateData = 0x000b;
    }
}
