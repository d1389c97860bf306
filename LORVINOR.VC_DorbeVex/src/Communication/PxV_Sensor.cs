/**
 * @file PxV_Sensor.cs
 *
 */
namespace LORVINOR.VC_DorbeVex.Communication
{
    using LORVINOR.Foundation.Protocol.Xml.Vsx;
    using LORVINOR.Types;
    using LORVINOR.VC_DorbeVex.Utility;
    using LORVINOR.VC_DorbeVex.Vsx;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;

    /**
     * @brief Lower Communication layer of a PxV Sensor.
     *
     * This class handles all Parameter Requests.
     * The communication with the device is done in compliance with the PxV Protocol.
     */
    internal class PxV_Sensor
    {
        /** @brief those commands are not calleable when sensor is in any proprietary mode */
        public enum Commands : byte
        {
            CMD_SOFTWAREUPDATE = 0xF0,
            CMD_SENDIMAGE = 0xE0, /**< Image Data Request */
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
            CMD_UNKNOWN = 0x00, /**< no command definition */
            CMD_GET_LINE = 0xe5
        };

        public enum MeasurementRequest : byte
        {
            x = 0x84, /**< -124 (-0x7c): Position of sensor head */
            x_speed = 0x88, /**< -120 (-0x78): Position of sensor head, Speed of sensor head */
            x_y = 0x90, /**< -112 (-0x70): Position of sensor head, Position in Y coordinate */
            x_y_speed = 0xA0, /**< -96 (-0x60): Position of sensor head, Position in Y coordinate, Speed of sensor head */
            warning = 0xC0, /**< -64 (-0x40): Warning/Status code */
            error = 0xc4, /**< -60 (-0x3c): Error/Status code */
            PGV_Req_A = 0xc8, /**< -56 (-0x38) */
            x_y_speed_angle = 0xcc, /*!<    Position of sensor head, Position in Y coordinate, Speed of sensor head, Angle of sensor head surface to PGV plane */
            PGV_Req_B = 0xd0, /**< -48 (-0x30) */
            marker = 0xd4, /*!< (-44) Position, Y-point and number of Marker read */
            x_y_speed_z = 0xe8, /**< -24 (-0x18) */
            PGV_RIGHT_DIRECTION = 0xe4, /*!< (-28) */
            x_extendedSpeed = 0xf4, /**< -12 (-0x0c) */
            x_y_extendedSpeed = 0xf8,
            ls_protocol1 = 0x00, /**< -0 (-0x00): Position of sensor head, Angle of sensor head surface to Line */
            ls_protocol1_speed = 0x80, /**< -128 (-0x80): Position of sensor head, Angle of sensor head surface to Line, Speed of sensor head */
            ls_protocol2 = 0x60, /**< 96 (0x60): Position of sensor head, Angle of sensor head surface to Line */
            ls_protocol2_speed = 0xe0, /**< -32 (-0x20): Position of sensor head, Angle of sensor head surface to Line, Speed of sensor head*/
            ls_protocol2_marker = 0x70, /**< 112 (0x70): Marker Position of sensor head, Angle of sensor head surface to Line, Marker Type of sensor head*/
            bbh = 0xAC,           /*!< -84 */
            sil = 0x8C,       /*!<   140 Special fieldbus */
            smartrunner_detector = 0x8D,      /*!<  141 */
            smartrunner_matcher  = 0x8E,      /*!< 142 */
            smartrunner_matcher_plus  = 0x8F,      /*! <143*/
            hicore  = 0xFF,      /*! <255*/
        }

        /// <summary>
        /// These codes coincide with MeasurementRequest codes (0xE0, 0xE4, 0xE8). They differ only
        /// by the 3-byte response that GetLaneSelection expects.
        /// </summary>
        public enum LaneSelection : byte
        {
            PGV_LANE_LEFT = 0xE8, /*!<    Measure the position as the device is held, meaning the PGV left sensor is left according to the head */
            PGV_LANE_RIGHT = 0xE4, /*!<    Measure the position as the device is held, meaning the PGV left sensor is right on the head */
            PGV_LANE_FIRST = 0xec, /*!<    Decide which lane should be selected (lane with the most valid codes over time) */
            PGV_LANE_UNDEFINED = 0xE0
        };

        /// <summary>
        /// These codes coincide with MeasurementRequest codes (0xC4, 0x88, 0x90). They differ only
        /// by the 2-byte response that GetColor expects.
        /// </summary>
        public enum ColorRequest : byte
        {
            PGV_COLOR_BLUE = 0xc4, /*!<    Blue  */
            PGV_COLOR_GREEN = 0x88, /*!<    Green  */
            PGV_COLOR_RED = 0x90 /*!<    Red  */
        };

        public enum ImageResolution : byte
        {
            full,
            halfHfullV,
            fullHhalfV,
            half,
            quarter
        };

        public enum ImageParameter : int
        {
            none = 0,
            triggeredImage = 1, /* image with pattern */
            debugInfo = 2, /* additional debug infos to image */
            decoderWork = 4, /* test: image containing the decoded images */
            pixelBrightness = 8, /* set pixel brightness (manual) based upon image */
            showMarkers = 16, /* show marker presence in image */
            showErasedCodes = 32, /* show erased codes */
            showSearchFrames = 64, /* show search frames in image */
            reedSolomonResults = 128, /* show rs info */
            sendLastImg = 256, /* send an already taken image */
            sendLastValidImg = 512,
            /// <summary>
            /// 768 is sendLastImg | sendLastValidImg (256 + 512), so a test for either flag also
            /// matches this value.
            /// </summary>
            send1stImgWithoutLane = 768, /* send the first image after the sensor powered first time will send the last taken image with the results */
            send1stImgWithLane = 1024, /* send the first image after the sensor powered first time will send the last taken image with the results */
            lastPosition = 16384, /* only used if x_pos should be included in send images */
            timestamp = 0x8000, /* only used if timestamp should be included in send images */
        }

        /// <summary>
        /// Holds port settings saved before an image read or a DSP update so that they can be
        /// restored afterwards.
        /// </summary>
        private struct SensorSettings
        {
            public string comPort;
            public int baudrate;
            public int writeTimeout;
            public int readTimeout;
        }

        public enum SensorStatus
        {
            unknown = 0,
            requestModus = 1,
            disconnected = 2,
            parameterModus = 3,
            fieldbusModus = 4
        }

