/*
 * Describes a pending sensor reply: an awaitable completion source plus a success flag, error and
 * package id.
 */
using System.Threading.Tasks;
using LORVINOR.Types;

namespace LORVINOR.VsxProtocolDriver
{
    internal interface IVsxSensorEvent
    {
        TaskCompletionSource<bool> TaskCompletionSource { get; }
        bool Succ { get; set; }
        Error Error { get; set; }
        short PackageId { get; set; }
    }
}
