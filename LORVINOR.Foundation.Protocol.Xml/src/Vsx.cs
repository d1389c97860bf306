using System;
using System.Drawing;

namespace LORVINOR.Foundation.Protocol.Xml {
    /// <summary>
    /// This class groups common data for use by the communication and the sensor model.
    /// </summary>
    public static class Vsx {

        #region versioning
        /// <summary>
        /// Readonly: these are this side's own protocol versions. The Sensor ones below are
        /// writable static fields shared process-wide.
        /// </summary>
        public static readonly float VcVsxVersion = 2.00f;
        public static readonly float VcXmlVersion = 2.00f;
        public static float SensorVsxVersion = 1.00f;
        public static float SensorXmlVersion = 1.00f;
        #endregion

         /// <summary>
        /// These are the values which are used to identify colors in a string
        /// </summary>
        public enum Colors {
            cyan, black, blue, magenta, gray, green, lime, maroon, navy, olive, purple, red, silver,
            teal, white, yellow
        };

        /// <summary>
        /// These are the values which are used to identify sizes in a string
        /// </summary>
        public enum Sizes {
            /// <summary>
            /// The numeric values double as font sizes. getCurrentSizeDescription maps a number
            /// back to a name, so any value not listed here gives null.
            /// </summary>
            xsmall = 4, small = 6, normal = 8, medium = 9, large = 12, xlarge = 16, Unknown = 17
        }

        public enum Elements {
            FUNCTION, SENSOR, SETTINGS, CONFIGURATION, CATEGORY, PARAMETER, STRUCTURE, NETWORK, LOG,
            ELEMENT, ITEM, VSX, FEATURE, RESULT, ERROR, TEST, IMAGETYPE, STATUS,  MEASUREMENT, DATA, DRAW, UNKNOWN,
            // Used by the driver and device-side parts; names are wire text.
            Command, Config, Device, Error, Item, LogData, NetworkData, Page, Parameter, Parameters, Position, StatusData,
            StatusItem, Vsx, app, banner, cmd, command, content, param,
            // Requests and replies built and read by the factory (part 002).
            VERSION, SESSION, CONNECTION
        };

        /// <summary>
        /// These are the values which are used to identify attributes in a string
        /// </summary>
        public enum Attributes {
            Id, Name, Type, ValueType, Default, Value, Help, Enable, Visible, Location, UserLevel, Min,
            Max, Step, Scale, Unit, DecimalPlaces, MinLength, MaxLength, ReadOnly,
            Multiple, MessageBoxType, IconType, Text, FontSize, Color, IPAddress, Firmware, MacAddress,
            TypeMask, Mask, Version, StartupCommand, MessageIndex, Gateway, VCVersion, FrameCounter, Command,
            InputValue, OutputValue, Status, Identifier, Image, LinkSpeed, Time, FillColor, Number, Position,
            Orientation, IncompleteParameterset, Port, Baudrate, HeadAddress, ConstrainGE, ConstrainLE, ConstrainGT,
            ConstrainLT, ConstrainIN, ConstrainOUT, SubId, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Access, BackgroundColor, BaudRate, Category, Class, ColorCode, ControlState, DefaultValue, Description,
            Device, Distance, Format, Interval, IsValidDefaultValue, LineColor, LogLevel, Marks, NUMBER, ParameterAccess,
            Product, Speedometer, State, Timestamp, VisualValue,
            // Requests and replies built and read by the factory (part 002).
            User, Password, ForUser, NewPassword, Mode, TransportSecurity, Authentication, Protocol, Transport
        }

        /// <summary>
        /// These are constant values which are used between the vision function and the vision sensor configuration tool
        /// </summary>
        public enum ConstantValues
        {
            /// <summary>
            /// Names are compared as exact, case-sensitive strings against the protocol text, so
            /// renaming a member changes the wire format.
            /// </summary>
            On, Off, lin, log, Ok, OkCancel, YesNo, Information, Error, Question, CONF_NAME, AlwaysVisible, Update, Yes, No, Cancel, Safe, Measurement, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Get, None, Xml
        };