        /** @brief This dictionary contains the sizes of the respond frames for the different request cmd_bytes. If
         * this length decreases it can be used to repeat a corrupt frame. If this length increases or the respond 
         * data is not valid, a resetting via dtr shall be done. This dictionary is used just and only in the 
         * ByteToFrame-function. */
        private SortedDictionary<byte, int> mResponseLength;

        /// <summary>
        /// The index maps to a baud rate: 4 is 38400 and 9 is 460800, while indices 0–3 hold 0.
        /// </summary>
        private int[] baudrates = new int[] { 0, 0, 0, 0, 38400, 57600, 76800, 115200, 230400, 460800 };

        /** @brief Sensor parameters value as byte array, uint32 as key value. **/
        private SortedList<uint, byte[]> mParameterList;
        private SortedList<uint, byte[]> mFieldbusParameterList;
        /** @brief Defines the current status of the sensor. E.g. request or parameter or fieldbus mode */
        private SensorStatus mSensorStatus;
        private SensorSettings mSensorSettings;
        private InterfaceEnum mInterface;
        private SensorEnum mSensorType;
        private PxVFrameLayer mPxVFrameLayer;

        /** @brief Port Communication device, such as ComPort or USB connection. */
        private IComDevice mComDevice;

        public InterfaceEnum Interface
        {
            get { return mInterface; }
            set { mInterface = value; }
        }
        public SensorEnum SensorType
        {
            get { return mSensorType; }
            set { mSensorType = value; }
        }
        public SortedList<uint, byte[]> ParameterList { get { return mParameterList; } }
        public SortedList<uint, byte[]> FieldbusParameterList { get { return mFieldbusParameterList; } }
        /// <summary>
        /// HeadAddress is added to every single-byte request code and to the mode-change commands.
        /// </summary>
        public byte HeadAddress
        {
            get { return mPxVFrameLayer.HeadAddress; }
            set { mPxVFrameLayer.HeadAddress = value; }
        }

