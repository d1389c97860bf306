/*
 * Two-valued status backed by a short, with Ok as 0 and NotOk as 1.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport
{
    public enum StatusInformation : short
    {
        Ok,
        NotOk
    }
}
