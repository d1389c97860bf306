/*
 * Frames VSX messages between a byte stream and the XML processors. ReadVsx skips the header id,
 * reads the version, type, status and size fields, collects the payload and hands it to the
 * processor that XmlProcessor.GetInstance picks for that type and data. Processor failures are
 * turned into error messages written back. WriteVsX serializes a message onto the output stream in
 * the same field order. It is hooked to the static XmlProcessor.WriteToLayer event in the
 * constructor, so processor replies reach the stream, and Destroy removes that hook.
 */
using System;
using System.IO;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal class VsxFrameLayer
    {
        private Stream _mOutStream;
        private PxV_Sensor _sensor;

        public VsxFrameLayer(Stream outStream, PxV_Sensor sensor)
        {
            _mOutStream = outStream;
            _sensor = sensor;
            // The event is static, so until Destroy runs it keeps this instance referenced and
            // keeps routing writes to it.
            XmlProcessor.WriteToLayer += WriteVsX;
        }

        public void Destroy()
        {
            XmlProcessor.WriteToLayer -= WriteVsX;
            XmlProcessor.DestroySensor();
        }

        public void ReadVsx(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // BinaryReader.Read() consumes one character per call, which is one byte for the two
            // ASCII id characters that WriteVsX emits.
            for (var i = 0; i < VsxMessage.HeaderIdLength; i++)
            {
                reader.Read();
            }

            reader.ReadUInt16(); //mVersion;
            var type = (VsxMessage.VSX_MSG_TYPE) reader.ReadUInt16(); //mMsgType;
            reader.ReadUInt16(); //mStatus;
            var datasize = reader.ReadUInt32(); //mSize
            byte[] data;
            using (var received = new MemoryStream())
            {
                var chunk = new byte[81920];
                // A long keeps large uint sizes positive, and Math.Min keeps the int cast in
                // range. For example, 200000 bytes are read as 81920 + 81920 + 36160.
                long remainingDataSize = datasize;
                while (remainingDataSize > 0)
                {
                    var read = reader.Read(chunk, 0, (int) Math.Min(chunk.Length, remainingDataSize));
                    // If the stream ends early, the loop stops and the shorter payload is still
                    // parsed.
                    if (read <= 0)
                    {
                        break;
                    }

                    received.Write(chunk, 0, read);
                    remainingDataSize -= read;
                }

                data = received.ToArray();
            }

            // This call is outside the try, so exceptions from choosing the processor reach the
            // caller.
            IVsxProcessor processor = XmlProcessor.GetInstance(_sensor, type, data);

            try
            {
                processor.Parse(data);
            }
            catch (SensorException e)
            {
                // A SensorException reports its ErrorId. Any other exception uses its message for
                // both fields.
                WriteVsX(XmlMessageFactory.GetErrorMsg(Modifiers.VER, e.ErrorId.ToString(), e.Message));
            }
            catch (Exception e)
            {
                WriteVsX(XmlMessageFactory.GetErrorMsg(Modifiers.VER, e.Message, e.Message));
            }
        }

        public void LoadXmlFiles()
        {
            XmlProcessor.CreateSensor(_sensor);
        }

        public void WriteVsX(VsxMessage msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException();
            }

            // The writer is not disposed, because disposing a BinaryWriter would close
            // _mOutStream.
            var writer = new BinaryWriter(_mOutStream);

            // The lock keeps the header and payload of concurrent replies from interleaving. The
            // field order matches what ReadVsx expects: 2 id characters, three ushorts, a uint
            // size, then the data.
            lock (_mOutStream)
            {
                writer.Write(VsxMessage.pf_id.ToCharArray(0, 2));
                writer.Write(msg.mVersion);
                writer.Write((ushort) msg.mMsgType);
                writer.Write(msg.mStatus);
                writer.Write(msg.mSize);
                writer.Write(msg.mData);
            }
        }
    }
}