        /// <summary>
        /// The start status comes only from the link state. Parameter or fieldbus mode is found by
        /// the first ChangeSensorStatus call.
        /// </summary>
        public PxV_Sensor(IComDevice comDevice)
        {
            mParameterList = new SortedList<uint, byte[]>();
            mFieldbusParameterList = new SortedList<uint, byte[]>();
            this.mComDevice = comDevice;
            if (mComDevice.Connected)
            {
                mSensorStatus = SensorStatus.requestModus;
            }
            else
            {
                mSensorStatus = SensorStatus.disconnected;
            }

            mPxVFrameLayer = PxVFrameLayer.create(comDevice);

            mResponseLength = new SortedDictionary<byte, int>();
            // Keys are MeasurementRequest codes, not the address-adjusted bytes actually sent.
            // Every MeasurementRequest value has an entry, and Add throws on a duplicate code.
            mResponseLength.Add((byte)MeasurementRequest.x, 6); /* Data length of response data according to the individual parameter request */
            mResponseLength.Add((byte)MeasurementRequest.x_speed, 7);
            mResponseLength.Add((byte)MeasurementRequest.x_y, 8);
            mResponseLength.Add((byte)MeasurementRequest.x_y_speed, 9);
            mResponseLength.Add((byte)MeasurementRequest.warning, 6);
            mResponseLength.Add((byte)MeasurementRequest.marker, 6);
            mResponseLength.Add((byte)MeasurementRequest.error, 6);
            mResponseLength.Add((byte)MeasurementRequest.PGV_Req_A, 21);
            mResponseLength.Add((byte)MeasurementRequest.x_y_speed_angle, 11);
            mResponseLength.Add((byte)MeasurementRequest.PGV_Req_B, 21);
            mResponseLength.Add((byte)MeasurementRequest.x_y_speed_z, 6);
            mResponseLength.Add((byte)MeasurementRequest.x_extendedSpeed, 8);
            mResponseLength.Add((byte)MeasurementRequest.x_y_extendedSpeed, 10);
            mResponseLength.Add((byte)MeasurementRequest.PGV_RIGHT_DIRECTION, 3);
            mResponseLength.Add((byte)MeasurementRequest.ls_protocol1, 6);
            mResponseLength.Add((byte)MeasurementRequest.ls_protocol1_speed, 8);
            mResponseLength.Add((byte)MeasurementRequest.ls_protocol2, 4);
            mResponseLength.Add((byte)MeasurementRequest.ls_protocol2_speed, 5);
            mResponseLength.Add((byte)MeasurementRequest.ls_protocol2_marker, 4);
            mResponseLength.Add((byte)MeasurementRequest.sil, 40);
            mResponseLength.Add((byte)MeasurementRequest.bbh, 40);
            mResponseLength.Add((byte)MeasurementRequest.smartrunner_detector, 4);
            mResponseLength.Add((byte)MeasurementRequest.smartrunner_matcher, 11);
            mResponseLength.Add((byte)MeasurementRequest.smartrunner_matcher_plus, 11);
            mResponseLength.Add((byte)MeasurementRequest.hicore, 25);

        }
        #region Sensor Request Methods
        // Parameters are stored in byte arrays as received.
        // At First use parse the byte arrays with the correct datatype.
        /** @brief Synchronous Parameter Request, this call is blocking an waits until requests got answered or has timed out.
            @param parameterToGet (uint[]): UInt32 Array of requested parameters; high order byte = sensor address; low order word = parameter id
            @param failedParameters (out List<KeyValuePair<uint, byte>>): UInt32; cmd_byte and high order word = requested parameters; Byte; error code
        **/
        public void GetParameters(uint[] parameterToGet, ParameterType parameterType, out List<KeyValuePair<uint, byte>> failedParameters)
        {
            failedParameters = new List<KeyValuePair<uint, byte>>();

            try
            {
                if (parameterType == ParameterType.Fieldbus)
                {
                    // A fieldbus read of the single id 0xF000 leaves the sensor mode unchanged.
                    // Its second byte 0xF0 equals CMD_SOFTWAREUPDATE, so the loop below sends
                    // nothing for it and only adds a 1-byte placeholder.
                    if ((parameterToGet.Length == 1 && parameterToGet[0] != 0xF000U) || parameterToGet.Length > 1)
                    {
                        ChangeSensorStatus(SensorStatus.fieldbusModus);
                    }
                }
                else
                {
                    ChangeSensorStatus(SensorStatus.parameterModus);
                }
            }
            catch (SensorException)
            {
                throw;
            }

            byte[] args;
            byte[] request;
            PxVRequest response;
            SortedList<uint, byte[]> parameterList;

            if (parameterType == ParameterType.Fieldbus)
            {
                parameterList = mFieldbusParameterList;
            }
            else
            {
                parameterList = mParameterList;
            }

            int retryCounter = 0;

            for (int requestCount = 0; requestCount < parameterToGet.Length; requestCount++)
            {

                // BitConverter uses host byte order. On a little-endian host args[0] is bits 0–7
                // and args[1] is bits 8–15. Bits 8–15 are sent as the parameter byte and bits 0–7
                // as the sub byte. For example, 0x0300 gives args[1] = 0x03 and args[0] = 0x00.
                args = BitConverter.GetBytes(parameterToGet[requestCount]);
                // An id whose second byte equals any Commands value is never requested. It only
                // gets a zeroed placeholder (1 byte for fieldbus, 8 otherwise), and an existing
                // entry is kept. Since CMD_UNKNOWN is 0x00, every id with bits 8–15 clear is
                // skipped as well.
                if (Enum.IsDefined(typeof(Commands), args[1]))
                {
                    if (!parameterList.ContainsKey(parameterToGet[requestCount]))
                        if (parameterType == ParameterType.Fieldbus)
                            parameterList[parameterToGet[requestCount]] = new byte[1];
                        else
                            parameterList[parameterToGet[requestCount]] = new byte[8];
                    continue;
                }

                retryCounter = 0;

                do
                {
                    // Check if Requested Parameter is valid and create a request frame with the previously extracted byte array
                    if (args[1] == 0x3f) // BBH uses a extended frame header an thats why its parameter id is 16128 and not 63
                    {
                        // The extended header is 130 (0x82), the id, the sub byte and a zero.
                        request = new byte[4];
                        request[0] = 130;
                        request[1] = args[1];
                        request[2] = args[0];
                        request[3] = 0;
                    }
                    else if (args[0] == 0x00)
                    {
                        // A zero sub byte gives the two-byte form 0x80 + id. For example, 0x0300
                        // is sent as {0x80, 0x03}.
                        request = new byte[2];
                        request[0] = 0x80;
                        request[1] = args[1];
                    }
                    else
                    {
                        // With a sub byte the frame is 0x84, id, sub, then three zeros.
                        request = new byte[6];
                        request[0] = 0x84;
                        request[1] = args[1];
                        request[2] = args[0];
                        request[3] = 0;
                        request[4] = 0;
                        request[5] = 0;
                    }

                    response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                    if (args.Length > 1 && args[1] == (0x3f))
                    {
                        // The caller's array is changed in place. The result is stored under key
                        // 16128 (0x3F00) whatever the low byte was.
                        parameterToGet[requestCount] = 16128; // error parameter
                    }
                    // A failed or timed-out request aborts the whole call with a SensorException.
                    // Ids not yet requested are left untouched, and entries already stored stay in
                    // the list.
                    if (response.mStatus == Request.RequestStatus.failed)
                    {
                        throw new SensorException(SensorErrors.UNKNOWN, "Sensor not responding");
                    }
                    else if (response.mStatus == Request.RequestStatus.timeout)
                    {
                        throw new SensorException(SensorErrors.UNKNOWN, "Sensor not responding");
                    }
                    else if (response.mResponseData[1] == 0x53 || response.mRequestData[1] != response.mResponseData[1])
                    {
                        // An error frame (second byte 0x53) or an echoed id that differs from the
                        // request is retried up to three times, 100 ms apart.
                        if (retryCounter < 3)
                        {
                            // Error code 6 in byte 2 ends the retries at once.
                            if (response.mResponseData[2] != 6)
                            {
                                Thread.Sleep(100);
                                retryCounter++;
                            }
                            else retryCounter = 3;
                        }

                        // Once retries are exhausted the entry is set to null. Ids 0x58 and 0x59
                        // are nulled but not reported. The reported key is only the parameter
                        // byte, not the full id.
                        if (retryCounter == 3)
                        {
                            parameterList[parameterToGet[requestCount]] = null;
                            if (response.mRequestData[1] != 0x58 && response.mRequestData[1] != 0x59)
                            {
                                failedParameters.Add(new KeyValuePair<uint, byte>(response.mRequestData[1], response.mResponseData[2]));
                            }
                        }
                    }
                    else // Extract Payload if Request was successful
                    {
                        // A successful answer ends the retry loop and replaces any previous value
                        // for this id.
                        PxvMessage currentRespond = new PxvMessage(response.mResponseData);
                        parameterList[parameterToGet[requestCount]] = currentRespond.GetPayload();
                        retryCounter = 3;
                    }
                } while (retryCounter < 3);
            }
        }

