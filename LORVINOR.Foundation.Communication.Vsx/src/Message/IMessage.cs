/*
 * Declares how a message is built from a received frame and turned back into binary or text data
 * with a type code.
 */
using System;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public interface IMessage
    {
        void Initialize(byte[] frame);

        void GenerateData(out byte[] data, out UInt16 typeCode);

        void GenerateData(out string data);

        void GenerateData(out string data, out char typeCode);

        void GenerateData(string data, char typeCode);
    }

}
