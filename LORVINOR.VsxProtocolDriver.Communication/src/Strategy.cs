/*
 * Enumerates two strategy values, DROP_OLDEST as 0 and DROP_WRITE as 1.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx
{
    public enum Strategy
    {
        DROP_OLDEST,
        DROP_WRITE
    }
}