        /** @brief Sets a Parameter. This call is blocking and waits for an respond or timeout.
            @param parameter (uint32[]) = high order byte: sensor address; low order word = parameter id 
            @param responseData (out) = payload of the last response
        */
        public void SetParameters(uint[] parameter, ParameterType parameterType, out List<KeyValuePair<uint, byte>> failList, out byte[] responseData)
        {
            failList = new List<KeyValuePair<uint, byte>>();
            responseData = new byte[0];

            if (parameter == null)
                return;
            // The values sent are taken from ParameterList or FieldbusParameterList under these
            // keys, so the caller must fill those lists before calling.
            List<uint> parameterDistinct = new List<uint>();

            parameterDistinct.AddRange(parameter);

            if (parameterType == ParameterType.Fieldbus)
            {
                mSensorStatus = ChangeSensorStatus(SensorStatus.fieldbusModus);
            }
            else
            {
                mSensorStatus = ChangeSensorStatus(SensorStatus.parameterModus);
            }

            byte[] args;
            byte[] request = null;
            PxVRequest response=null;
            int retryCounter = 0;
            SortedList<uint, byte[]> parameterList;

            if (parameterType == ParameterType.Fieldbus)
            {
                parameterList = mFieldbusParameterList;
                // This 2000 ms read timeout stays in effect on the device after the method
                // returns.
                mComDevice.ReadTimeout = 2000;
            }
            else
            {
                parameterList = mParameterList;
                mComDevice.ReadTimeout = 2000;
            }

            foreach (uint node in parameterDistinct)
            {
                retryCounter = 0;

                do
                {
                    args = BitConverter.GetBytes(node);
                    try
                    {
                        // A null entry is skipped without sending anything and without adding to
                        // failList.
                        if (args.Length == 0 || parameterList[node] == null)
                        {
                            retryCounter = 3;
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                    }
 
                    if (args[0] == 0)
                    {
                        // Values longer than 127 bytes use the long header: 0x7F, id, a 4-byte
                        // length in host byte order, then the data. A 200-byte value becomes a
                        // 206-byte frame; a 10-byte value becomes {10, id, data…}, 12 bytes in
                        // all.
                        if (parameterList[node].Length > 127)
                        {
                            request = new byte[parameterList[node].Length + 6];
                            request[0] = 0x7f;
                            request[1] = args[1];
                            Array.Copy(BitConverter.GetBytes(parameterList[node].Length), 0, request, 2, 4);
                            Array.Copy(parameterList[node], 0, request, 6, parameterList[node].Length);
                        }
                        else
                        {
                            request = new byte[parameterList[node].Length + 2];
                            request[0] = (byte)parameterList[node].Length;
                            request[1] = args[1];
                            Array.Copy(parameterList[node], 0, request, 2, parameterList[node].Length);
                        }
                    }
                    else
                    {
                        // With a sub byte the frame is the length byte, id, sub, then the data.
                        request = new byte[parameterList[node].Length + 3];
                        request[0] = (byte)parameterList[node].Length;
                        request[1] = args[1];
                        request[2] = args[0];
                        Array.Copy(parameterList[node], 0, request, 3, parameterList[node].Length);
                    }

                    response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));

                    if (response.mResponseData == null)
                    {
                        // A missing response is recorded with code 18 and is not retried.
                        failList.Add(new KeyValuePair<uint, byte>(request[1], 18));
                        // If no response, then its not necesseray to retry,
                        // retrying could also solve a false timeout, but that is less probable to happen.
                        retryCounter = 3;
                    }
                    else if (response.mResponseData[1] == 0x53)
                    {
                        //Sensor received data, but an error occured and the sensor responded with a filled "sensor error code" frame
                        if (response.mResponseData[2] == 30)
                        {
                            // Sensor error code 30 ends the retries at once; other codes are
                            // retried up to three times, 10 ms apart.
                            retryCounter = 3;
                        }
                        else if (retryCounter < 3)
                        {
                            retryCounter++;
                        }

                        if (retryCounter == 3)
                        {
                            failList.Add(new KeyValuePair<uint, byte>(response.mRequestData[1], response.mResponseData[2]));
                        }
                    }
                    else
                    {
                        // Any answer other than an error frame counts as success.
                        retryCounter = 3;
                    }


                    if (retryCounter < 3)
                    {
                        Thread.Sleep(10);
                    }

                }
                while (retryCounter < 3);
            }

            // responseData reflects only the last request sent. If the frame is shorter than the
            // payload plus its header, responseData stays zero-filled at the payload length.
            if (response != null && response.responseLength > 0)
            {
                responseData = new byte[response.responseLength];
                // The header length is 6 when the first byte's low seven bits are 0x7F (long
                // form), otherwise 2.
                int offset = (response.mResponseData[0] & 0x7F) == 0x7f ? 6 : 2;
                if (response.mResponseData.Length >= response.responseLength + offset)
                {
                    Array.Copy(response.mResponseData, offset, responseData, 0, (int)response.responseLength);
                }
            }
        }
        #endregion

        #region Extended Methods
        /** @brief Requests an image from the sensor.
            @param imageParameters
            @returns the response frame or null
        **/
        public byte[] GetImage(byte[] imageParameters)
        {
            mSensorStatus = ChangeSensorStatus(SensorStatus.parameterModus);
            byte[] request = new byte[10];
            request[0] = 8;
            request[1] = (byte)Commands.CMD_SENDIMAGE;
            // imageParameters must hold at least 8 bytes; only the first 8 are sent.
            Array.Copy(imageParameters, 0, request, 2, request.Length - 2);

            PxVRequest response = null;
            // On a COM port the read timeout is raised to 10 s for the transfer and then set back.
            // Other devices keep their current timeout.
            ComPortManager comPort = mComDevice as ComPortManager;
            if (comPort != null)
            {
                mSensorSettings.readTimeout = comPort.ReadTimeout;
                comPort.ReadTimeout = 10000;
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                comPort.ReadTimeout = mSensorSettings.readTimeout;
            }
            else
            {
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
            }

            // The whole frame is returned, header included. Null means a failed request, no data,
            // a frame shorter than 2 bytes, or an error frame.
            if (response != null
                && response.mStatus != Request.RequestStatus.failed
                && response.mResponseData != null
                && response.mResponseData.Length > 1
                && response.mResponseData[1] != 0x53)
            {
                return response.mResponseData;
            }

            return null;
        }

