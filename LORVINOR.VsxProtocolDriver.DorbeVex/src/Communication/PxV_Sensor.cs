/*
 * Drives one sensor through an IComDevice, sending most requests through a PxVFrameLayer built
 * over the same device, while firmware transfers and some update handshakes write and read the
 * device directly. The sensor is in one of several modes, and most public operations first call
 * ChangeSensorStatus, which asks the sensor for its mode, reconnects if needed and sends the
 * switching frames before the operation's own request. Parameter reads and writes move values
 * between the sensor and two SortedLists keyed by a 32-bit id whose low byte is a sub-index and
 * second byte a parameter number, so SetParameters writes whatever a caller last stored in those
 * lists. Firmware update spans several calls that share mSensorSettings: GetIntoDSPUpdateMode
 * saves and changes port settings, and FinishUpdateDSP restores them.
 */
using LORVINOR.VsxProtocolDriver.DorbeVex.Utility;
using LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    /// <summary>
    /// Keeps the sensor's last known mode in mSensorStatus. ChangeSensorStatus refreshes it from
    /// the device on every call, so methods that check the cached value first avoid that extra
    /// round trip when the mode is unchanged.
    /// </summary>
    internal class PxV_Sensor
    {
        /// <summary>
        /// Holds port settings saved before a temporary change so they can be put back later.
        /// readTimeout is shared by GetImage and GetLineData, and baudrate and writeTimeout are
        /// shared by GetIntoDSPUpdateMode and FinishUpdateDSP, so one of these operations must not
        /// start while another is between its save and its restore.
        /// </summary>
        private struct SensorSettings
        {
            public string comPort;
            public int baudrate;
            public int writeTimeout;
            public int readTimeout;
        }

        private IComDevice mComDevice;

        private PxVFrameLayer mPxVFrameLayer;

        /// <summary>
        /// These enum values are plain indexes from 0 to 0x19; the byte actually sent comes from
        /// GetRequestValue, and the expected answer length from GetResponseLength.
        /// </summary>
        public enum MeasurementRequest : byte
        {
            x = 0x00,       //0
            x_speed = 0x01,//1
            x_y = 0x02, //2
            x_y_speed = 0x03,//3
            warning = 0x04, //4
            error = 0x5,    //5
            PGV_Req_A = 0x06, //6
            x_y_speed_angle = 0x07, // 7
            PGV_Req_B = 0x08,
            marker = 0x09,
            x_y_speed_z = 0x0A,
            PGV_RIGHT_DIRECTION = 0x0B,
            x_extendedSpeed = 0x0C,
            x_y_extendedSpeed = 0x0D,
            ls_protocol1 = 0x0E,
            ls_protocol1_speed = 0x0F,
            ls_protocol2 = 0x10,
            ls_protocol2_speed = 0x11,
            ls_protocol2_marker = 0x12,
            bbh = 0x13,
            sil = 0x14,
            smartrunner_detector = 0x15,
            smartrunner_matcher = 0x16,
            smartrunner_matcher_plus = 0x17,
            hicore = 0x18,
            PGV_Req_Q = 0x19
        }

        /// <summary>
        /// Maps a request to its base request byte, to which GetMeasurement adds HeadAddress. For
        /// example x_y gives 0x90. An unlisted value falls to the default and also yields 0, the
        /// same byte as ls_protocol1.
        /// </summary>
        public static byte GetRequestValue(MeasurementRequest request)
        {
            switch (request)
            {
                case MeasurementRequest.x:
                    return 0x84;
                case MeasurementRequest.x_speed:
                    return 0x88;
                case MeasurementRequest.x_y:
                    return 0x90;
                case MeasurementRequest.x_y_speed:
                    return 0xA0;
                case MeasurementRequest.warning:
                    return 0xC0;
                case MeasurementRequest.error:
                    return 0xC4;
                case MeasurementRequest.PGV_Req_A:
                    return 0xC8;
                case MeasurementRequest.x_y_speed_angle:
                    return 0xCC;
                case MeasurementRequest.PGV_Req_B:
                    return 0xD0;
                case MeasurementRequest.marker:
                    return 0xD4;
                case MeasurementRequest.x_y_speed_z:
                    return 0xE8;
                case MeasurementRequest.PGV_RIGHT_DIRECTION:
                    return 0xE4;
                case MeasurementRequest.x_extendedSpeed:
                    return 0xF4;
                case MeasurementRequest.x_y_extendedSpeed:
                    return 0xF8;
                case MeasurementRequest.ls_protocol1:
                    return 0x00;
                case MeasurementRequest.ls_protocol1_speed:
                    return 0x80;
                case MeasurementRequest.ls_protocol2:
                    return 0x60;
                case MeasurementRequest.ls_protocol2_speed:
                    return 0xE0;
                case MeasurementRequest.ls_protocol2_marker:
                    return 0x70;
                case MeasurementRequest.bbh:
                    return 0xAC;
                case MeasurementRequest.sil:
                    return 0x8C;
                case MeasurementRequest.smartrunner_detector:
                    return 0x8D;
                case MeasurementRequest.smartrunner_matcher:
                    return 0x8E;
                case MeasurementRequest.smartrunner_matcher_plus:
                    return 0x8F;
                case MeasurementRequest.hicore:
                    return 0xFF;
                case MeasurementRequest.PGV_Req_Q:
                    return 0xA0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reverse of GetRequestValue for the bytes listed. Since x_y_speed and PGV_Req_Q both map
        /// to 0xA0 and a switch allows each label once, 0xA0 always comes back as x_y_speed. Any
        /// other byte throws ArgumentException with the value in two hex digits.
        /// </summary>
        public static MeasurementRequest GetRequestFromValue(byte value)
        {
            switch (value)
            {
                case 0x84:
                    return MeasurementRequest.x;
                case 0x88:
                    return MeasurementRequest.x_speed;
                case 0x90:
                    return MeasurementRequest.x_y;
                case 0xA0:
                    return MeasurementRequest.x_y_speed;
                case 0xC0:
                    return MeasurementRequest.warning;
                case 0xC4:
                    return MeasurementRequest.error;
                case 0xC8:
                    return MeasurementRequest.PGV_Req_A;
                case 0xCC:
                    return MeasurementRequest.x_y_speed_angle;
                case 0xD0:
                    return MeasurementRequest.PGV_Req_B;
                case 0xD4:
                    return MeasurementRequest.marker;
                case 0xE8:
                    return MeasurementRequest.x_y_speed_z;
                case 0xE4:
                    return MeasurementRequest.PGV_RIGHT_DIRECTION;
                case 0xF4:
                    return MeasurementRequest.x_extendedSpeed;
                case 0xF8:
                    return MeasurementRequest.x_y_extendedSpeed;
                case 0x00:
                    return MeasurementRequest.ls_protocol1;
                case 0x80:
                    return MeasurementRequest.ls_protocol1_speed;
                case 0x60:
                    return MeasurementRequest.ls_protocol2;
                case 0xE0:
                    return MeasurementRequest.ls_protocol2_speed;
                case 0x70:
                    return MeasurementRequest.ls_protocol2_marker;
                case 0xAC:
                    return MeasurementRequest.bbh;
                case 0x8C:
                    return MeasurementRequest.sil;
                case 0x8D:
                    return MeasurementRequest.smartrunner_detector;
                case 0x8E:
                    return MeasurementRequest.smartrunner_matcher;
                case 0x8F:
                    return MeasurementRequest.smartrunner_matcher_plus;
                case 0xFF:
                    return MeasurementRequest.hicore;
                default:
                    throw new ArgumentException($"Unbekannter Wert: {value:X2}");
            }
        }

        /// <summary>
        /// Gives the number of response bytes expected for a request, which GetMeasurement passes
        /// to PxVRequest. The length follows the request name, not the byte sent, so hicore expects
        /// 25 bytes even though GetMeasurement sends the sil byte for it. Unlisted values give 0.
        /// </summary>
        public static int GetResponseLength(MeasurementRequest request)
        {
            switch (request)
            {
                case MeasurementRequest.x:
                    return 6;
                case MeasurementRequest.x_speed:
                    return 7;
                case MeasurementRequest.x_y:
                    return 8;
                case MeasurementRequest.x_y_speed:
                    return 9;
                case MeasurementRequest.warning:
                    return 6;
                case MeasurementRequest.error:
                    return 6;
                case MeasurementRequest.PGV_Req_A:
                    return 21;
                case MeasurementRequest.x_y_speed_angle:
                    return 11;
                case MeasurementRequest.PGV_Req_B:
                    return 61;
                case MeasurementRequest.marker:
                    return 6;
                case MeasurementRequest.x_y_speed_z:
                    return 6;
                case MeasurementRequest.PGV_RIGHT_DIRECTION:
                    return 3;
                case MeasurementRequest.x_extendedSpeed:
                    return 8;
                case MeasurementRequest.x_y_extendedSpeed:
                    return 10;
                case MeasurementRequest.ls_protocol1:
                    return 6;
                case MeasurementRequest.ls_protocol1_speed:
                    return 8;
                case MeasurementRequest.ls_protocol2:
                    return 4;
                case MeasurementRequest.ls_protocol2_speed:
                    return 5;
                case MeasurementRequest.ls_protocol2_marker:
                    return 4;
                case MeasurementRequest.bbh:
                    return 40;
                case MeasurementRequest.sil:
                    return 40;
                case MeasurementRequest.smartrunner_detector:
                    return 4;
                case MeasurementRequest.smartrunner_matcher:
                    return 11;
                case MeasurementRequest.smartrunner_matcher_plus:
                    return 11;
                case MeasurementRequest.hicore:
                    return 25;
                case MeasurementRequest.PGV_Req_Q:
                    return 24;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// These values are the request bytes themselves; GetColor adds HeadAddress and expects a
        /// 2-byte answer.
        /// </summary>
        public enum ColorRequest : byte
        {
            PGV_COLOR_BLUE = 0xC4,
            PGV_COLOR_GREEN = 0x88,
            PGV_COLOR_RED = 0x90
        }

        /// <summary>
        /// Request bytes for lane selection; GetLaneSelection adds HeadAddress and expects a 3-byte
        /// answer.
        /// </summary>
        public enum LaneSelection : byte
        {
            PGV_LANE_LEFT = 0xE8,
            PGV_LANE_RIGHT = 0xE4,
            PGV_LANE_FIRST = 0xEC,
            PGV_LANE_UNDEFINED = 0xE0
        }

        /// <summary>
        /// Values for the command byte that follows the length byte in parameter-mode frames.
        /// GetParameters and GetParameterValue test ids against this enum with Enum.IsDefined, so a
        /// parameter number equal to any value here, including 0x00, is not read from the sensor.
        /// </summary>
        public enum Commands : byte
        {
            CMD_SOFTWAREUPDATE = 0xF0,
            CMD_SENDIMAGE = 0xE0,
            CMD_CLEAR_ERROR_SECTOR = 0xE1,
            CMD_RESERVED = 0xF1,
            CMD_WHITEBALANCE = 0xF2,
            CMD_CHANGEPARAMETERS_FLASH = 0xF3,
            CMD_OUTPUTRAWDATA = 0xF4,
            CMD_NEXTMULTIBLOCKREQ = 0xF5,
            CMD_FIXEEPROMPARAMETERS = 0xF6,
            CMD_FIRMWAREUPDATE = 0xF7,
            CMD_CALIBRATE_SENSOR_OFFSET = 0xF8,
            CMD_GET_SET_PARAMETERSET = 0xFB,
            CMD_CHECKIFINPARAMETERMODE = 0xFE,
            CMD_QUITPROPRIETARYPROTOCOL = 0xFF,
            CMD_UNKNOWN = 0x00,
            CMD_GET_LINE = 0xE5
        }

        public enum ImageParameter
        {
            none = 0x00,
            triggeredImage = 0x01,
            debugInfo = 0x02,
            decoderWork = 0x04,
            pixelBrightness = 0x08,
            showMarkers = 0x10,
            showErasedCodes = 0x20,
            showSearchFrames = 0x40,
            reedSolomonResults = 0x80,

            sendLastImg = 0x100,
            sendLastValidImg = 0x200,

            send1stImgWithoutLane = 0x300,
            send1stImgWithLane = 0x400,

            lastPosition = 0x4000,
            timestamp = 0x8000
        }

        public enum ImageResolution : byte
        {
            full = 0,
            halfHfullV = 1,
            fullHhalfV = 2,
            half = 3,
            quarter = 4
        }

        /// <summary>
        /// getSensorStatus only ever reports unknown, requestModus, parameterModus or disconnected;
        /// fieldbusModus is known only because ChangeSensorStatus stored it after switching.
        /// </summary>
        public enum SensorStatus
        {
            unknown = 0x00,
            requestModus = 0x01,
            disconnected = 0x02,
            parameterModus = 0x03,
            fieldbusModus = 0x04
        }

        /// <summary>
        /// Cached parameter values keyed by the 32-bit id. A null entry marks a parameter whose
        /// read failed, and SetParameters skips such entries.
        /// </summary>
        private SortedList<uint, byte[]> mParameterList;
        private SortedList<uint, byte[]> mFieldbusParameterList;

        private SensorStatus mSensorStatus;

        public InterfaceEnum mInterface;
        public SensorEnum mSensorType;

        private SensorSettings mSensorSettings;

        /// <summary>
        /// Lookup table for ChangeBaudrate; indexes 0 to 3 hold 0, and index 4 to 9 hold rates from
        /// 38400 to 460800.
        /// </summary>
        private int[] baudrates = new int[] { 0, 0, 0, 0, 38400, 57600, 76800, 115200, 230400, 460800 };

        /// <summary>
        /// The starting mode is taken from the device's Connected flag without asking the sensor,
        /// so a connected sensor is assumed to be in request mode until ChangeSensorStatus checks.
        /// </summary>
        public PxV_Sensor(IComDevice comDevice)
        {
            this.mParameterList = new SortedList<uint, byte[]>();
            this.mFieldbusParameterList = new SortedList<uint, byte[]>();
            this.mComDevice = comDevice;
            if (this.mComDevice.Connected)
            {
                this.mSensorStatus = SensorStatus.requestModus;
            }
            else
            {
                this.mSensorStatus = SensorStatus.disconnected;
            }
            // The frame layer wraps the same device, so direct mComDevice reads and writes
            // elsewhere share its stream and timeouts.
            this.mPxVFrameLayer = PxVFrameLayer.create(comDevice);
        }

        public InterfaceEnum Interface
        {
            set => mInterface = value;
            get => mInterface;
        }


        public SensorEnum SensorType
        {
            set => mSensorType = value;
            get => mSensorType;
        }

        public bool HasDataMatrixQualityValues { get; set; }

        public bool HasLineFinderQualityValues { get; set; }

        public bool FeaturesAvailable { get; set; }    

        /// <summary>
        /// Returns the live list, not a copy, so values a caller stores here are what SetParameters
        /// sends.
        /// </summary>
        public SortedList<uint, byte[]> ParameterList
        {
            get
            {
                return this.mParameterList;
            }
        }
        public SortedList<uint, byte[]> FieldbusParameterList
        {
            get
            {
                return this.mFieldbusParameterList;
            }
        }

        /// <summary>
        /// Stored in the frame layer; the getter is read whenever a request byte is built, and its
        /// value is added to the base byte of measurement, color, lane and mode-switch requests.
        /// </summary>
        public byte HeadAddress
        {
            set => this.mPxVFrameLayer.HeadAddress = value;
            get => this.mPxVFrameLayer.HeadAddress;
        }

        /// <summary>
        /// Reads each id in parameterToGet into the matching list, storing the payload on success
        /// or null after the tries run out. Ids whose parameter number is a Commands value only get
        /// an empty placeholder. A sensor that does not answer at all throws SensorException, while
        /// rejected parameters are returned in failedParameters as pairs of parameter number and
        /// error byte.
        /// </summary>
        public void GetParameters(uint[] parameterToGet, ParameterType parameterType, out List<KeyValuePair<uint, byte>> failedParameters)
        {
            failedParameters = new List<KeyValuePair<uint, byte>>();
            try
            {
                if (parameterType == ParameterType.Fieldbus)
                {
                    // 61440 is 0xF000, parameter 0xF0 with sub-index 0. A lone request for it
                    // leaves the mode as it is, which costs nothing since 0xF0 is a Commands value
                    // and is never sent anyway.
                    if ((parameterToGet.Length == 1 && parameterToGet[0] != 61440) || parameterToGet.Length > 1)
                    {
                        this.ChangeSensorStatus(SensorStatus.fieldbusModus);
                    }
                }
                else
                {
                    this.ChangeSensorStatus(SensorStatus.parameterModus);
                }
            }
            catch (SensorException)
            {
                throw;
            }

            byte[] idBytes;
            byte[] requestFrame;
            PxVRequest pxvrequest = null;
            SortedList<uint, byte[]> parameterList;

            if (parameterType == ParameterType.Fieldbus)
            {
                parameterList = this.mFieldbusParameterList;
            }
            else
            {
                parameterList = this.mParameterList;
            }

            int retryCounter = 0;
            for (int i = 0; i < parameterToGet.Length; i++)
            {
                // BitConverter.GetBytes is little-endian on the usual hosts, so idBytes[0] is the
                // sub-index and idBytes[1] the parameter number. For example, 768 = 0x0300 gives
                // sub-index 0 and parameter 3, and is sent as {128, 0x03}.
                idBytes = BitConverter.GetBytes(parameterToGet[i]);
                // idBytes[1] is a byte and Commands has a byte base, so IsDefined compares by
                // value; for example id 0xF300 matches CMD_CHANGEPARAMETERS_FLASH.
                if (Enum.IsDefined(typeof(Commands), idBytes[1]))
                {
                    // An existing cached value is kept; only a missing id gets a zeroed
                    // placeholder, 1 byte for fieldbus and 8 bytes otherwise.
                    if (!parameterList.ContainsKey(parameterToGet[i]))
                    {
                        if (parameterType == ParameterType.Fieldbus)
                        {
                            parameterList[parameterToGet[i]] = new byte[1];
                        }
                        else
                        {
                            parameterList[parameterToGet[i]] = new byte[8];
                        }
                    }
                }
                else
                {
                    // Each id gets up to three tries; setting retryCounter to 3 is how success or
                    // a final failure ends the do-while.
                    retryCounter = 0;
                    do
                    {
                        // In each read frame the first byte is 0x80 plus the count of bytes that
                        // follow the parameter number: 0 for a plain parameter, 2 for parameter
                        // 0x3F and 4 for one with a sub-index. For example id 0x3F02 sends {130,
                        // 0x3F, 0x02, 0}.
                        if (idBytes[1] == 0x3F)
                        {
                            requestFrame = new byte[4];
                            requestFrame[0] = 130;
                            requestFrame[1] = idBytes[1];
                            requestFrame[2] = idBytes[0];
                            requestFrame[3] = 0;
                        }
                        else if (idBytes[0] == 0)
                        {
                            requestFrame = new byte[2];
                            requestFrame[0] = 128;
                            requestFrame[1] = idBytes[1];
                        }
                        else
                        {
                            requestFrame = new byte[6];
                            requestFrame[0] = 132;
                            requestFrame[1] = idBytes[1];
                            requestFrame[2] = idBytes[0];
                            requestFrame[3] = 0;
                            requestFrame[4] = 0;
                            requestFrame[5] = 0;
                        }

                        pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(requestFrame, null, PxVRequest.RequestType.Parameter));
                        // 16128 is 0x3F00, so results for parameter 0x3F land under sub-index 0
                        // whatever sub-index was asked for. The change is written into the
                        // caller's array.
                        if (idBytes.Length > 1 && idBytes[1] == 0x3F)
                        {
                            parameterToGet[i] = 16128;
                        }

                        // A failed or timed-out transfer ends the whole call at once, leaving ids
                        // after this one unread.
                        if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                        {
                            throw new SensorException(SensorErrors.Uninitialized, "Sensor not responding");
                        }
                        if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.timeout)
                        {
                            throw new SensorException(SensorErrors.Uninitialized, "Sensor not responding");
                        }
                        // A response is treated as rejected when its second byte is 0x53 or it
                        // does not echo the requested parameter number.
                        if (pxvrequest.mResponseData[1] == 0x53 || pxvrequest.mRequestData[1] != pxvrequest.mResponseData[1])
                        {
                            if (retryCounter < 3)
                            {
                                // Error byte 6 ends the tries at once; any other code waits 100 ms
                                // and tries again, so a parameter takes at most three requests and
                                // 300 ms of waiting.
                                if (pxvrequest.mResponseData[2] == 6)
                                {
                                    retryCounter = 3;
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                    retryCounter++;
                                }
                            }
                            if (retryCounter == 3)
                            {
                                // The null entry records the failed read. Parameters 0x58 and 0x59
                                // are marked null but are not reported in failedParameters.
                                parameterList[parameterToGet[i]] = null;

                                if (pxvrequest.mRequestData[1] != 0x58 && pxvrequest.mRequestData[1] != 0x59)
                                {
                                    failedParameters.Add(new KeyValuePair<uint, byte>(pxvrequest.mRequestData[1], pxvrequest.mResponseData[2]));
                                }
                            }
                        }
                        else
                        {
                            // PxvMessage strips the frame header; only the payload is cached.
                            PxvMessage parameterresponse = new PxvMessage(pxvrequest.mResponseData);
                            parameterList[parameterToGet[i]] = parameterresponse.GetPayload();
                            retryCounter = 3;
                        }
                    } while (retryCounter < 3);
                }
            }
        }

        /// <summary>
        /// Single-id form of GetParameters that returns the payload, or an empty array on rejection
        /// or for a Commands id. Unlike GetParameters, it switches to fieldbus mode for every
        /// fieldbus id, 61440 included.
        /// </summary>
        public byte[] GetParameterValue(uint parameterToGet, ParameterType parameterType)
        {
            try
            {
                if (parameterType == ParameterType.Fieldbus)
                {
                    this.ChangeSensorStatus(SensorStatus.fieldbusModus);
                }
                else
                {
                    this.ChangeSensorStatus(SensorStatus.parameterModus);
                }
            }
            catch (SensorException)
            {
                throw;
            }

            byte[] idBytes;
            byte[] requestFrame;
            PxVRequest pxvrequest = null;
            SortedList<uint, byte[]> parameterList;

            if (parameterType == ParameterType.Fieldbus)
            {
                parameterList = this.mFieldbusParameterList;
            }
            else
            {
                parameterList = this.mParameterList;
            }

            int retryCounter = 0;
            idBytes = BitConverter.GetBytes(parameterToGet);
            // For a Commands id a placeholder may be created, but the method still returns an
            // empty array, not the cached value.
            if (Enum.IsDefined(typeof(Commands), idBytes[1]))
            {
                if (!parameterList.ContainsKey(parameterToGet))
                {
                    if (parameterType == ParameterType.Fieldbus)
                    {
                        parameterList[parameterToGet] = new byte[1];
                    }
                    else
                    {
                        parameterList[parameterToGet] = new byte[8];
                    }
                }
            }
            else
            {
                retryCounter = 0;
                do
                {
                    if (idBytes[1] == 0x3F)
                    {
                        requestFrame = new byte[4];
                        requestFrame[0] = 130;
                        requestFrame[1] = idBytes[1];
                        requestFrame[2] = idBytes[0];
                        requestFrame[3] = 0;
                    }
                    else if (idBytes[0] == 0)
                    {
                        requestFrame = new byte[2];
                        requestFrame[0] = 128;
                        requestFrame[1] = idBytes[1];
                    }
                    else
                    {
                        requestFrame = new byte[6];
                        requestFrame[0] = 132;
                        requestFrame[1] = idBytes[1];
                        requestFrame[2] = idBytes[0];
                        requestFrame[3] = 0;
                        requestFrame[4] = 0;
                        requestFrame[5] = 0;
                    }

                    pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(requestFrame, null, PxVRequest.RequestType.Parameter));
                    if (idBytes.Length > 1 && idBytes[1] == 0x3F)
                    {
                        // As in GetParameters, a parameter 0x3F result is stored under 16128
                        // (0x3F00); only the local copy of the id changes.
                        parameterToGet = 16128;
                    }

                    if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                    {
                        throw new SensorException(SensorErrors.Uninitialized, "Sensor not responding");
                    }
                    if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.timeout)
                    {
                        throw new SensorException(SensorErrors.Uninitialized, "Sensor not responding");
                    }
                    if (pxvrequest.mResponseData[1] == 0x53 || pxvrequest.mRequestData[1] != pxvrequest.mResponseData[1])
                    {
                        if (retryCounter < 3)
                        {
                            if (pxvrequest.mResponseData[2] == 6)
                            {
                                retryCounter = 3;
                            }
                            else
                            {
                                Thread.Sleep(100);
                                retryCounter++;
                            }
                        }
                        if (retryCounter == 3)
                        {
                            // After the third rejection, or at once on error byte 6, the cache
                            // entry becomes null and the caller gets an empty array, which it
                            // cannot tell apart from a Commands id.
                            parameterList[parameterToGet] = null;
                            return Array.Empty<byte>();
                        }
                    }
                    else
                    {
                        PxvMessage parameterresponse = new PxvMessage(pxvrequest.mResponseData);
                        parameterList[parameterToGet] = parameterresponse.GetPayload();
                        retryCounter = 3;
                        return parameterList[parameterToGet];
                    }
                } while (retryCounter < 3);
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Writes the cached value of each id in parameter to the sensor in the given order and
        /// collects failures as pairs of parameter number and error byte. responseData holds the
        /// payload of the last request's response only, so with several ids it reflects the final
        /// one.
        /// </summary>
        public void SetParameters(uint[] parameter, ParameterType parameterType, out List<KeyValuePair<uint, byte>> failList, out byte[] responseData)
        {
            failList = new List<KeyValuePair<uint, byte>>();
            responseData = new byte[0];

            // A null array returns at once with an empty failList and responseData, and without
            // changing mode.
            if (parameter == null)
            {
                return;
            }

            List<uint> parameterList = new List<uint>();
            parameterList.AddRange(parameter);

            if (parameterType == ParameterType.Fieldbus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.fieldbusModus);
            }
            else
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.parameterModus);
            }

            byte[] idBytes;
            byte[] requestFrame;
            PxVRequest pxvrequest = null;

            int retryCounter = 0;
            SortedList<uint, byte[]> localList;
            if (parameterType == ParameterType.Fieldbus)
            {
                localList = this.mFieldbusParameterList;
                // Both modes use a 3000 ms read timeout for the writes, and the method does not
                // set it back.
                mComDevice.ReadTimeout = 3000;
            }
            else
            {
                localList = this.mParameterList;
                mComDevice.ReadTimeout = 3000;
            }

            foreach (uint value in parameterList)
            {
                retryCounter = 0;
                do
                {
                    idBytes = BitConverter.GetBytes(value);

                    try
                    {
                        // Inside a do-while, continue jumps to the loop test; with retryCounter at
                        // 3 the loop ends, so an id whose cached value is null, such as one whose
                        // read failed, is not written.
                        if (idBytes.Length == 0 || localList[value] == null)
                        {
                            retryCounter = 3;
                            continue;
                        }
                    } catch(Exception)
                    {
                    }

                    // Write frames lead with the value's length instead of 0x80 plus a count. With
                    // sub-index 0 the frame is {length, parameter, value}; for example a 3-byte
                    // value for parameter 0x05 gives {3, 0x05, v0, v1, v2}.
                    if (idBytes[0] == 0)
                    {
                        if (localList[value].Length > 127)
                        {
                            requestFrame = new byte[localList[value].Length + 6];
                            requestFrame[0] = 127;
                            requestFrame[1] = idBytes[1];

                            Array.Copy(BitConverter.GetBytes(localList[value].Length), 0, requestFrame, 2, 4);
                            Array.Copy(localList[value], 0, requestFrame, 6, localList[value].Length);
                        }
                        else
                        {
                            requestFrame = new byte[localList[value].Length + 2];
                            requestFrame[0] = (byte)(localList[value].Length);
                            requestFrame[1] = idBytes[1];

                            Array.Copy(localList[value], 0, requestFrame, 2, localList[value].Length);
                        }
                    }
                    else
                    {
                        // With a sub-index the frame is {length, parameter, sub-index, value}; the
                        // length is cast to a byte and this form has no long-length variant.
                        requestFrame = new byte[localList[value].Length + 3];
                        requestFrame[0] = (byte)(localList[value].Length);
                        requestFrame[1] = idBytes[1];
                        requestFrame[2] = idBytes[0];

                        Array.Copy(localList[value], 0, requestFrame, 3, localList[value].Length);
                    }

                    pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(requestFrame, null, PxVRequest.RequestType.Parameter));

                    // No response at all is reported with error byte 18 and no retry.
                    if (pxvrequest.mResponseData == null)
                    {
                        failList.Add(new KeyValuePair<uint, byte>(requestFrame[1], 18));
                        retryCounter = 3;
                    }
                    else if (pxvrequest.mResponseData[1] == 0x53)
                    {
                        // Error byte 30 ends the tries at once; other rejections retry up to three
                        // requests in total, 10 ms apart, and the failure is recorded only after
                        // the last one.
                        if (pxvrequest.mResponseData[2] == 30)
                        {
                            retryCounter = 3;
                        }
                        else if (retryCounter < 3)
                        {
                            retryCounter++;
                        }

                        if (retryCounter == 3)
                        {
                            failList.Add(new KeyValuePair<uint, byte>(pxvrequest.mRequestData[1], pxvrequest.mResponseData[2]));
                        }
                    }
                    else
                    {
                        // Any response other than 0x53 counts as success; unlike the read path,
                        // the echoed parameter number is not checked.
                        retryCounter = 3;
                    }
                    if (retryCounter < 3)
                    {
                        Thread.Sleep(10);
                    }
                } while (retryCounter < 3);
            }

            // responseLength comes from the frame layer. The header is 6 bytes when the low seven
            // bits of the first byte are 127 and 2 otherwise. If the response is too short,
            // responseData keeps its zero-filled length instead of the payload.
            if (pxvrequest != null && pxvrequest.responseLength > 0)
            {
                // remove response code and success header bytes from response
                responseData = new byte[pxvrequest.responseLength];
                int responseOffset = ((pxvrequest.mResponseData[0] & 127) == 127) ? 6 : 2; // remove success header bytes from response
                if (pxvrequest.mResponseData.Length >= pxvrequest.responseLength + responseOffset)
                {
                    Array.Copy(pxvrequest.mResponseData, responseOffset, responseData, 0, (int)pxvrequest.responseLength);
                }
            }
        }


        /// <summary>
        /// Requests an image in parameter mode with a 10-byte frame {0x08, CMD_SENDIMAGE, eight
        /// parameter bytes}; 0x08 is the count of parameter bytes. imageParameters must hold at
        /// least 8 bytes, or Array.Copy throws. The whole response, header included, is returned,
        /// or null on failure or rejection.
        /// </summary>
        public byte[] GetImage(byte[] imageParameters)
        {
            this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.parameterModus);

            byte[] request = new byte[10];
            request[0] = 0x08;
            request[1] = (byte)Commands.CMD_SENDIMAGE;
            Array.Copy(imageParameters, 0, request, 2, request.Length - 2);

            PxVRequest pxvrequest;
            // Serial links get 10 s and other devices 3 s to deliver the image; the previous
            // timeout is saved in mSensorSettings and put back right after the request.
            ComPortManager cpm = this.mComDevice as ComPortManager;
            if (cpm != null)
            {
                mSensorSettings.readTimeout = cpm.ReadTimeout;
                cpm.ReadTimeout = 10000;
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                cpm.ReadTimeout = mSensorSettings.readTimeout;
            }
            else
            {
                mSensorSettings.readTimeout = mComDevice.ReadTimeout;
                mComDevice.ReadTimeout = 3000;
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                mComDevice.ReadTimeout = mSensorSettings.readTimeout;
            }

            if (pxvrequest != null && pxvrequest.mStatus != LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed 
                && pxvrequest.mResponseData != null && pxvrequest.mResponseData.Length > 1 && pxvrequest.mResponseData[1] != 0x53)
            {
                return pxvrequest.mResponseData;
            } 
            return null;
        }

        /// <summary>
        /// Requests line data with {0x00, CMD_GET_LINE} in parameter mode and returns the raw
        /// response, or null on failure or a 0x53 rejection. Only a serial link gets the longer 10
        /// s timeout; other devices keep their current one.
        /// </summary>
        public byte[] GetLineData()
        {
            this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.parameterModus);

            byte[] request = new byte[2];
            request[0] = 0x00;
            request[1] = (byte)Commands.CMD_GET_LINE;

            PxVRequest pxvrequest = null;
            ComPortManager cpm = this.mComDevice as ComPortManager;
            if (cpm != null)
            {
                mSensorSettings.readTimeout = cpm.ReadTimeout;
                cpm.ReadTimeout = 10000;
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                cpm.ReadTimeout = mSensorSettings.readTimeout;
            } else
            {
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
            }

            if (pxvrequest != null && pxvrequest.mStatus != LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed
                && pxvrequest.mResponseData != null && pxvrequest.mResponseData.Length > 1 && pxvrequest.mResponseData[1] != 0x53)
            {
                return pxvrequest.mResponseData;
            }
            return null;
        }
        /// <summary>
        /// Starts white balance in parameter mode, then polls until the sensor stops reporting 2.
        /// It returns the third response byte of the last poll, or 0 if the start request did not
        /// succeed.
        /// </summary>
        public int RunWhitebalanceTest()
        {
            int result = 0;

            this.ChangeSensorStatus(SensorStatus.parameterModus);
            PxVRequest pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { 0x00, (byte)Commands.CMD_WHITEBALANCE }, new int[] { 4 }, PxVRequest.RequestType.Parameter));
            if (pxvrequest == null || pxvrequest.mStatus != LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success)
            {
                return result;
            }

            // Polls every 500 ms with {0x80, 0x70}, expecting 8 bytes. A short response leaves
            // result at its previous value, and there is no limit on the number of polls.
            do
            {
                Thread.Sleep(500);
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { 0x80, 0x70 }, new int[] { 8 }, PxVRequest.RequestType.stdRequest));
                if (pxvrequest != null && pxvrequest.mResponseData.Length > 2)
                {
                    result = pxvrequest.mResponseData[2];
                }
            } while (result == 2);

            return result;
        }

        /// <summary>
        /// Sends {0x80, startCommand} in parameter mode and expects 0x1F (31) bytes. The output
        /// drops the first two and the last byte, so a 31-byte response yields 28 bytes. The data
        /// is copied before the status is checked, and the return value tells whether it is valid.
        /// </summary>
        public bool GetSharpness(byte startCommand, out byte[] resultData)
        {
            // The cached mode is checked first, so ChangeSensorStatus and its status query run
            // only when the cache shows another mode.
            if (mSensorStatus != SensorStatus.parameterModus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.parameterModus);
            }

            PxVRequest pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { 0x80, startCommand },
                new[] { 0x1F }, PxVRequest.RequestType.stdRequest));

            resultData = new byte[pxvrequest.mResponseData.Length - 3];
            Array.Copy(pxvrequest.mResponseData, 2, resultData, 0, resultData.Length);

            return (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success);
        }

        /// <summary>
        /// Sends the single byte 0xF4 in request mode, expects 4 bytes and copies the whole
        /// response. The bool reports whether the request succeeded.
        /// </summary>
        public bool GetCounter(out byte[] counterData)
        {
            if (mSensorStatus != SensorStatus.requestModus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.requestModus);
            }

            PxVRequest pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(new byte[]{ 0xF4 },
                new[] { 4 }, PxVRequest.RequestType.stdRequest));
            
            counterData = new byte[pxvrequest.mResponseData.Length];
            Array.Copy(pxvrequest.mResponseData, counterData, counterData.Length);

            return (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success);
        }




        /// <summary>
        /// Sends one measurement request byte and returns the raw response in resultData, or false
        /// with an empty array if the request did not succeed.
        /// </summary>
        public bool GetMeasurement(MeasurementRequest posReqName, out byte[] resultData)
        {
            resultData = new byte[0];
            if (mSensorStatus != SensorStatus.requestModus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.requestModus);
            }

            Byte[] pos_Req = new byte[1];
            byte posReqValue = GetRequestValue(posReqName);

            // Some requests reuse another request's byte: hicore sends the sil byte 0x8C and the
            // three smartrunner requests send the x byte 0x84. Comparison is by byte value, so
            // PGV_Req_Q, which shares 0xA0 with x_y_speed, takes the default branch.
            if (posReqValue == GetRequestValue(MeasurementRequest.hicore))
            {
                pos_Req[0] = (byte)(GetRequestValue(MeasurementRequest.sil) + this.HeadAddress);
            }
            else if (posReqValue == GetRequestValue(MeasurementRequest.smartrunner_detector))
            {
                pos_Req[0] = (byte)(GetRequestValue(MeasurementRequest.x) + this.HeadAddress);
            }
            else if (posReqValue == GetRequestValue(MeasurementRequest.smartrunner_matcher))
            {
                pos_Req[0] = (byte)(GetRequestValue(MeasurementRequest.x) + this.HeadAddress);
            }
            else if (posReqValue == GetRequestValue(MeasurementRequest.smartrunner_matcher_plus))
            {
                pos_Req[0] = (byte)(GetRequestValue(MeasurementRequest.x) + this.HeadAddress);
            }
            else
            {
                // The head address is added with byte wraparound; for example x_y (0x90) with head
                // address 1 sends 0x91.
                pos_Req[0] = (byte)(posReqValue + this.HeadAddress);
            }

            PxVRequest pxvrequest;
            // The expected length follows the requested name, not the substituted byte, so
            // smartrunner_matcher sends 0x84 but waits for 11 bytes.
            int responseLen = GetResponseLength(posReqName);

            // The PCV_LS_221 sensor type is sent as a request type without a checksum; all other
            // types use the standard request.
            if (mSensorType == SensorEnum.PCV_LS_221)
            {
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(pos_Req, new int[] { responseLen }, PxVRequest.RequestType.stdRequestNoChecksum));
            }
            else
            {
                pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(pos_Req, new int[] { responseLen }, PxVRequest.RequestType.stdRequest));
            }
                

            if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success)
            {
                resultData = pxvrequest.mResponseData;
            }
            else
            {
                return false;
            }

            return true;
        }

        public byte[] GetColor(ColorRequest colorReq)
        {
            if (mSensorStatus != SensorStatus.requestModus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.requestModus);
            }

            Byte[] pos_Req = new byte[1];
            pos_Req[0] = (byte)((byte)colorReq + (byte)this.HeadAddress);
            PxVRequest pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(pos_Req, new int[] { 2 }, PxVRequest.RequestType.stdRequest));
            if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success)
            {
                return pxvrequest.mResponseData;
            }

            throw new SensorException(SensorErrors.MeasurementFailed, "Measurement Request not successful");
        }

        public byte[] GetLaneSelection(LaneSelection laneSelection)
        {
            if (mSensorStatus != SensorStatus.requestModus)
            {
                this.mSensorStatus = this.ChangeSensorStatus(SensorStatus.requestModus);
            }

            Byte[] pos_Req = new byte[1];
            pos_Req[0] = (byte)((byte)laneSelection + (byte)this.HeadAddress);
            PxVRequest pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(pos_Req, new int[] { 3 }, PxVRequest.RequestType.stdRequest));
            if (pxvrequest.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.success)
            {
                return pxvrequest.mResponseData;
            }

            throw new SensorException(SensorErrors.MeasurementFailed, "Measurement Request not successful");
        }

        /// <summary>
        /// Brings the sensor into desiredStatus and returns it, throwing SensorException when a
        /// switching frame fails. The real mode is queried on every call, so each call costs at
        /// least one round trip. Leaving parameter or fieldbus mode always passes through request
        /// mode, which adds at least a one-second wait.
        /// </summary>
        public SensorStatus ChangeSensorStatus(SensorStatus desiredStatus)
        {
            if (desiredStatus == SensorStatus.unknown)
            {
                throw new ArgumentException("Desired Sensor State can not be unknown");
            }

            // A disconnected device is connected, and an unrecognised answer leads to a flush of
            // the input buffer and a full reconnect, each followed by a fresh status query.
            this.mSensorStatus = this.getSensorStatus();

            if (mSensorStatus == SensorStatus.disconnected)
            {
                this.mComDevice.Connect();
                this.mSensorStatus = this.getSensorStatus();
            }

            if (mSensorStatus == SensorStatus.unknown)
            {
                mComDevice.DiscardInBuffer();
                mComDevice.Disconnect();
                mComDevice.Connect();
                this.mSensorStatus = this.getSensorStatus();
            }

            // Going back to request mode takes two frames: {0x00, 0xFD}, whose result is ignored,
            // then {0x00, 0xFF}, whose failure throws; 0xFF is the value of
            // Commands.CMD_QUITPROPRIETARYPROTOCOL.
            if ((mSensorStatus == SensorStatus.fieldbusModus && desiredStatus != SensorStatus.fieldbusModus) || (mSensorStatus == SensorStatus.parameterModus && desiredStatus != SensorStatus.parameterModus))
            {
                this.sendSensorStateChange(new[] { (byte)0x00, (byte)0xFD });
                if (this.sendSensorStateChange(new[] { (byte)0x00, (byte)0xFF }).mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.CommunicationProblem, "get into request mode failed!");
                }
                // The sensor is given one second after the switch before the next frame.
                Thread.Sleep(1000);
                this.mSensorStatus = SensorStatus.requestModus;
            }

            if (desiredStatus == this.mSensorStatus)
            {
                return desiredStatus;
            }

            // Parameter mode is entered with the single byte 0xA8 plus HeadAddress, so head
            // address 2 sends 0xAA; a 10 ms pause follows.
            if (desiredStatus == SensorStatus.parameterModus)
            {
                byte get_ParamMode = (byte)0xA8;
                get_ParamMode += (byte)this.HeadAddress;
                if (this.sendSensorStateChange(new[] { get_ParamMode }).mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.CommunicationProblem, "get into parameter mode failed!");
                }
                Thread.Sleep(10);
            }
            else if (desiredStatus == SensorStatus.requestModus)
            {
                // Reached when the sensor is in request mode's place but was not recognised as
                // such, for example after a reconnect gave unknown; the same two-frame sequence
                // and one-second wait apply.
                this.sendSensorStateChange(new[] { (byte)0x00, (byte)0xFD });
                if (this.sendSensorStateChange(new[] { (byte)0x00, (byte)0xFF }).mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.CommunicationProblem, "get into request mode failed!");
                }
                Thread.Sleep(1000);
            }
            else if (desiredStatus == SensorStatus.fieldbusModus)
            {
                // Fieldbus mode is entered with 0xA9 plus HeadAddress, without a pause.
                byte get_FieldbusMode = (byte)0xA9;
                get_FieldbusMode += (byte)this.HeadAddress;
                if (this.sendSensorStateChange(new[] { get_FieldbusMode }).mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.CommunicationProblem, "get into fieldbus mode failed!");
                }
            }

            // The cache is set without a fresh query; later calls trust it until the next
            // ChangeSensorStatus reads the device again.
            this.mSensorStatus = desiredStatus;
            return desiredStatus;
        }

        /// <summary>
        /// Sends a mode-switch frame expecting 4 bytes and returns the last Request, retrying while
        /// it failed or the answer's second byte is 0x53. Most frames get up to three tries, but a
        /// frame whose second byte is 0xFD starts the counter at 2 and so is sent once.
        /// </summary>
        private Request sendSensorStateChange(byte[] reqBytes)
        {
            Request request;
            int counter = 0;
            
            if (reqBytes != null && reqBytes.Length > 1 && reqBytes[1] == 0xFD)
            counter = 2;
            do
            {
                request = this.mPxVFrameLayer.sendRequest(new PxVRequest(reqBytes, new int[] { 4 }, PxVRequest.RequestType.stdRequest));
                counter++;
            } while ((counter < 3) &&
               (request.mStatus ==  LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed || request.mResponseData[1] == 0x53));
            return request;
        }

        /// <summary>
        /// Asks the sensor for its mode with {0x00, 0xFE}, the value of
        /// Commands.CMD_CHECKIFINPARAMETERMODE, expecting 4 bytes, and maps the answer to a status
        /// without touching the cache, except in the 0x53 case.
        /// </summary>
        private SensorStatus getSensorStatus()
        {
            if (!this.mComDevice.Connected)
            {
                return SensorStatus.disconnected;
            }

            Request request = this.mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { (byte)0x00, (byte)0xFE }, new int[] { 4 }, PxVRequest.RequestType.stdRequest));

            // A failed query is taken to mean request mode.
            if (request.mStatus == LORVINOR.VsxProtocolDriver.DorbeVex.Communication.Request.RequestStatus.failed)
            {
                Thread.Sleep(10);
                return SensorStatus.requestModus;
            }

            // A second byte of 0xAC is read as parameter mode; any byte other than 0xAC or 0x53
            // yields unknown, which makes ChangeSensorStatus reconnect.
            if (request.mResponseData[1] == 0xAC)
            {
                return SensorStatus.parameterModus;
            }

            // A 0x53 answer means request mode, unless the cache says fieldbus mode. Then the
            // cache is set to request mode, and after a 5 s wait the query is repeated once; with
            // the cache already changed, that repeat cannot recurse again.
            if (request.mResponseData[1] == 0x53)
            {
                if (this.mSensorStatus != SensorStatus.fieldbusModus)
                {
                    return SensorStatus.requestModus;
                }

                this.mSensorStatus = SensorStatus.requestModus;
                Thread.Sleep(5000);
                return getSensorStatus();
            }

            return SensorStatus.unknown;
        }

        /// <summary>
        /// Puts the sensor into firmware-update mode over a serial link and returns false for any
        /// other device. The port settings it changes are saved in mSensorSettings for
        /// FinishUpdateDSP to restore. Success means the second of four bytes read back is 0xAC.
        /// </summary>
        public bool GetIntoDSPUpdateMode()
        {
            ComPortManager cpm = this.mComDevice as ComPortManager;
            if (cpm == null)
            {
                return false;
            }

            byte[] response = new byte[4];
            // The SmartRunner types stay on the current port settings. They get a 10 s write
            // timeout and request mode, then a two-byte command of 0x9C plus HeadAddress followed
            // by its bitwise complement; head address 0 sends {0x9C, 0x63}.
            if (mSensorType == SensorEnum.SMARTRUNNER_DETECTOR
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI
                || mSensorType == SensorEnum.SMARTRUNNER)
            {
                this.mSensorSettings.writeTimeout = cpm.WriteTimeout;
                cpm.WriteTimeout = 10000;
                this.ChangeSensorStatus(SensorStatus.requestModus);
                cpm.Write(new[] {(byte) (0x9C + this.HeadAddress), (byte) ~(0x9C + this.HeadAddress)}, 0, 2);
            }
            else
            {
                // Other types except PCV_VEKOMA reopen the port at a higher rate chosen by
                // interface: 230400 for ANALOG and 460800 for the listed digital interfaces. Any
                // other interface keeps its rate. The port is closed first so the new rate takes
                // effect on reconnect.
                if (mSensorType != SensorEnum.PCV_VEKOMA)
                {
                    cpm.Disconnect();

                    this.mSensorSettings.comPort = cpm.PortName;
                    this.mSensorSettings.baudrate = cpm.BaudRate;
                    this.mSensorSettings.writeTimeout = cpm.WriteTimeout;

                    if (mInterface == InterfaceEnum.ANALOG)
                    {
                        cpm.BaudRate = 230400;
                    }
                    else if (mInterface == InterfaceEnum.PNP
                             || mInterface == InterfaceEnum.NPN
                             || mInterface == InterfaceEnum.RS422
                             || mInterface == InterfaceEnum.RS232
                             || mInterface == InterfaceEnum.RS485
                             || mInterface == InterfaceEnum.FIELDBUS)
                    {
                        cpm.BaudRate = 460800;
                    }

                    // The serial port's infinite timeout, so large firmware writes do not time
                    // out.
                    cpm.WriteTimeout = cpm.InfiniteTimeout;
                    cpm.Connect();
                }
                else
                {
                    this.mSensorSettings.writeTimeout = cpm.WriteTimeout;
                    cpm.WriteTimeout = cpm.InfiniteTimeout;
                }

                // The same {0xAA, 0x55} pair is also what WriteToFlash sends for these types.
                cpm.Write(new[] { (byte)0xAA, (byte)0x55 }, 0, 2);
            }
            
            // The reply is read after a fixed 300 ms, and SmartRunner types get a further 2 s
            // before the result is used.
            Thread.Sleep(300);
            cpm.Read(response, 0, 4);

            if (mSensorType == SensorEnum.SMARTRUNNER_DETECTOR
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI
                || mSensorType == SensorEnum.SMARTRUNNER)
            {
                Thread.Sleep(2000);
            }

            return response[1] == 0xAC;
        }

        /// <summary>
        /// Writes one firmware chunk straight to the device, bypassing the frame layer, and turns
        /// any exception into false.
        /// </summary>
        public bool UpdateDSP(byte[] firmware, int offset, int count)
        {
            try
            {
                this.mComDevice.Write(firmware, offset, count);
                return true;
            }
            catch (Exception)
            {
                //ignore
            }

            return false;
        }

        /// <summary>
        /// Waits up to 10 s for a 4-byte acknowledgement and restores the previous read timeout on
        /// both paths. Only the exact bytes {0x81, 0xAC, 0x00, 0x2D} count as success; a read error
        /// gives false.
        /// </summary>
        public bool ReadAck()
        {
            byte[] response = new byte[4];
            int readTimeout = mComDevice.ReadTimeout;
            mComDevice.ReadTimeout = 10000;
            try
            {
                mComDevice.Read(response, 0, 4);
            }
            catch (Exception)
            {
                mComDevice.ReadTimeout = readTimeout;
                return false;
            }
            mComDevice.ReadTimeout = readTimeout;
            return (response[0] == 0x81 && response[1] == 0xAC && response[2] == 0 && response[3] == 0x2D);
        }

        /// <summary>
        /// Ends a firmware transfer and waits up to 300000 ms (five minutes) for the same
        /// acknowledgement ReadAck checks, restoring the read timeout before returning.
        /// </summary>
        public bool WriteToFlash()
        {
            if (mSensorType != SensorEnum.SMARTRUNNER_DETECTOR &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI &&
                mSensorType != SensorEnum.SMARTRUNNER)
            {
                // Only non-SmartRunner types are sent the {0xAA, 0x55} trigger here.
                mComDevice.Write(new[] { (byte)0xAA, (byte)0x55 }, 0, 2);
            }

            int readTimeout = mComDevice.ReadTimeout;
            mComDevice.ReadTimeout = 300000;

            if (mSensorType != SensorEnum.SMARTRUNNER_DETECTOR &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS &&
                mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI &&
                mSensorType != SensorEnum.SMARTRUNNER)
            {
                byte[] response = new byte[4];
                try
                {
                    // A read error is swallowed, leaving the buffer zero-filled so the comparison
                    // below returns false.
                    mComDevice.Read(response, 0, 4);
                }
                catch (Exception)
                {
                    //ignore
                }

                mComDevice.ReadTimeout = readTimeout;

                return (response[0] == 0x81 && response[1] == 0xAC && response[2] == 0 && response[3] == 0x2D);
            }

            // SmartRunner types may send other bytes before the acknowledgement, so bytes are
            // collected one at a time and the whole buffer is searched for the four-byte pattern
            // after each one. A ReadByte result of -1 ends the search with false.
            List<byte> buffer = new List<byte>();
            int currentByte;
            do
            {
                currentByte = mComDevice.ReadByte();
                if (currentByte > -1)
                {
                    buffer.Add((byte)currentByte);
                }

                // The bound Count - 3 keeps i + 3 inside the buffer; nothing is searched until
                // four bytes have arrived.
                for (int i = 0; i < buffer.Count - 3; i++)
                {
                    if (buffer[i] == 0x81 && buffer[i + 1] == 0xAC && buffer[i + 2] == 0 && buffer[i + 3] == 0x2D)
                    {
                        mComDevice.ReadTimeout = readTimeout;
                        return true;
                    }
                }

            } while (currentByte > -1);

            mComDevice.ReadTimeout = readTimeout;
            return false;
        }

        /// <summary>
        /// Restores the port settings GetIntoDSPUpdateMode saved: SmartRunner types and PCV_VEKOMA
        /// only the write timeout, other types the rate and write timeout through a reconnect.
        /// Without a prior GetIntoDSPUpdateMode the saved fields are still zero.
        /// </summary>
        public void FinishUpdateDSP()
        {
            if (mSensorType == SensorEnum.SMARTRUNNER_DETECTOR
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS
                || mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI
                || mSensorType == SensorEnum.SMARTRUNNER)
            {
                ComPortManager cpm = this.mComDevice as ComPortManager;
                if (cpm != null)
                {
                    cpm.WriteTimeout = mSensorSettings.writeTimeout;
                }
            }
            else
            {
                ComPortManager cpm = this.mComDevice as ComPortManager;
                if (cpm != null)
                {
                    if (mSensorType != SensorEnum.PCV_VEKOMA)
                    {
                        cpm.Disconnect();

                        cpm.BaudRate = mSensorSettings.baudrate;
                        cpm.WriteTimeout = mSensorSettings.writeTimeout;

                        cpm.Connect();
                    }
                    else
                    {
                        cpm.WriteTimeout = mSensorSettings.writeTimeout;
                    }
                }
            }

            // The cache is set to request mode without asking the sensor; the next
            // ChangeSensorStatus query corrects it if needed.
            mSensorStatus = SensorStatus.requestModus;
        }

        /// <summary>
        /// Sends a flash-module image in parameter mode: an announce frame through the frame layer,
        /// the raw image, then a closing frame, both written straight to the device. A 0x53
        /// rejection of the announce or closing frame throws a plain Exception.
        /// </summary>
        public void UpdateFlashModule(byte[] firmware)
        {
            this.ChangeSensorStatus(SensorStatus.parameterModus);

            byte[] request = new byte[8];
            byte crc = 0x00;
            crc = CRC8.crc8CCITT_BE_Reversed(firmware, 0, 0);
            // 0x06 is the count of bytes after the command byte: the 0x00 step byte, four length
            // bytes and the CRC. A 4096-byte image puts 00 10 00 00 in bytes 3 to 6 in host byte
            // order.
            request[0] = 0x06;
            request[1] = (byte)Commands.CMD_FIRMWAREUPDATE;
            request[2] = 0x00;

            Array.Copy(BitConverter.GetBytes(firmware.Length), 0, request, 3, 4);
            request[7] = crc;

            var response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter)).mResponseData;
            if (response[1] == 0x53)
            {
                throw new Exception();
            }

            // The image goes out raw, without framing or chunking, right after the announce frame
            // is accepted.
            mComDevice.Write(firmware, 0, firmware.Length);

            // The closing frame is 9 bytes with step byte 0x01, four zero bytes and 0xF0 last, and
            // it is written directly instead of through sendRequest.
            request = new byte[9];
            request[0] = 0x06;
            request[1] = (byte)Commands.CMD_FIRMWAREUPDATE;
            request[2] = 0x01;
            request[8] = 0xF0;
            mComDevice.Write(request, 0, request.Length);

            // After 3 s, the request buffer is reused to receive four answer bytes, and only its
            // second byte is checked.
            Thread.Sleep(3000);

            mComDevice.Read(request, 0, 4);
            if (request[1] == 0x53)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Changes the link rate on a serial device only. The sensor is put in request mode and
        /// given 200 ms, then the port is reopened at the new rate.
        /// </summary>
        public void ChangeBaudrate(int newBaudrateIndex)
        {
            ComPortManager cpm = this.mComDevice as ComPortManager;
            if (cpm == null)
            {
                return;
            }

            int newBaudrate;
            // Values above 1000 are taken as a literal rate; smaller ones index baudrates, so 7
            // gives 115200, while 0 to 3 give 0. An index outside 0 to 9 throws
            // IndexOutOfRangeException.
            if (newBaudrateIndex > 1000)
            {
                newBaudrate = newBaudrateIndex;
            }
            else
            {
                newBaudrate = baudrates[newBaudrateIndex];
            }                

            // Nothing is sent and no mode change happens if the rate already matches.
            if (newBaudrate != cpm.BaudRate)
            {
                this.ChangeSensorStatus(SensorStatus.requestModus);
                Thread.Sleep(200);

                cpm.BaudRate = newBaudrate;

                //baudrate setting is only effective after reconnecting
                cpm.Disconnect();
                cpm.Connect();
            }
        }

        /// <summary>
        /// Tests whether the sensor answers at other port settings and always returns the port to
        /// its original settings. A non-serial device passes without testing.
        /// </summary>
        public bool RunConnectionTest(string parameterString)
        {
            ComPortManager cpm = this.mComDevice as ComPortManager;
            if (cpm == null)
            {
                return true;
            }

            List<KeyValuePair<uint, byte>> failList;

            int initBaudrate = cpm.BaudRate;
            Parity initParity = cpm.Parity;
            StopBits initStopBits = cpm.StopBits;

            // parameterString holds rate, Parity name and StopBits name separated by semicolons,
            // such as "57600;Even;One"; a missing or unparsable field throws inside the try and
            // counts as failure.
            string[] strListChangePara = parameterString.Split(new char[] { ';' });
                   
            try
            {
                int baudRateToSet = Int32.Parse(strListChangePara[0]);
                Parity parityToSet = (Parity)Enum.Parse(typeof(Parity), strListChangePara[1]);
                StopBits stopBitsToSet = (StopBits)Enum.Parse(typeof(StopBits), strListChangePara[2]);

                cpm.Disconnect();

                cpm.BaudRate = baudRateToSet;
                cpm.Parity = parityToSet;
                cpm.StopBits = stopBitsToSet;

                cpm.Connect();
                // Reading parameter 768 (parameter 3, sub-index 0) is the probe; any failed
                // parameter or an exception such as a silent sensor makes the test fail.
                GetParameters(new uint[] { 768 }, ParameterType.Default, out failList);
            }
            catch
            {
                failList = null;
            }

            // The original rate, parity and stop bits are restored whether the probe passed or
            // not.
            cpm.Disconnect();

            cpm.BaudRate = initBaudrate;
            cpm.Parity = initParity;
            cpm.StopBits = initStopBits;

            cpm.Connect();           

            return failList != null && failList.Count == 0;
        }

        /// <summary>
        /// Sends bursts of random 1000-byte frames and checks after each burst that the sensor
        /// still answers a read of parameter 768. parameterString lists burst sizes separated by
        /// semicolons, so "3;5" sends 3 frames, probes, then 5 more and probes again. It returns
        /// false at the first probe with a failed parameter.
        /// </summary>
        public bool SendRandomData(string parameterString)
        {
            string[] strListNumberOfMessages = parameterString.Split(new char[] { ';' });

            int[] counts = new int[strListNumberOfMessages.Length];

            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = Int32.Parse(strListNumberOfMessages[i]);
            }

            List<KeyValuePair<uint, byte>> failList = new List<KeyValuePair<uint, byte>>(1);

            byte[] buffer = new byte[1000];
            Random generator = new Random();

            // The random buffer is filled once, so every frame in every burst carries the same
            // bytes.
            generator.NextBytes(buffer);

            for (int i = 0; i < counts.Length; i++)
            {
                for (int j = 0; j < counts[i]; j++)
                {
                    // Frames go out without a checksum and with an expected response length of 0,
                    // 200 ms apart.
                    this.mPxVFrameLayer.sendRequest(new PxVRequest(buffer, new int[1], PxVRequest.RequestType.stdRequestNoChecksum));
                    Thread.Sleep(200);
                }

                // A probe that finds the sensor silent throws SensorException, which is not caught
                // here.
                GetParameters(new uint[] { 768 }, ParameterType.Default, out failList);

                if (failList.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends caller-chosen bytes in request mode and returns the response as decimal bytes
        /// joined by semicolons. The first field of parameterString is the expected response length
        /// and the rest are the request bytes, so "4;132;5" sends {132, 5} and waits for 4 bytes.
        /// Parse errors throw, otherwise the result is always true.
        /// </summary>
        public bool GetRawValue(string parameterString, out string value)
        {
            value = string.Empty;
            this.ChangeSensorStatus(SensorStatus.requestModus);
            string[] strList = parameterString.Split(new char[] { ';' });
            // An input with only the length field gives an empty request array, which is still
            // sent.
            byte[] request = new byte[strList.Length - 1];

            for (int i = 1; i < strList.Length; i++)
            {
                request[i - 1] = byte.Parse(strList[i]);
            }

            PxVRequest pxvrequest;

            pxvrequest = this.mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { byte.Parse(strList[0]) }, PxVRequest.RequestType.stdRequestNoChecksum));

            value = String.Join(";", Array.ConvertAll<byte, string>(pxvrequest.mResponseData, i => i.ToString()));

            return true;
        }
    }
}