        /// <summary>
        /// These are the values which are used to identify modifiers in a string
        /// </summary>
        public enum Modifiers
        {
            SetSingleData, GetSingleData, GetSpecificSingleData, SetConfigData, GetConfigData, SetAllData, GetAllData,
            SaveData, LoadData, LoadDefaultData, Echo, SetNetwork, GetNetwork, SetLog, GetLog, Error,
            SetUserData, GetUserData, Version, Disconnected, AcceptData, TestSystem, Discovery, RestartNetwork, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Accept, Adjust, AllData, AllDataReply, Begin, ChangeToParameterMode, Command, ConfigDataReply, ConfigurationData,
            DeviceStatus, End, FactoryReset, GetCurrentSettingsState, GetData, GetDataNoReply, GetParametersFromSensor,
            GetReply, GetSensorStatus, ID, LoadDefaultParameters, LoadDefaultState, LoadSensorSettings, LoadSensorSettingsState,
            LogConfigGet, LogConfigSet, LogDialog, LogReply, LogRequest, NAME, NetworkData, NetworkSetting, None, NotHandled,
            PARAMETERSET, Place, Power, SaveSensorSettingsState, SensorInformation, SetData, SetDataAsync,
            SetDataNoReply, SetLogDialog, SetNetworkSetting, SetParameters, SetRawValue, Status, SubscribeSensorStatus,
            Success, TaughtInFactory, TaughtInOriginal, Undefined, UnsubscribeSensorStatus, UploadRequest, VALUE, VersionData,
            WhitebalanceStart, Write, busyInformationSoftwareUpdate, error, fileSucessfulWritten, jwtToken, pingAnswerMessage,
            pingMessage, pingSuccessMessage, starting, tryPingMessage, updateCompleted
        };

        /// <summary>
        /// These are the values which are used to identify function attributes in a string
        /// </summary>
        public enum FunctionAttributes
        {
            Modifier, Reply, Check, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Direction, Function, Response, framework
        };

        
        /// <summary>
        /// These are the values which are used to identify parameter types in a string
        /// </summary>
        public enum ParameterTypes
        {
            Checkbox, Signal, Slider, Label, Spinbox, Combobox, RadiobuttonGroup, Textbox, TextboxButton, 
            FunctionCall, MessageBox, Rectangle, FillRectangle, Text, Output, Toolbar, Image, Menu, Graph, Radiobuttons, Bar, Data, Group, Select, Table, Tab, Subtab,
            PolyLine, Triangle, Result, RoiShape, Circle, Clear, MarkCross, Position, Sharpness, Pixel, Line, Quad, PositionView, RoiDiagram, QuadDiagram, Diagram, Multiprofile, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            BitField, ComboBox, Edit, General, Measurement, PolygonArray, RadioButton
        };

        /// <summary>
        /// These are the values which are used to identify features in a string
        /// </summary>
        public enum Features
        {
            ImageView, ResultView, DiagramView, XmlView, ParameterView, LogView, FirmwareUpdateDsp, FirmwareUpdateCommon, FirmwareUpdate,
            NetworkConfiguration, SaveToPC, LoadFromPC, LoadDefaultData, SaveToSensor, LoadFromSensor, ImageUpload, ImageSave, Calibration, UserData, GetSpecificData,
            PositionView, SharpnessView, ParameterCommands, Whitebalance, DacValueDebug, DacValueDpmDebug, DeltaNearAdjust, ErrorLog, Adjust, UseMultiprofile, Reboot, Unknown,
            // Used by the driver and device-side parts; names are wire text. They start at 35: 003 names
            // features 33 and 34 only by number (XmlProcessor.cs:698, 703), and this list has no names for them.
            LoadWavelengthCorrectionMask = 35, SaveMeasurement, SavePCVBandMasks, SavePCVSILBandMasks, SavePGVBandMasks,
            SaveSharpness, SecureFirmwareUpdate, SelectMultiprofile, SetStandardConditions
        };

