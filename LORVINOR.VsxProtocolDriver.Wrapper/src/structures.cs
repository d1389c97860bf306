#pragma warning disable IDE1006 // Wrong capitalization for external functions/structs

using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// This struct and the others below are laid out sequentially by default. Field order and types
    /// must match the C declarations exactly, or native reads will shift.
    /// </summary>
    internal struct VsxCaptureInformation
    {
        public ulong triggerCounter;
        public ulong parameterId;
        public ulong jobId;
        public long rotaryEncoder;
        public ulong frameCounter;
        public ulong timestamp;
        public uint exposureTime;
        public uint gain;
        public byte illumination;
        public byte triggerSource;
    }

    /// <summary>
    /// Holds only the integer key. Exports read it with PtrToStructure from the pointer the caller
    /// passes.
    /// </summary>
    internal struct VsxDataContainerHandle
    {
        public int handle;
    }

    /// <summary>
    /// The IntPtr fields point to unmanaged strings, and whoever frees the device list must release
    /// each of them.
    /// </summary>
    internal struct VsxDevice
    {
        public IntPtr ipAddress;
        public IntPtr networkMask;
        public IntPtr gateway;
        public IntPtr macAddress;
        public IntPtr firmwareVersion;
        public IntPtr sensorType;
        public IntPtr sensorName;
        public int busy;
        public int deviceVsxVersionMajor;
        public int deviceVsxVersionMinor;

        public IntPtr comPort;
        public int baudrate;
        public IntPtr headAddress;
        public int isLoginNeeded;
    }

    /// <summary>
    /// devices holds length consecutive VsxDevice entries. With length 0 the pointer may be left
    /// unread.
    /// </summary>
    internal struct VsxDeviceList
    {
        public int length;
        public IntPtr devices;
    }

    internal struct VsxDisparityDescriptor2
    {
        public double focalLength;
        public double principalPointU;
        public double principalPointV;
        public double baseline;
        public double offsetLeftRectifiedToDisparityU;
        public double offsetLeftRectifiedToDisparityV;
    }

    internal struct VsxImage
    {
        public IntPtr rawdata;          ///< Pointer to start address of image data.
        public int format;              ///< Image format of this container
        public int width;               ///< Width in pixel of this image
        public int height;              ///< Height in pixel of this image
        public int linePitch;           ///< Amount of bytes of one line in the buffer.
        /// <summary>
        /// Int64 is the same type as long, spelled differently from the other fields.
        /// </summary>
        public Int64 frameCounter;       ///< The frame counter.
        public double coordinateScale;  ///< Depending on the image format this is the data scale (see description in image definition) to transform the raw data into world coordinates.
        public double coordinateOffset; ///< Depending on the image format this is the data offset (see description in image definition) to transform the raw data into world coordinates.
        public double axisMin;          ///< Scan range minimum used for co-ordinate calculation.
        public double axisMax;          ///< Scan range maximum used for co-ordinate calculation.
        public double invalidDataValue; ///< Custom value to represent invalid value.
    }

    internal struct VsxLineCoordinate
    {
        public float c;     ///< Current coordinate/scanner position.
        public float x;     ///< Meas. field range in x-direction in mm.
        public float y;     ///< Meas. field range in y-direction in mm.
        public float z;     ///< Distance to light projection plane in mm
        public float q;     ///< If laser powerline has PowerEfficient mode enabled do not use scanner for computation. Instead take information from q
        public float i;     ///< Intensity of this point, 0 no illumination, 1 full illumination
    }

    internal struct VsxLineData
    {
        public IntPtr lines;                ///< Pointer to start address of line data.
        public ushort format;               ///< Line format defines how to handle data within lines
        public ushort width;                ///< Width of the lines.
        public ushort countLines;           ///< Number of lines within buffer.
        /// <summary>
        /// Unlike VsxImage, frameCounter here is 16 bits, so it wraps after 65535.
        /// </summary>
        public ushort frameCounter;         ///< The frame counter.
        public float minX;                  ///< Minimum measurement range in mm measured along X-axis (Laser plane)
        public float maxX;                  ///< Maximum measurement range in mm measured along X-axis (Laser plane)
        public float minZ;                  ///< Minimum measurement range in mm measured along Z-axis (Laser projection center)
        public float maxZ;                  ///< Maximum measurement range in mm measured along Z-axis (Laser projection center)
    }

    internal struct VsxOlr2CaptureInformation
    {
        public ulong frameCounter;          ///< Counter that is increased with output of every scan range.
        public ulong triggerCounter;        ///< Counter that reflects how many times trigger signals have been issued.
        public double currentPosition;      ///< Rotary encoder value in mm
        public ulong ioState;               ///< Values of Digital I/Os at the time of the trigger signal.
        public ulong timestamp;             ///< Time of capture information generation. Ideally the same value as the selected layer's pData.timestamp if this capture information is newer. It is the same value as the one of the older layer's image data if this capture information is older. If there are no new images generated (because of missing trigger signals or due to processing overload), it is the same value as in the last sent capture information.
        public uint lmaExposureTime1;       ///< Exposure time of exposure 1 used for generation of layer A (LMA) in µs.
        public uint lmaExposureTime2;       ///< Exposure time of exposure 2 used for generation of layer A (LMA) in µs.
        public uint lmbExposureTime1;       ///< Exposure time of exposure 1 used for generation of layer B (LMB) in µs.
        public uint lmbExposureTime2;       ///< Exposure time of exposure 2 used for generation of layer B (LMB) in µs.
        public ushort lmaRoiOffsetX;        ///< Region of interest offset defined for LMA on x-axis in pixel.
        public ushort lmaRoiLengthX;        ///< Number of pixel for region of interest defined for LMA on x-axis.
        public ushort lmaRoiOffsetZ;        ///< Region of interest offset defined for LMA on z-axis in pixel.
        public ushort lmaRoiLengthZ;        ///< Number of pixel for region of interest defined for LMA on z-axis.
        public ushort lmbRoiOffsetX;        ///< Region of interest offset defined for LMB on x-axis in pixel.
        public ushort lmbRoiLengthX;        ///< Number of pixel for region of interest defined for LMB on x-axis.
        public ushort lmbRoiOffsetZ;        ///< Region of interest offset defined for LMB on z-axis in pixel.
        public ushort lmbRoiLengthZ;        ///< Number of pixel for region of interest defined for LMB on z-axis.
        public ushort autoTriggerFrameRate; ///< The current automatic trigger framerate.
        public byte triggerSource;          ///< Source of trigger signal.
    }

    internal struct VsxOlr2ModbusData
    {
        public ushort activationTimer;      ///< Time span in ms of how long the 'activation output' is switched on.
        public ushort compareBuffer;        ///< Value that is substracted by the current position to determine the 'activation output' switch-on event. Reset process: field 'packageProcessed' (16) has to be set to '1'.
        public ushort targetPosition;       ///< Value that represents the target position. The current position must exceed this target to determine the 'activation output' switch-on event.
        /// <summary>
        /// ByValArray with SizeConst 13 is inlined as 13 ushorts, which is 26 bytes. The managed
        /// array must have exactly 13 elements when marshaled to native code.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public ushort[] robotData;                 ///<   Robot data:
                                                                    ///< Address (in decimal notation) | Parameter
                                                                    ///< ------------- | -------------
                                                                    ///< 0 | Reserved
                                                                    ///< 1 | Group control word (GCTRL)
                                                                    ///< 2 | Reserved
                                                                    ///< 3 | Execute Parameter Group (EPG)
                                                                    ///< 4 | Group status (GSTAT)
                                                                    ///< 5 | Compare buffer
                                                                    ///< 6 | Compare buffer enabled (CPB)
                                                                    ///< 7 | Target Position
                                                                    ///< 8 | Override
                                                                    ///< 9 | Activation timer
                                                                    ///< 10 | Execute (motor data valid)
                                                                    ///< 11 | Activation output data
                                                                    ///< 12 | Fault (temperature, encoder connection)
                                                                    ///< 13 | Reserved
                                                                    ///< 14 | Reserved
                                                                    ///< 15 | Reserved
                                                                    ///< 16 | Process data confirmation (PDC)
    }

    /// <summary>
    /// Uses the same value-union scheme as VsxStatusItem. valueType selects which of valueString,
    /// valueInt or valueDouble holds the value.
    /// </summary>
    internal struct VsxParameter
    {
        public IntPtr valueString;
        public int valueInt;
        public double valueDouble;
        public int valueType;
        public IntPtr name;
        public IntPtr parameterId;
        public IntPtr configId;
        public int configVersion;
        public int settingsVersion;
        public int enumItemListLength;
        /// <summary>
        /// enumItemList holds enumItemListLength consecutive VsxParameterEnumItem entries.
        /// </summary>
        public IntPtr enumItemList;
    }

    internal struct VsxParameterEnumItem
    {
        public IntPtr id;
        public IntPtr name;
    }

    internal struct VsxParameterList
    {
        public int length;
        public IntPtr parameters;

    }

    /// <summary>
    /// Uses the same value-union scheme as VsxParameter. valueType is a VsxStatusItemValueType.
    /// </summary>
    internal struct VsxStatusItem
    {
        public IntPtr valueString;
        public int valueInt;
        public double valueDouble;
        public int valueType;
        public IntPtr name;
        public IntPtr statusItemId;
        public IntPtr configurationClass;
        public int configVersion;
        public int settingsVersion;
        public ulong time;
        public ulong sensorTime;
    }

    /// <summary>
    /// statusItems holds length consecutive VsxStatusItem entries.
    /// </summary>
    internal struct VsxStatusItemList
    {
        public int length;
        public IntPtr statusItems;
    }

    internal struct VsxSystemHandle
    {
        public int handle;
    }

    /// <summary>
    /// tags holds length pointers to unmanaged UTF-8 strings.
    /// </summary>
    internal struct VsxTagList
    {
        public int length;
        public IntPtr tags;
    }

    internal struct VsxTransformation
    {
        public double translationTX;
        public double translationTY;
        public double translationTZ;
        public double quaternionQ0;
        public double quaternionQ1;
        public double quaternionQ2;
        public double quaternionQ3;
    }

}
