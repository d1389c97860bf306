/*
 * Internal contract for parsing VSX buffers and tearing the processor down.
 */
namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal interface IVsxProcessor
    {
        void Parse(byte[] buffer);
        void Destroy();
        void DestroyProcessor();
    }
}
