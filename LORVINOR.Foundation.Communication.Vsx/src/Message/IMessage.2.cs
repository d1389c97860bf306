/*
 * Contract for messages: Initialize parses a received byte frame, and the GenerateData overloads
 * produce outgoing payloads together with a type code.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public interface IMessage
    {
        void Initialize(byte[] frame);
        void GenerateData(out string data, out char typeCode);
        void GenerateData(string data, char typeCode);
    void GenerateData(out string data);
    void GenerateData(out byte[] data, out ushort typeCode);
    }
}
