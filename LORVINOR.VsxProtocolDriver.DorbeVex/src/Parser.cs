/*
 * Connects a caller to a sensor device through two in-memory streams and a background task. Write
 * puts incoming bytes into mInStream, doWork keeps handing that stream to the VSX frame layer, and
 * the frame layer writes its output into mOutStream, which Read drains. All device state lives in
 * static fields. create hands out an instance only while none is registered, and Destroy releases
 * it.
 */
using System;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;

namespace LORVINOR.VsxProtocolDriver.DorbeVex
{
    public class Parser : IParser
    {
        private static Parser mRef;
        private static VsxFrameLayer mVsxFrameLayer;
        private static PxV_Sensor mSensor;
        private static IComDevice mComDevice;

        private static BlockingStream mOutStream;
        private static BlockingStream mInStream;
        private Task mCommunicationTask = null;
        private bool runCommunicationTask = false;

        private LangEnum mLanguage = 0;

        /// <summary>
        /// Connects the device if needed. When the connection still fails it returns early and
        /// leaves the streams, sensor and task unset. Exceptions are only written to the console,
        /// so the caller must check the connection state afterwards, as create does.
        /// </summary>
        private Parser(IComDevice comDevice)
        {
            try
            {

                mComDevice = comDevice;
                if (!mComDevice.Connected)
                {
                    mComDevice.Connect();
                }

                if (!mComDevice.Connected)
                {
                    return;
                }

                mOutStream = new BlockingStream();
                mInStream = new BlockingStream();
                mSensor = new PxV_Sensor(comDevice);
                mVsxFrameLayer = new VsxFrameLayer(mOutStream, mSensor);
                runCommunicationTask = true;
                if (mCommunicationTask == null)
                {
                    mCommunicationTask = Task.Run(doWork);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
        /// <summary>
        /// Returns null both when the device cannot be connected and when an instance is already
        /// registered; once Destroy clears mRef, a new instance can be created.
        /// </summary>
        public static Parser create(IComDevice comDevice)
        {
            if (mRef == null)
            {
                mRef = new Parser(comDevice);
                // Reads the static field the constructor just set, which is how a failed
                // connection inside the constructor becomes visible here.
                if (!mComDevice.Connected)
                {
                    mRef = null;
                    return mRef;
                }
                return mRef;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Switches the sensor back to request mode first, ignoring any failure, then tears down
        /// the frame layer and the streams. doWork treats an ObjectDisposedException from the
        /// closed streams as a normal end. Waiting on its task ensures its finally block, which
        /// disconnects the device, has run before Destroy returns.
        /// </summary>
        public void Destroy()
        {
            try
            {
                if (mSensor != null)
                {
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.requestModus);
                }
            }
            catch
            {
                // Ignore exceptions on destroy method
            }
            // Clearing mRef before the teardown below lets create build a new instance.
            mRef = null;

            mVsxFrameLayer.Destroy();
            mOutStream.Close();
            mInStream.Close();
            runCommunicationTask = false;
            if (mCommunicationTask != null)
            {
                Task.WhenAll(mCommunicationTask).Wait();
            }
            mCommunicationTask = null;
        }

        /// <summary>
        /// Returns 0 instead of throwing once Destroy has closed mOutStream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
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

        /// <summary>
        /// This thread is using for main serial port communication
        /// </summary>
        private void doWork()
        {
            try
            {
                // Main loop
                while (runCommunicationTask)
                {
                    // Each call processes input from mInStream, and the loop flag is checked only
                    // between calls.
                    mVsxFrameLayer.ReadVsx(mInStream);
                }
                return;
            }
            catch (System.ObjectDisposedException)
            {
                return;
            }
            catch (System.Threading.ThreadAbortException)
            {
                return;
            }
            // Is used to close port always if this thread is finished
            finally
            {
                // Runs on every exit: the SmartRunner detector and matcher variants go back to
                // plain SMARTRUNNER, the device is disconnected and the loop flag is cleared.
                if (mSensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR ||
                   mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER ||
                   mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS ||
                   mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
                    mSensor.SensorType = SensorEnum.SMARTRUNNER;

                mComDevice.Disconnect();
                runCommunicationTask = false;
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
                // The sensor stores the head address as a byte, so in an unchecked context enum
                // values above 255 lose their upper bits when set.
                return (HeadAddressEnum)mSensor.HeadAddress;
            }
            set
            {
                mSensor.HeadAddress = (byte)value;
            }

        }
        public void LoadParameterData()
        {
            mVsxFrameLayer.LoadXmlFiles();
        }
    }
}