         /// <summary>
        /// These are the values which are used to identify sensorTypes in a string
        /// </summary>
        public enum SensorTypes
        {
            Vision,
            Triangular,
            Unknown
        };
         /// <summary>
        /// These are the values which are used to identify sensorErrors in a string
        /// </summary>
        public enum SensorErrors
        {
            Timelock, ChangeSensorState, Measurement, SensorDistanceAdjustNear, SensorDistanceAdjustFar,
            Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Busy, CalibrationStatus1, CommunicationProblem, IMG_RES_ERR, MeasurementFailed, Uninitialized
        };
        /// <summary>
        /// These are the values which are used to identify data of the pgv function in a string
        /// </summary>
        public enum PgvMeasurement
        {
            XData, YData, YLeftData, YRightData, Angle, AngleLeft, AngleRight, ControlCode1, SideOffset1, Orientation1,
            ControlCode2, SideOffset2, Orientation2, NoLane, LeftLane, RightLane, RelativePosition, LaneCount, Error,
            NoPos, Warning, WarningDesc, ErrorDesc, Cc, Tag, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            PgvAngleData, PgvAngleDataDegrees, PgvAngleDataLeft, PgvAngleDataRight, PgvErrorCode, PgvExtendedTag, PgvExtendedTagLength,
            PgvInformationSValue, PgvInformationSValue2, PgvPositionProcessingFlags, PgvQualityValue, PgvRelativeRepairStripCode,
            PgvStatusFlag4, PgvStatusFlag5, PgvStatusFlag6, PgvTag, PgvTagValue, PgvTimestamp, PgvWarningData, PgvXData,
            PgvXPosition, PgvYData, PgvYLeftData, PgvYRightData
        };

        /// <summary>
        /// These are the values which are used to identify data of the pxv sil function in a string
        /// </summary>
        public enum PxvSilMeasurement
        {
            HeadlineSil, NoOfTransmissionsSil, FailedTransmissionsSil, FailureValueSil, XPositionSil, YPositionSil,
            PositionValid, Timestamp, Valid, ReedSolomon, Color, ColorValid, DataValid, Headline, EventBit, NoPositionBit,
            ErrorBit, WarningBit, XPosition, Speed, YPosition, ZData, Warning, Angle, DiagnosisLow, DiagnosisHigh, XFinePosition, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            AngleDefine, Error, Event, FailureCounter, FailureRate, NoPosition, PcvMeasurement, PcvSilMeasurement,
            PgvMeasurement, PositionCodeCounter, QualityValue, SpeedDefine, TotalCounter, WarningDefine, XFineDefine,
            XPositionDefine, YPositionDefine, ZDataDefine
        };

        /// <summary>
        /// These are the values which are used to identify data of the sr function in a string
        /// </summary>
        public enum SrMeasurement
        {
            Address, Result, Counter, EventBit, NoMatch, ErrorBit, WarningBit, Checksum, QualityGood, QualityVariation,
            QualityOutliers, XPosition, ZPosition, ResultSignal, ObjectSignal, BackgroundSignal, Result1, Result2, Result3, Result4, Result5,
            QualityGood1, QualityGood2, QualityGood3, QualityGood4, QualityGood5, EvaluationTime, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            DetectLineBroken, DetectNoObject, DetectObjectInRoi, Error, Match, Match1, Match2, Match3, Match4, Match5,
            MatchCount, PositionX, PositionY
        };