        /** @brief получение всех значений линии
            @returns возвращает ответ
        **/
        public byte[] GetLineData()
        {
            mSensorStatus = ChangeSensorStatus(SensorStatus.parameterModus);
            byte[] request = new byte[2];
            request[0] = 0x00;
            request[1] = (byte)Commands.CMD_GET_LINE;
            

            PxVRequest response = null;
            // The same 10 s timeout handling as GetImage is used for the line transfer.
            ComPortManager comPort = mComDevice as ComPortManager;
            if (comPort != null)
            {
                mSensorSettings.readTimeout = comPort.ReadTimeout;
                comPort.ReadTimeout = 10000;
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
                comPort.ReadTimeout = mSensorSettings.readTimeout;
            }
            else
            {
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter));
            }

            if (response != null
                && response.mStatus != Request.RequestStatus.failed
                && response.mResponseData != null
                && response.mResponseData.Length > 1
                && response.mResponseData[1] != 0x53)
            {
                return response.mResponseData;
            }

            return null;
        }

        /** @brief Runs the white balance on the sensor and waits for its result. */
        public int RunWhitebalanceTest()
        {
            int result = 0;

            // White Balance only possible when in paramter mode
            ChangeSensorStatus(SensorStatus.parameterModus);

            // Build and send request
            byte[] request = { 0x00, (byte)Commands.CMD_WHITEBALANCE };
            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { 4 }, PxVRequest.RequestType.Parameter));
            if (response != null && response.mStatus == Request.RequestStatus.success)
            {
                // Whitebalance Request was a success, wait till it is finished or has failed
                request = new byte[] {0x80, 0x70};
                // Polls every 500 ms with no limit while byte 2 reports 0x02. If starting fails,
                // the method returns 0.
                do
                {
                    Thread.Sleep(500);
                    response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new []{8}, PxVRequest.RequestType.stdRequest));
                    if (response != null && response.mResponseData.Length > 2)
                    {
                        result = response.mResponseData[2];
                    }
                } while (result == 0x02);
            }

            // Result OK:  0x01   /*!<     okay, definetly */
            // Result fail:  0x00   /*!<     no res */
            // Result updating:  0x02   /*!<     bad images qualities or high deviations, repeat */

            return result;
        }

        /** @brief Reads the sharpness values of the sensor. */
        public bool GetSharpness(out byte[] resultData)
        {
            // Checking the cached status first avoids the status query that ChangeSensorStatus
            // always sends.
            if (this.mSensorStatus != SensorStatus.parameterModus)
            {
                this.mSensorStatus = ChangeSensorStatus(SensorStatus.parameterModus);
            }
            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { 0x80, 0x3D }, new int[] { 31 }, PxVRequest.RequestType.stdRequest));
            // The 2 header bytes and the final byte are dropped, so a 31-byte frame yields 28
            // bytes. The data is filled before the status is checked.
            resultData = new byte[response.mResponseData.Length - 3];
            Array.Copy(response.mResponseData, 2, resultData, 0, resultData.Length);
            return (response.mStatus == Request.RequestStatus.success);
        }

        /** @brief Reads the counters of the sensor.
            @param counterData
        **/
        public bool GetCounter(out byte[] counterData)
        {
            if (mSensorStatus != SensorStatus.requestModus)
            {
                mSensorStatus = ChangeSensorStatus(SensorStatus.requestModus);
            }
            // This is a single-byte request in request mode, and the whole response frame is
            // returned.
            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { (byte)Commands.CMD_OUTPUTRAWDATA }, new int[] { 4 }, PxVRequest.RequestType.stdRequest));

            counterData = new byte[response.mResponseData.Length];
            Array.Copy(response.mResponseData, counterData, counterData.Length);

            return (response.mStatus == Request.RequestStatus.success);
        }
        #endregion


        #region Measurement Methods

        public bool GetMeasurement(MeasurementRequest posReq, out byte[] resultData)
        {
            resultData = new byte[0];
            if (mSensorStatus != SensorStatus.requestModus)
            {
                mSensorStatus = ChangeSensorStatus(SensorStatus.requestModus);
            }

            byte[] request = new byte[1];
                // Byte arithmetic wraps; head 2 gives 0x8E for hicore and 0x86 for x.
                if (posReq == MeasurementRequest.hicore)
                {
                    request[0] = (byte)(0x8c + HeadAddress);
                }
                else
                {
                    // The SmartRunner requests send the same byte as x (0x84 + head). They are
                    // told apart only by the expected length looked up under their own code: 4 for
                    // the detector, 11 for both matchers.
                    if (posReq == MeasurementRequest.smartrunner_detector)
                    {
                        request[0] = (byte)(0x84 + HeadAddress); //SmartRunner Detector
                    }
                    else
                    {
                        if (posReq == MeasurementRequest.smartrunner_matcher)
                        {
                            request[0] = (byte)(0x84 + HeadAddress); //SmartRunner Matcher
                        }
                        else
                        {
                            if (posReq == MeasurementRequest.smartrunner_matcher_plus)
                            {
                                request[0] = (byte)(0x84 + HeadAddress); //SmartRunner Matcher Plus
                            }
                            else
                            {
                                request[0] = (byte)((byte)posReq + HeadAddress);
                            }
                        }
                    }
                }
            PxVRequest response = null;
            // This sensor type string selects the frame type without a checksum.
            if (TheSensor.Instance.Sensortype == "PCV LS221")
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { mResponseLength[(byte)posReq] }, PxVRequest.RequestType.stdRequestNoChecksum));
            else
            {
                response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { mResponseLength[(byte)posReq] }, PxVRequest.RequestType.stdRequest));
            }


            // On failure resultData stays an empty array.
            if (response.mStatus == Request.RequestStatus.success)
            {
                resultData = response.mResponseData;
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
                mSensorStatus = ChangeSensorStatus(SensorStatus.requestModus);
            }

            byte[] request = new byte[1];
            request[0] = (byte)((byte)colorReq + HeadAddress);

            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { 2 }, PxVRequest.RequestType.stdRequest));

            if (response.mStatus == Request.RequestStatus.success)
            {
                return response.mResponseData;
            }

            // Unlike GetMeasurement, a failed request throws instead of returning false.
            throw new SensorException(SensorErrors.DEPENDENCIES_NOT_READY, "Measurement Request not successful");
        }

        public byte[] GetLaneSelection(LaneSelection laneSelection)
        {
            if (mSensorStatus != SensorStatus.requestModus)
            {
                mSensorStatus = ChangeSensorStatus(SensorStatus.requestModus);
            }

            byte[] request = new byte[1];
            request[0] = (byte)((byte)laneSelection + HeadAddress);

            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { 3 }, PxVRequest.RequestType.stdRequest));

            if (response.mStatus == Request.RequestStatus.success)
            {
                return response.mResponseData;
            }

            throw new SensorException(SensorErrors.DEPENDENCIES_NOT_READY, "Measurement Request not successful");
        }
        #endregion


        #region Sensor Modus Changing
        /**
         * @brief Methods changes the mCurrentStatus of the Sensor according to the desired mCurrentStatus
         *
         * @param desiredStatus Desired mCurrentStatus of the Sensor.
         * @returns Returns the new mCurrentStatus of the sensor.
         */
        public SensorStatus ChangeSensorStatus(SensorStatus desiredStatus)
        {
            if (desiredStatus == SensorStatus.unknown)
            {
                throw new ArgumentException("Desired Sensor State can not be unknown");
            }

            // The sensor is always queried first, so every call costs at least one round trip even
            // when the cached status already matches.
            mSensorStatus = this.getSensorStatus();

            if (mSensorStatus == SensorStatus.disconnected)
            {
                mComDevice.Connect();
                mSensorStatus = getSensorStatus();
            }

            // If Sensor status is unknown, then reopen the comPort and try again.
            // getSensorStatus only gives back a unknown status if he cant identify the status, but if there is a error while responding.
            if (mSensorStatus == SensorStatus.unknown)
            {
                // If the status is still unknown, the input buffer is discarded and the port
                // reopened once. A second unknown result falls through to the branches below.
                mComDevice.DiscardInBuffer();
                mComDevice.Disconnect();
                mComDevice.Connect();
                mSensorStatus = getSensorStatus();
            }

            // Measurement and Parameter Mode can be changed directly. Fieldbus Mode can't, so the Sensor is
            // first changed to Measurement Mode. Afterwards it can be changed to either Parameter or Measurement Mode.
            if ((mSensorStatus == SensorStatus.fieldbusModus && desiredStatus != SensorStatus.fieldbusModus) ||
                 (mSensorStatus == SensorStatus.parameterModus && desiredStatus != SensorStatus.parameterModus))
            {
                // Leaving parameter or fieldbus mode always passes through request mode. Switching
                // between parameter and fieldbus mode therefore costs two transitions and at least
                // 1 s.
                sendSensorStateChange(new byte[] { 0x00, 0xFD });

                if (sendSensorStateChange(new byte[] { 0x00, (byte)Commands.CMD_QUITPROPRIETARYPROTOCOL }).mStatus == Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.SENSOR_IS_BUSY, "get into request mode failed!");
                }
                // The sensor gets 1 s to return to request mode before the next command.
                Thread.Sleep(1000);

                mSensorStatus = SensorStatus.requestModus;
            }

            if (desiredStatus == mSensorStatus)
            {
                return desiredStatus;
            }

            // to parameter mode
            if (desiredStatus == SensorStatus.parameterModus)
            {
                // The mode-change command is offset by HeadAddress; head 2 gives 0xAA for
                // parameter mode and 0xAB for fieldbus.
                byte cmd = (byte)(0xA8 + HeadAddress);
                if (sendSensorStateChange(new byte[] { cmd }).mStatus == Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.SENSOR_IS_BUSY, "get into parameter mode failed!");
                }
            }
            // To Measurement Request Mode
            else if (desiredStatus == SensorStatus.requestModus)
            {
                // Reached only when the status is still unknown or disconnected, because parameter
                // and fieldbus mode were already left above.
                sendSensorStateChange(new byte[] { 0x00, 0xFD });

                if (sendSensorStateChange(new byte[] { 0x00, (byte)Commands.CMD_QUITPROPRIETARYPROTOCOL }).mStatus == Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.SENSOR_IS_BUSY, "get into request mode failed!");
                }
                Thread.Sleep(1000);
            }
            // to FieldBus Mode
            else if (desiredStatus == SensorStatus.fieldbusModus)
            {
                byte cmd = (byte)(0xA9 + HeadAddress);
                if (sendSensorStateChange(new byte[] { cmd }).mStatus == Request.RequestStatus.failed)
                {
                    throw new SensorException(SensorErrors.SENSOR_IS_BUSY, "get into fieldbus mode failed!");
                }
            }

            // On any exception above, mSensorStatus keeps the last queried or intermediate value,
            // not desiredStatus.
            mSensorStatus = desiredStatus;

            return desiredStatus;
        }

        private Request sendSensorStateChange(byte[] reqBytes)
        {
            Request res;

            int retryCounter = 0;
            // A command whose second byte is 0xFD starts the counter at 2, so it gets exactly one
            // attempt. Other commands get up to three.
            if (reqBytes != null && reqBytes.Length > 1 && reqBytes[1] == 0xFD)
            {
                retryCounter = 2;
            }

            // A request is repeated while it fails or the answer is an error frame (second byte
            // 0x53).
            do
            {
                res = mPxVFrameLayer.sendRequest(new PxVRequest(reqBytes, new int[] { 4 }, PxVRequest.RequestType.stdRequest));
                retryCounter++;
            } while (retryCounter < 3 && (res.mStatus == Request.RequestStatus.failed || res.mResponseData[1] == 0x53));

            return res;
        }

        /**
         * @brief Method returns the current mCurrentStatus of the Sensor
         *
         * Method returns the current mCurrentStatus of the Sensor without any parameter or be requested before.
         * @returns the current mCurrentStatus of the Sensor
         */
        private SensorStatus getSensorStatus()
        {
            // This method never returns fieldbusModus. A cached fieldbus status is resolved by the
            // wait-and-requery path below.
            if (!mComDevice.Connected)
            {
                return SensorStatus.disconnected;
            }

            Request response = mPxVFrameLayer.sendRequest(new PxVRequest(new byte[] { 0x00, (byte)Commands.CMD_CHECKIFINPARAMETERMODE }, new int[] { 4 }, PxVRequest.RequestType.stdRequest));
            // A failed query is taken as request mode after a 10 ms pause.
            if (response.mStatus == Request.RequestStatus.failed)
            {
                Thread.Sleep(10);
                return SensorStatus.requestModus;
            }

            if (response.mResponseData[1] == 0xac)
            {
                return SensorStatus.parameterModus;
            }
            else if (response.mResponseData[1] == 0x53)
            {
                // When the cache says fieldbus, it is first reset to request mode, so the
                // recursive call after the 5 s wait cannot recurse again.
                if (this.mSensorStatus != SensorStatus.fieldbusModus)
                    return SensorStatus.requestModus;
                else
                {
                    this.mSensorStatus = SensorStatus.requestModus;
                    Thread.Sleep(5000);
                    return this.getSensorStatus();
                }
            }

            return SensorStatus.unknown;
        }
        #endregion

        #region Software Update Methods

        public bool GetIntoDSPUpdateMode()
        {
            ComPortManager comPort = mComDevice as ComPortManager;
            if (comPort == null)
                return false;
            byte[] response = new byte[4];

            #region send LS221-Specifik C-reset request
            if (mSensorType == SensorEnum.SMARTRUNNER_DETECTOR | mSensorType == SensorEnum.SMARTRUNNER_MATCHER | mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS | mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI | mSensorType == SensorEnum.SMARTRUNNER)
            {
                ChangeSensorStatus(SensorStatus.requestModus);

                // The SmartRunner family receives 0x9C + HeadAddress followed by its bitwise
                // complement. Head 0 gives {0x9C, 0x63}.
                comPort.Write(new byte[] { (byte)(0x9C + HeadAddress), (byte)~(0x9C + HeadAddress) }, 0, 2);
            #endregion

            #region send DSP-Reset for other sensor types
            }
            else
            {
                // Every type except PCV_VEKOMA reopens the port. The port name, baud rate and
                // write timeout are saved first so that FinishUpdateDSP can restore them.
                if (mSensorType != SensorEnum.PCV_VEKOMA)
                {
                    comPort.Disconnect();

                    mSensorSettings.comPort = comPort.PortName;
                    this.mSensorSettings.baudrate = comPort.BaudRate;
                    this.mSensorSettings.writeTimeout = comPort.WriteTimeout;

                    // The bridge interface uses 230400 baud, USB and the fieldbus interfaces
                    // 460800; any other interface keeps its current rate.
                    if (mInterface == InterfaceEnum.BRIDGE_READ_WRITE_DATA_EMB)
                    {
                        comPort.BaudRate = 230400;
                    }
                    else if (mInterface == InterfaceEnum.USB || mInterface == InterfaceEnum.PROFIBUS || mInterface == InterfaceEnum.PROFINET || mInterface == InterfaceEnum.ETHERNET_IP || mInterface == InterfaceEnum.CANOPEN)
                    {
                        comPort.BaudRate = 460800;
                    }

                    comPort.WriteTimeout = -1;
                    comPort.Connect();
                }
                else
                {
                    this.mSensorSettings.writeTimeout = comPort.WriteTimeout;
                    comPort.WriteTimeout = -1;
                }
                comPort.Write(new byte[] { 0xAA, 0x55 }, 0, 2);

            }
            #endregion send DSP-Reset for other sensor types

            // The answer is read after 300 ms, and entry succeeds only when byte 1 is 0xAC. The
            // SmartRunner family then gets 2 s more to restart.
            Thread.Sleep(300);
            comPort.Read(response, 0, 4);

            #region wait sensor for restart in LS221-update mode
            if (mSensorType == SensorEnum.SMARTRUNNER_DETECTOR | mSensorType == SensorEnum.SMARTRUNNER_MATCHER | mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS | mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI | mSensorType == SensorEnum.SMARTRUNNER)
            {
                Thread.Sleep(2000);
            }
            #endregion wait sensor for restart in LS221-update mode

            return response[1] == 0xAC;
        }

        /// <summary>
        /// Writes raw firmware bytes without framing. Any exception is reported as false.
        /// </summary>
        public bool UpdateDSP(byte[] firmware, int offset, int count)
        {
            try
            {
                mComDevice.Write(firmware, offset, count);
                return true;
            }
            catch (Exception)
            { }


            return false;
        }

        public bool ReadAck()
        {
            byte[] response = new byte[4];
            int timeout = mComDevice.ReadTimeout;
            // Waits up to 10 s for the acknowledge and restores the previous timeout on both
            // paths.
            mComDevice.ReadTimeout = 10000;

            try
            {
                mComDevice.Read(response, 0, 4);
            }
            catch (Exception)
            {
                mComDevice.ReadTimeout = timeout;
                return false;
            }
            mComDevice.ReadTimeout = timeout;

            // Check response, should be : 81 AC 00 2D
            if (response[0] == 0x81 && response[1] == 0xac && response[2] == 0x00)
            {
                return response[3] == 0x2d;
            }

            return false;
        }

        public bool WriteToFlash()
        {
            if (mSensorType != SensorEnum.SMARTRUNNER_DETECTOR & mSensorType != SensorEnum.SMARTRUNNER_MATCHER & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI & mSensorType != SensorEnum.SMARTRUNNER)
            {
                mComDevice.Write(new byte[] { 0xAA, 0x55 }, 0, 2);
            }
            int timeout = mComDevice.ReadTimeout;
            // Flashing may take long; the read waits up to 300 s (300000 ms) and the previous
            // timeout is restored afterwards.
            mComDevice.ReadTimeout = 300000;

            byte[] response;
            if (mSensorType != SensorEnum.SMARTRUNNER_DETECTOR & mSensorType != SensorEnum.SMARTRUNNER_MATCHER & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI & mSensorType != SensorEnum.SMARTRUNNER)
            {
                response = new byte[4];
                try
                {
                    mComDevice.Read(response, 0, 4);
                }
                catch (Exception)
                {
                }

                mComDevice.ReadTimeout = timeout;
                return (response[0] == 0x81 && response[1] == 0xAC && response[2] == 0x00 && response[3] == 0x2D);
            }

            // SmartRunner - Only quit reading in "LS221_DSP_UPDATE"-Mode after response frame is known
            List<byte> responseList = new List<byte>();
            // The SmartRunner family may send other bytes first. Bytes are collected until the
            // four-byte sequence 81 AC 00 2D appears anywhere in the buffer, or until ReadByte
            // returns -1.
            int currentByte = -1;
            do
            {
                currentByte = mComDevice.ReadByte();
                if (currentByte > -1)
                {
                    responseList.Add((byte)currentByte);
                }

                for (int count = 0; count + 3 < responseList.Count; count++)
                {
                    if (responseList[count] == 0x81 && responseList[count + 1] == 0xAC && responseList[count + 2] == 0x00 && responseList[count + 3] == 0x2D)
                    {
                        mComDevice.ReadTimeout = timeout;
                        return true;
                    }
                }
            }
            while (currentByte > -1);

            mComDevice.ReadTimeout = timeout;
            return false;
        }


        /// <summary>
        /// Restores the baud rate and write timeout saved by GetIntoDSPUpdateMode, so it must
        /// follow that call. The cached status is set to request mode without asking the sensor.
        /// </summary>
        public void FinishUpdateDSP()
        {
            if (mSensorType != SensorEnum.SMARTRUNNER_DETECTOR & mSensorType != SensorEnum.SMARTRUNNER_MATCHER & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS & mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI & mSensorType != SensorEnum.SMARTRUNNER)
            {
                ComPortManager comPort = mComDevice as ComPortManager;
                if (comPort != null)
                {
                    if (mSensorType != SensorEnum.PCV_VEKOMA)
                    {
                        comPort.Disconnect();
                        comPort.BaudRate = mSensorSettings.baudrate;
                        comPort.WriteTimeout = mSensorSettings.writeTimeout;
                        comPort.Connect();
                    }
                    else
                    {
                        comPort.WriteTimeout = mSensorSettings.writeTimeout;
                    }
                }
            }


            #region Put sensor in calculation-Mode
            // The sensor is assumed to restart in request mode; no query confirms it.
            mSensorStatus = SensorStatus.requestModus;
            #endregion Put sensor in calculation-Mode
        }

        public void UpdateFlashModule(byte[] firmware)
        {
            ChangeSensorStatus(SensorStatus.parameterModus);

            byte[] request = new byte[8];
            byte crc = 0;

            // The start frame is 6, CMD_FIRMWAREUPDATE, 0x00, the firmware length (4 bytes, host
            // byte order), then the CRC8 of the firmware.
            crc = CRC8.crc8CCITT_BE_Reversed(firmware, 0, 0);
            request[0] = 6;
            request[1] = (byte)Commands.CMD_FIRMWAREUPDATE;
            request[2] = 0x00;
            Array.Copy(BitConverter.GetBytes(firmware.Length), 0, request, 3, 4);
            request[7] = crc;

            if (mPxVFrameLayer.sendRequest(new PxVRequest(request, null, PxVRequest.RequestType.Parameter)).mResponseData[1] == 0x53)
            {
                // start firmware update not successful
                throw new Exception();
            }

            // The firmware image is written straight to the device, bypassing the frame layer and
            // its checks.
            mComDevice.Write(firmware, 0, firmware.Length);

            // The end frame has 0x01 in byte 2, zeros in bytes 3–7 and 0xF0 last.
            request = new byte[9];
            request[0] = 6;
            request[1] = (byte)Commands.CMD_FIRMWAREUPDATE;
            request[2] = 0x01;
            request[8] = 0xF0;

            mComDevice.Write(request, 0, request.Length);

            Thread.Sleep(3000);

            // After a 3 s pause the acknowledge is read into the same buffer; only byte 1 is
            // checked against 0x53.
            mComDevice.Read(request, 0, 4); // to get the ack and see if it went ok. 

            if (request[1] == 0x53)
            {
                // ending startup not successful
                throw new Exception();
            }

        }


        public void ChangeBaudrate(int newBaudrateIndex)
        {
            ComPortManager comPort = mComDevice as ComPortManager;
            if (comPort == null)
                return;
            int baudrate;
            // Values above 1000 are used as a literal rate, and smaller values index the baudrates
            // table. For example, 7 gives 115200 and 115200 is used as is. An index outside 0–9
            // throws IndexOutOfRangeException.
            if (newBaudrateIndex > 1000)
                baudrate = newBaudrateIndex;
            else
                baudrate = baudrates[newBaudrateIndex];

            // Nothing is done when the rate already matches. Otherwise the sensor is put in
            // request mode and given 200 ms before the host port is reopened at the new rate.
            if (baudrate != comPort.BaudRate)
            {
                ChangeSensorStatus(SensorStatus.requestModus);
                // cool down
                Thread.Sleep(200);
                comPort.BaudRate = baudrate;
                comPort.Disconnect();
                comPort.Connect();
            }
        }
        #endregion

        #region Connection Tests

        public bool RunConnectionTest(string parameterString)
        {
            ComPortManager comPort = mComDevice as ComPortManager;
            if (comPort == null) // no com-port -> no configuration check
                return true;

            List<KeyValuePair<uint, byte>> failedParameters;
            int oldBaudRate = comPort.BaudRate;
            Parity oldParity = comPort.Parity;
            StopBits oldStopBits = comPort.StopBits;
            // The expected form is "baud;parity;stopbits" with System.IO.Ports enum names, for
            // example "115200;None;One".
            string[] parameters = parameterString.Split(';');

            try
            {
                int baudRate = int.Parse(parameters[0]);
                Parity parity = (Parity)Enum.Parse(typeof(Parity), parameters[1]);
                StopBits stopBits = (StopBits)Enum.Parse(typeof(StopBits), parameters[2]);

                comPort.Disconnect();
                comPort.BaudRate = baudRate;
                comPort.Parity = parity;
                comPort.StopBits = stopBits;
                comPort.Connect();

                // Parameter 0x0300 is read as the probe; this sends {0x80, 0x03}.
                GetParameters(new uint[] { 0x0300U }, ParameterType.Default, out failedParameters);
            }
            catch (Exception)
            {
                failedParameters = null;
            }

            comPort.Disconnect();
            comPort.BaudRate = oldBaudRate;
            comPort.Parity = oldParity;
            comPort.StopBits = oldStopBits;
            comPort.Connect();

            // The original port settings are reapplied on this path before the result is reported.
            return failedParameters != null && failedParameters.Count == 0;
        }

        public bool SendRandomData(string parameterString)
        {
            string[] random = parameterString.Split(';');
            int[] count = new int[random.Length];
            for (int i = 0; i < count.Length; i++)
                count[i] = int.Parse(random[i]);

            List<KeyValuePair<uint, byte>> responseBytes = new List<KeyValuePair<uint, byte>>(1);
            byte[] requestBytes = new byte[1000];
            // The same 1000 random bytes, generated once, are sent for every frame.
            new Random().NextBytes(requestBytes);

            for (int i = 0; i < count.Length; i++)
            {
                for (int j = 0; j < count[i]; j++)
                {
                    // An expected length of 0 is passed, with no checksum check.
                    mPxVFrameLayer.sendRequest(new PxVRequest(requestBytes, new int[1], PxVRequest.RequestType.stdRequestNoChecksum));
                    Thread.Sleep(200);
                }

                // After each group the link is checked by reading parameter 0x0300. The first
                // failure returns false, and a non-responding sensor throws from GetParameters.
                GetParameters(new uint[] { 0x0300U }, ParameterType.Default, out responseBytes);
                if (responseBytes.Count > 0)
                    return false;
            }

            return true;
        }
        #endregion

        // Method is used as a debug command for the SyncBlockIO activation/deactivation on the sensor
        public bool GetRawValue(string parameterString, out string value)
        {
            value = string.Empty;

            ChangeSensorStatus(SensorStatus.requestModus);

            // Load user query in readable format
            string[] parameters = parameterString.Split(';');

            // Convert string byte/int to byte/int values (string -> byte/int -> string(joined))
            byte[] request = new byte[parameters.Length - 1];

            // The first field is the expected response length and the rest are request bytes in
            // decimal. For example, "4;1;2" sends {1, 2} and expects 4 bytes.
            for (int i = 1; i < parameters.Length; i++)
                request[i - 1] = Byte.Parse(parameters[i]);

            // Send request and get respond
            PxVRequest response = mPxVFrameLayer.sendRequest(new PxVRequest(request, new int[] { byte.Parse(parameters[0]) }, PxVRequest.RequestType.stdRequestNoChecksum));
            // The answer is returned as decimal bytes joined with ';'.
            value = string.Join(";", Array.ConvertAll(response.mResponseData, delegate(byte b) { return b.ToString(); }));

            return true;
        }

    }
}
