using System;
using System.IO;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// Parse VsX data to object
    /// </summary>
    internal class VsxFrameLayer
    {
        private Stream _mOutStream;
        private PxV_Sensor _sensor;

        /// <summary>
        /// VSX frame constructor
        /// </summary>
        /// <param name="outStream">data out stream</param>
        /// <param name="sensor">sensor</param>
        public VsxFrameLayer(Stream outStream, PxV_Sensor sensor)
        {
            _mOutStream = outStream;
            _sensor = sensor;
            XmlProcessor.WriteToLayer += WriteVsX;
        }

        /// <summary>
        /// Destroy function
        /// </summary>
        public void Destroy()
        {
            XmlProcessor.WriteToLayer -= WriteVsX;
            XmlProcessor.DestroySensor();
        }

        /// <summary>
        /// Read VSX data from stream
        /// </summary>
        /// <param name="stream">input data stream</param>
        public void ReadVsx(Stream stream)
        {           
            BinaryReader br = new BinaryReader(stream);
            //read id
            for (int i = 0; i < VsxMessage.HeaderIdLength; i++)
            {
                br.Read();
            }
            //read version
            br.ReadUInt16();
            //read msg type
            VsxMessage.VSX_MSG_TYPE type = (VsxMessage.VSX_MSG_TYPE)br.ReadUInt16();
            //read status
            br.ReadUInt16();
            //read size
            uint size = br.ReadUInt32();
            //read data
            byte[] data = ReadPayload(br, size);

            //parse data
            IVsxProcessor processor = XmlProcessor.GetInstance(_sensor, type, data);
            try
            {
                processor.Parse(data);
            }
            catch (SensorException e)
            {
                WriteVsX(XmlMessageFactory.GetErrorMsg(Modifiers.GetReply, e.ErrorId.ToString(), e.Message));
            }
            catch (Exception e)
            {
                WriteVsX(XmlMessageFactory.GetErrorMsg(Modifiers.GetReply, e.Message, e.Message));
            }
        }

        private static byte[] ReadPayload(BinaryReader br, uint size)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                byte[] chunk = new byte[81920];
                ulong remaining = size;
                while (remaining > 0)
                {
                    int read = br.Read(chunk, 0, (int)Math.Min((ulong)chunk.Length, remaining));
                    if (read <= 0)
                    {
                        break;
                    }
                    payload.Write(chunk, 0, read);
                    remaining -= (ulong)read;
                }
                return payload.ToArray();
            }
        }

        /// <summary>
        /// Load XML files
        /// </summary>
        public void LoadXmlFiles()
        {
            XmlProcessor.CreateSensor(_sensor);
        }

        /// <summary>
        /// Write message to stream
        /// </summary>
        /// <param name="msg">message</param>
        public void WriteVsX(VsxMessage msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException();
            }
            BinaryWriter bw = new BinaryWriter(_mOutStream);
            lock (_mOutStream)
            {
                //write id
                bw.Write(VsxMessage.pf_id.ToCharArray(0, VsxMessage.HeaderIdLength));
                //write version
                bw.Write(msg.mVersion);
                //write msg type
                bw.Write((ushort)msg.mMsgType);
                //write status
                bw.Write(msg.mStatus);
                //write msg size
                bw.Write(msg.mSize);
                //write msg data
                bw.Write(msg.mData);
            }
        }

    }
}