        /// <summary>
        /// These are the values which are used to identify data of the pcv function in a string
        /// </summary>
        public enum PcvMeasurement
        {
            NoOfTransmissions, FailedTransmissions, FailureValue, XPosition, Speed, YPosition, DiagMessage, EventNo,
            WarningNo, EventBit, NoPositionBit, ErrorBit, WarningBit, Unknown,
            // Used by the driver and device-side parts; names are wire text.
            Count, Error, MarkerNo, MeasuredSpeed, MeasuringResult, NoPosition, PcvError, PcvErrorBit, PcvEvent, PcvEventBit,
            PcvInvalidRate, PcvInvalidResults, PcvMaker, PcvMeasurementsCounted, PcvNoPosition, PcvNoPositionBit, PcvProtocol,
            PcvVelocity, PcvWarning, PcvWarningBit, PcvWarningNo, PcvX, PcvY, RatioError
        };

        /// <summary>
        /// These are the values which are used to identify results in a string
        /// </summary>
        public enum Results
        {
            TriggerCounter,
            // Used by the driver and device-side parts; names are wire text.
            Single
        }

        /// <summary>
        /// These are the values identify the different sharpness values
        /// </summary>
        public enum Sharpness
        {
            MaximumSharpness, ValueCenterRegion, Trend, MeanBrightness, MeanDeviation, MeanValue, LowerMeanDeviation, UpperHalfMeanValue,
            UpperMeanValue, TopLeftBrightness, LeftBrightness, BottomLeftBrightness, TopBrightness, CenterBrightness, 
            BottomBrightness, TopRightBrightness, RightBrightness, BottomRightBrightness, CodeEdgeLength, DistanceInformation,
            // Used by the driver and device-side parts; names are wire text.
            Maximum, MinValueCenterRegion
        }

        public enum LogMessageTypes
        {
            DEBUG, INFO, RESULT_OK, RESULT_NOT_OK, WARNING, ERROR, CRITICAL, ASSERT,
            // Used by the driver and device-side parts; names are wire text.
            Error, Failed, FinishAction, HostError, Info, StartAction, Success
        }

        /// <summary>
        /// These are the values which are used to identify value types in a string.
        /// BOOL .. ENUM carry the numbers of the C type VsxStatusItemValueType, which the wrapper
        /// passes on as (int); the other spellings are those the parameter and status XML use.
        /// A spelling that names the same type as one of BOOL .. ENUM shares its number, so the
        /// wrapper's switches and the C side see the type the XML names.
        /// </summary>
        public enum ValueTypes
        {
            BOOL = 0, INT = 1, LONG = 2, UINT = 3, INT16 = 4, FLOAT = 5, DOUBLE = 6, STRING = 7, ENUM = 10,
            Boolean = BOOL, Int = INT, Long = LONG, Uint = UINT, Ulong = 16, Float = FLOAT, Double = DOUBLE, Combo = 17,
            Int8, Uint8, Int16 = INT16, Uint16 = 20, Float32 = FLOAT, Float64 = DOUBLE, String = STRING, Enum = ENUM
        };

        /// <summary>
        /// These are the values which are used to identify session messages in a string
        /// </summary>
        public enum SessionTypes
        {
            // The wrapper hands these to the C callback as (int): numbered as the C header's VsxSessionTypes where it
            // names the same message, the others after its UNKNOWN.
            Login = 2, SetPassword = 4, Timeout = 7, Logout = 8,
            KeepAlive = 11, Initialize, Busy, NoCredential, AlreadyInitialized, InvalidSession
        };

        /// <summary>
        /// These are the values which are used to identify the status of a session reply in a string
        /// </summary>
        public enum SessionStatus
        {
            Ok,
            // Any other status text of a session reply (part 002).
            Error
        };

        /// <summary>
        /// The desired authentication mode on device; numbers as in the C type VsxDeviceAuthenticationMode.
        /// </summary>
        public enum DeviceAuthenticationMode
        {
            None = 0, ConfigurationOnly = 1, Full = 2
        };

        /// <summary>
        /// These are the values which are used to identify node names in a string
        /// </summary>
        public enum NodeNames
        {
            PcvStartRequest
        };

        /// <summary>
        /// These are the values of the State attribute of status data
        /// </summary>
        public enum VSXStateEnum
        {
            BUSY, ERROR, OK
        };

