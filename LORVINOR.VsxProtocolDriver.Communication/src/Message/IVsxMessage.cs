using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public interface IVsxMessage : IDisposable, ICloneable
    {
        UInt16 Version { get; }

        UInt16 Type { get; }

        UInt16 Status { get; }

        int Size { get; }

        VsxMessageType MessageType { get; }

        /// <summary>
        /// Fills the message from a received frame; the frame layout depends on the type code.
        /// </summary>
        void Initialize(byte[] frame);

        /// <summary>
        /// Serializes the message and reports which VsxTypeCode the receiver must use to decode the
        /// bytes.
        /// </summary>
        void GenerateData(out byte[] data, out UInt16 typeCode);

        string MessageName { get; }

    }

    /// <summary>
    /// Numeric codes carried in the message header to tell kinds apart. The values travel between
    /// driver and sensor, so renumbering an existing entry breaks decoding on one side.
    /// </summary>
    internal static class VsxTypeCode
    {
        public const UInt16 XmlData = 1;
        public const UInt16 ImageData = 2;
        public const UInt16 LineData = 3;
        public const UInt16 CalibrationData = 4;
        public const UInt16 FirmwareDspData = 5;
        public const UInt16 FirmwareFpgaData = 6;
        public const UInt16 LogData = 7;
        public const UInt16 ResultData = 8;
        public const UInt16 ImageDataRegion = 9;
        public const UInt16 StatusData = 10;
        public const UInt16 FirmwareUpdateData = 11;
        public const UInt16 LineData2 = 12;
        public const UInt16 PositionData = 13;
        public const UInt16 DrawData = 14;
        public const UInt16 MultiLineData = 15;          //Contains multiple Line segments
        public const UInt16 RawData = 16;                //DriverData - RawData (Byte Array)
        public const UInt16 ImageData2 = 17;             //8Bit - and 16 Bit Image-Types
        public const UInt16 DynamicContainer = 18;       //Contains other IVsxMessages, each identified by a Type and a tag
        public const UInt16 DisparityDescriptor = 19;    //Disparity data, linear or depth analysis applied
        public const UInt16 Transformation = 20;         //PROV's Transformation
        public const UInt16 CaptureInformation = 21;     //Frame/Line Counter, Timestamps, etc..
        public const UInt16 DisparityDescriptor2 = 22;   //Disparity data + confidence map
        public const UInt16 DeviceStatus = 23;           //Gain & Exposure of Perception Module(s) and Curent draw of VSX
	public const UInt16 File = 24;		         //File that is transmitted from/to the VSX. Format of the data is assumed to be network order.
	public const UInt16 Session = 25;		 //Session information updates from the VSX.

        /// <summary>
        /// Fallback code for types that match no entry above; it sits at 0xFF, away from the
        /// sequential values.
        /// </summary>
        public const UInt16 Unknown = 0xFF;
    }
}
