/*
 * Connects a byte-stream caller to the sensor protocol through one shared instance made by create.
 * Bytes the caller writes go into an input stream, and a background task keeps passing that stream
 * to the frame layer's ReadVsx. The frame layer is built on the output stream, which is what the
 * caller reads. Sensor, device, frame layer and both streams are static, so they are shared by
 * whatever instance exists. Destroy puts the sensor into request mode, closes both streams and
 * waits for the task to end, after which create may be called again.
 */
using LORVINOR.Foundation.Protocol.Xml.Internal;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.VC_DorbeVex.Data;
using LORVINOR.VC_DorbeVex.Vsx;
using System;
using System.Threading.Tasks;

namespace LORVINOR.VC_DorbeVex
{
    public class Parser : IParser
    {
        #region Constructor
        private static Parser mRef = null;
        /// <summary>
        /// If the device is still not connected after one Connect attempt, the constructor returns
        /// before creating the sensor and task, and create then discards the instance. Exceptions
        /// are only written to the console.
        /// </summary>
        private Parser(IComDevice comDevice)
        {
            try
            {
                mOutStream = new BlockingStream();
                mInStream = new BlockingStream();
                // handling of communication
                mComDevice = comDevice;
                if (!mComDevice.Connected)
                {
                    mComDevice.Connect();
                }
                if (!mComDevice.Connected)
                {
                    return;
                }
                mSensor = new PxV_Sensor(comDevice);
                mVsxFrameLayer = new VsxFrameLayer(mOutStream, mSensor);
                this.runCommunicationTask = true;
                if (mCommunicationTask == null)
                {
                    mCommunicationTask = Task.Run(() => this.doWork());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
        #endregion Constructor

        #region Private Member
        private Task mCommunicationTask;
        private static VsxFrameLayer mVsxFrameLayer;
        private static PxV_Sensor mSensor;
        private static IComDevice mComDevice;
        private bool runCommunicationTask;
        private static BlockingStream mOutStream;
        private static BlockingStream mInStream;
        private LangEnum mLanguage;
        #endregion Private Member

        /// <summary>
        /// Returns null both when an instance already exists and when the connection failed, so the
        /// caller cannot tell the two apart from the result.
        /// </summary>
        public static Parser create(IComDevice comDevice)
        {
            if (mRef == null)
            {
                mRef = new Parser(comDevice);
                if (!mComDevice.Connected)
                {
                    mRef = null;
                    return null;
                }
                else
                {
                    return mRef;
                }
            }
            else
            {
                return null;
            }
        }
        #region IParser Members
        public void Destroy()
        {
            try
            {
                if (mSensor != null)
                {
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.requestModus);
                }
            }
            catch { }

            // mRef is cleared before the teardown so a later create can build a new instance.
            mRef = null;
            mVsxFrameLayer.Destroy();
            mOutStream.Close();
            mInStream.Close();
            this.runCommunicationTask = false;
            if (this.mCommunicationTask != null)
            {
                // Waiting for the task means its finally block, which disconnects the device, has
                // run before Destroy returns.
                Task.WhenAll(mCommunicationTask).Wait();
            }
            mCommunicationTask = null;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // An ObjectDisposedException from the output stream is reported as 0 bytes read,
                // the usual end-of-stream result.
                return mOutStream.Read(buffer, offset, count);
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            mInStream.Write(buffer, offset, count);
        }

        private void doWork()
        {
            try
            {
                // The loop ends when the flag is cleared or when an ObjectDisposedException
                // escapes ReadVsx, which is swallowed.
                while (runCommunicationTask)
                {
                    mVsxFrameLayer.ReadVsx(mInStream);
                }
            }
            catch (ObjectDisposedException)
            { }
            catch (System.Threading.ThreadAbortException)
            { }
            finally
            {
                // On exit, any of the four SMARTRUNNER subtypes is set back to plain SMARTRUNNER,
                // both on the sensor and on the global sensor record, before the device is
                // disconnected.
                if (mSensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR ||
                    mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER ||
                    mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS ||
                    mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER;
                    LORVINOR.Types.TheSensor.Instance.Sensortype = SensorEnum.SMARTRUNNER.ToString();
                }
                mComDevice.Disconnect();
                this.runCommunicationTask = false;
            }
        }

        public LangEnum Lang
        {
            get
            {
                return mLanguage;
            }
            set
            {
                mLanguage = value;
            }
        }

        public SensorEnum Sensor
        {
            get
            {
                return mSensor.SensorType;
            }
            set
            {
                mSensor.SensorType = value;
            }
        }

        public InterfaceEnum ConnectionInterface
        {
            get
            {
                return mSensor.Interface;
            }
            set
            {
                mSensor.Interface = value;
            }
        }
        public HeadAddressEnum HeadAddress
        {
            get
            {
                // The head address is held as a byte on the sensor and cast to and from the enum.
                return (HeadAddressEnum)mSensor.HeadAddress;
            }
            set
            {
                mSensor.HeadAddress = (byte)value;
            }
        }
        #endregion IParser Members
        public void LoadParameterData()
        {
            mVsxFrameLayer.LoadXmlFiles();
        }
    }
}