        /// <summary>
        /// These are the attribute names of status data
        /// </summary>
        public enum StatusDataStatusAttributeEnum
        {
            Type, Device, Product, Version, Category, State
        };

        /// <summary>
        /// These are the attribute names of log data
        /// </summary>
        public enum LogDataStatusAttributeEnum
        {
            Type, Category, File, Line, UserLevel, Time
        };

        #region finals, methods
        /// <summary>
        /// Get System.Drawing.Color from xml representation of color
        /// </summary>
        /// <param name="color">color as represented in xml</param>
        public static Color getCurrentColor(String color)
        {
            // Only "#" followed by eight hex digits, read as AARRGGBB, is accepted; "#FF00FF00" is
            // opaque green. A seven-character "#RRGGBB" falls through to the name checks and ends
            // up red.
            if (color.StartsWith("#") && color.Length == 9) {
                try {
                    return Color.FromArgb(Convert.ToInt32(color.Substring(1), 16));
                } catch {
                    // Unparsable hex gives purple, unlike the red used for an unknown name.
                    return Color.FromArgb(128, 0, 128);
                }
            }
            // Name matching is case-sensitive: "Cyan" does not match and gives red.
            if (color == Colors.cyan.ToString()) {
                return Color.FromArgb(0, 255, 255);
            } else if (color == Colors.black.ToString()) {
                return Color.FromArgb(0, 0, 0);
            } else if (color == Colors.blue.ToString()) {
                return Color.FromArgb(0, 0, 255);
            } else if (color == Colors.magenta.ToString()) {
                return Color.FromArgb(255, 0, 255);
            } else if (color == Colors.gray.ToString()) {
                return Color.FromArgb(128, 128, 128);
            } else if (color == Colors.green.ToString()) {
                // green and yellow are not the standard web values: green is (100,197,177) and
                // yellow is (255,204,0).
                return Color.FromArgb(100, 197, 177);
            } else if (color == Colors.lime.ToString()) {
                return Color.FromArgb(0, 255, 0);
            } else if (color == Colors.maroon.ToString()) {
                return Color.FromArgb(128, 0, 0);
            } else if (color == Colors.navy.ToString()) {
                return Color.FromArgb(0, 0, 128);
            } else if (color == Colors.olive.ToString()) {
                return Color.FromArgb(128, 128, 0);
            } else if (color == Colors.purple.ToString()) {
                return Color.FromArgb(128, 0, 128);
            } else if (color == Colors.red.ToString()) {
                return Color.FromArgb(255, 0, 0);
            } else if (color == Colors.silver.ToString()) {
                return Color.FromArgb(192, 192, 192);
            } else if (color == Colors.teal.ToString()) {
                return Color.FromArgb(0, 128, 128);
            } else if (color == Colors.white.ToString()) {
                return Color.FromArgb(255, 255, 255);
            } else if (color == Colors.yellow.ToString()) {
                return Color.FromArgb(255, 204, 0);
            } else if (color == "pfgreen") {
                return Color.FromArgb(0, 165, 135);
            } else {
                 return Color.FromArgb(255, 0, 0);
            }
        }

        /// <summary>
        /// Get the name of a size from its numeric value
        /// </summary>
        /// <param name="size">Size as numeric value</param>
        /// <returns>Name of the size</returns>
        public static String getCurrentSizeDescription(Int32 size)
        {
            // Returns null for a size that is not a Sizes value, e.g. 10.
            return Enum.GetName(typeof(Sizes), size);
        }

        /// <summary>
        /// Convert an enum string into its value for better comparison, because of the integer switch statements
        /// </summary>
        public static Int32 GetValueFromString<T>(String enumString) {
            // The double cast goes through object so that a generic T can be unboxed to Int32. It
            // throws if T is not an enum backed by Int32.
            return (Int32)(Object)GetEnumFromString<T>(enumString);
        }

