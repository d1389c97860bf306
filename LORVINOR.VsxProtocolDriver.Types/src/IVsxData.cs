/*
 * Declares the read-only views of device data that the driver hands to callers. Every view except
 * IVsxLogData extends IVsxData, so a caller reads VsxDataType and casts to the matching interface.
 * The views cover images with their scaling and transform, result strings, capture metadata,
 * stereo disparity geometry, pose transformations, Olr2 capture and Modbus data, files, and a
 * container that holds further messages by tag.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;

namespace LORVINOR.VsxProtocolDriver.Types
{
    /// <summary>
    /// Data handed to the user; VsxDataType tells which of the interfaces below it implements.
    /// </summary>
    public interface IVsxData
    {
        VsxType VsxDataType { get; }
    }

    /// <summary>
    /// Carries one frame in several forms at once: a System.Drawing Bitmap and raw bytes and
    /// floats, together with its size, scaling, axis range, invalid-value marker and a 2D Matrix
    /// from System.Drawing.Drawing2D.
    /// </summary>
    public interface IVsxImage : IVsxData
    {
        Bitmap Image { get; }
        byte[] ImageData { get; }
        float[] ImageDataFloats { get; }
        int Width { get; }
        int Height { get; }
        int LinePitch { get; }
        long FrameCounter { get; }
        double CoordinateScale { get; }
        double CoordinateOffset { get; }
        double AxisMin { get; }
        double AxisMax { get; }
        double InvalidDataValue { get; }
        ImageData2Format Format { get; }
        ImageFormat ImageType { get; }
        Matrix TransformationMatrix { get; }
    }

    public interface IVsxResultData : IVsxData
    {
        string ResultString { get; }
    }

    public interface IVsxApplicationResultData : IVsxData
    {
        string ApplicationResultString { get; }
    }

    public interface IVsxCaptureInformation : IVsxData
    {
        ulong TriggerCtr { get; }
        ulong ParameterId { get; }
        ulong JobId { get; }
        long RotaryEncoder { get; }
        ulong FrameCounter { get; }
        ulong Timestamp { get; }
        uint ExposureTime { get; }
        uint Gain { get; }
        byte Illumination { get; }
        byte TriggerSource { get; }
    }

    public interface IVsxDisparityDescriptor : IVsxData
    {
        double FocalLength { get; }
        double PrincipalPointU { get; }
        double PrincipalPointV { get; }
        double Baseline { get; }
        double OffsetLeftRectifiedToDisparityU { get; }
        double OffsetLeftRectifiedToDisparityV { get; }
        double LeftRectifiedToDisparityA11 { get; }
        double LeftRectifiedToDisparityA12 { get; }
        double LeftRectifiedToDisparityA21 { get; }
        double LeftRectifiedToDisparityA22 { get; }
    }

    /// <summary>
    /// A pose given as translation TX, TY, TZ and quaternion Q0 to Q3; GetTransformationMatrix
    /// returns it as a System.Numerics Matrix4x4.
    /// </summary>
    public interface IVsxTransformation : IVsxData
    {
        double TranslationTX { get; }
        double TranslationTY { get; }
        double TranslationTZ { get; }
        double QuaternionQ0 { get; }
        double QuaternionQ1 { get; }
        double QuaternionQ2 { get; }
        double QuaternionQ3 { get; }

        Matrix4x4 GetTransformationMatrix();
    }

    public interface IVsxOlr2CaptureInformation : IVsxData
    {
        ulong FrameCounter { get; }
        ulong TriggerCounter { get; }
        double CurrentPosition { get; }
        ulong IoState { get; }
        ulong Timestamp { get; }
        uint LmaExposureTime1 { get; }
        uint LmaExposureTime2 { get; }
        uint LmbExposureTime1 { get; }
        uint LmbExposureTime2 { get; }
        ushort LmaRoiOffsetX { get; }
        ushort LmaRoiLengthX { get; }
        ushort LmaRoiOffsetZ { get; }
        ushort LmaRoiLengthZ { get; }
        ushort LmbRoiOffsetX { get; }
        ushort LmbRoiLengthX { get; }
        ushort LmbRoiOffsetZ { get; }
        ushort LmbRoiLengthZ { get; }
        ushort AutoTriggerFrameRate { get; }
        byte TriggerSource { get; }
    }

    public interface IVsxOlr2ModbusData : IVsxData
    {
        ushort ActivationTimer { get; }
        ushort CompareBuffer { get; }
        ushort TargetPosition { get; }
        ushort[] RobotData { get; }
    }

    /// <summary>
    /// A file sent by the device, with its path, MIME type, contents as a string and a numeric
    /// status.
    /// </summary>
    public interface IVsxFile : IVsxData
    {
        uint FileStatus { get; }
        string Path { get; }
        string MimeType { get; }
        string Contents { get; }
    }

    /// <summary>
    /// A dynamic container of messages keyed by tag. Messages are added through the
    /// communication part's container class, which knows the message types.
    /// </summary>
    public interface IVsxDynamicContainer : IVsxData
    {
        /// <summary>
        /// Messages are looked up by tag: TagListOfContainedMessages names the tags held,
        /// ContainsMessage tests one tag, and GetMessage returns the message as IVsxData, to be
        /// cast by its VsxDataType.
        /// </summary>
        bool ContainsMessage(string tag);
        IVsxData GetMessage(string tag);
        List<string> TagListOfContainedMessages { get; }

        /// <summary>
        /// Dispose and Clone are plain members because the interface extends neither IDisposable
        /// nor ICloneable, so a using statement on an IVsxDynamicContainer variable does not
        /// compile and Dispose must be called directly.
        /// </summary>
        void Dispose();
        object Clone();
    }

    /// <summary>
    /// A log message of the device.
    /// </summary>
    public interface IVsxLogData
    {
    }
}
