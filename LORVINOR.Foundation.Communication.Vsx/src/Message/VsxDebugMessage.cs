/*
 * Carries an opaque byte payload. Initialize strips the first 12 bytes of a received frame and
 * keeps the rest, GenerateData hands out a copy of it under the Debug type code, and Clone copies
 * the buffer as well. The message reports itself as UNKNOWN.
 */
using System;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxDebugMessage : IVsxMessage
    {
        public VsxDebugMessage() { }

        #region IVsxMessage        
        /// <summary>
        /// The frame must be at least 12 bytes long: the 32-bit read at offset 8 needs them, and a
        /// shorter frame would make the array length negative. A 100-byte frame yields 88 bytes of
        /// Data.
        /// </summary>
        public void Initialize(byte[] frame)
        {
            var something = BitConverter.ToInt32(frame, 8);
            Data = new byte[frame.Length - 12];
            Array.Copy(frame, 12, Data, 0, Data.Length);
        }

        public byte[] Data { get; set; }

        /// <summary>
        /// Data must already be set, by Initialize or directly. The returned array is a separate
        /// copy, so the caller can change it without affecting this message.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = new byte[Data.Length];
            Array.Copy(Data, data, Data.Length);
            typeCode = (ushort)DataType.Debug;
        }


        public void GenerateData(out string data, out char typeCode)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(string data, char typeCode)
        {
            throw new NotImplementedException();
        }


        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.UNKNOWN;

        [JsonIgnore]
        public string MessageName => "Unknown";


        public void Dispose()
        {
        }

        public object Clone()
        {
            // Allocates a new buffer, so the clone and the original never share Data.
            VsxDebugMessage myClone = new VsxDebugMessage();
            myClone.Data = new byte[Data.Length];
            Array.Copy(Data, myClone.Data, myClone.Data.Length);
            return myClone;
        }

        #endregion IVsxMessage
    }
}