        /// <summary>
        /// Gives back the string representation of an int value.
        /// </summary>
        /// <typeparam name="T">The enum type in which the value is saved.</typeparam>
        /// <param name="value">The int value of the enum entry.</param>
        /// <returns>The string representation of the enum entry.</returns>
        public static String GetStringFromValue<T>(Int32 value) {
            // Returns null when the value has no member in T.
            return Enum.GetName(typeof(T), value);
        }

        /// <summary>
        /// Convert an enum string into its associated type, default is Unknown
        /// </summary>
        /// <typeparam name="T">The enum type of the enum spec</typeparam>
        /// <param name="value">The string we want to convert into the enum</param>
        /// <returns>The enum from the string, or Unknown</returns>
        public static T GetEnumFromString<T>(String value)
        {
            T result = default(T);
            // Any enum with a member literally named "Unknown" starts from that member. Elements
            // uses "UNKNOWN" and Results and Sharpness have none, so these start from default(T),
            // the member with value 0.
            if (Enum.IsDefined(typeof(T), Modifiers.Unknown.ToString()))
            {
                result = (T)Enum.Parse(typeof(T), Modifiers.Unknown.ToString());
            }
            try
            {
                // Enum.Parse is case-sensitive here and also accepts numeric strings, so "99"
                // becomes an undefined value instead of the fallback. A null value also lands in
                // the catch.
                result = (T)Enum.Parse(typeof(T), value);
            } catch {
                Type requestedType = typeof(T);
                if (requestedType == typeof(Vsx.Modifiers)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.Modifiers.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.FunctionAttributes)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.FunctionAttributes.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.Attributes)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.Attributes.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.ConstantValues)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.ConstantValues.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.ParameterTypes)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.ParameterTypes.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.Features)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.Features.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.SensorTypes)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.SensorTypes.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.SensorErrors)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.SensorErrors.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.PgvMeasurement)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.PgvMeasurement.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.PcvMeasurement)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.PcvMeasurement.Unknown.ToString());
                }
                if (requestedType == typeof(Vsx.Elements)) {
                    result = (T)Enum.Parse(typeof(T), Vsx.Elements.UNKNOWN.ToString());
                }
                if (requestedType == typeof(Vsx.LogMessageTypes)) {
                    // For LogMessageTypes, an unknown name is logged as INFO.
                    result = (T)Enum.Parse(typeof(T), Vsx.LogMessageTypes.INFO.ToString());
                }
                if (requestedType == typeof(Vsx.Colors)) {
                    // Colors has no Unknown member, so red is the fallback, matching
                    // getCurrentColor.
                    result = (T)Enum.Parse(typeof(T), Vsx.Colors.red.ToString());
                }
                if (requestedType == typeof(Vsx.Sizes)) {
                    // For Sizes, a bad string gives medium (9) instead of Unknown (17), whereas a
                    // string that is missing altogether gives Unknown through the preset above.
                    result = (T)Enum.Parse(typeof(T), Vsx.Sizes.medium.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Convert an enum string into its associated type, without a fallback
        /// </summary>
        /// <typeparam name="T">The enum type of the enum spec</typeparam>
        /// <param name="value">The string we want to convert into the enum</param>
        /// <returns>The enum from the string; a string that names no member of T (or null) throws</returns>
        public static T GetEnumFromStringWithException<T>(String value)
        {
            if (value == null || !Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException("'" + value + "' is not a value of " + typeof(T).Name);
            }
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>
        /// Converts an int value into its enum representation.
        /// </summary>
        /// <typeparam name="T">The enum representation of the value.</typeparam>
        /// <param name="value">The value which should be converted.</param>
        /// <returns>The enum representation</returns>
        public static T GetEnumFromValue<T>(Int32 value) {
            // An undefined value makes GetName return null; parsing null throws and takes the
            // fallback, so 99 for Modifiers gives Unknown.
            return GetEnumFromString<T>(Enum.GetName(typeof(T), value));
        }

        #endregion
    }
}
