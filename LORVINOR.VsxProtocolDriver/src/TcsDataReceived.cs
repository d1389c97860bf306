/*
 * Base reply holder that implements IVsxSensorEvent; each subclass adds the fields for one kind of
 * reply.
 */
using System.Threading.Tasks;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver
{
    internal class TcsDataReceived : IVsxSensorEvent
    {
        public TaskCompletionSource<bool> TaskCompletionSource { get; protected set; }
        #region Implementation of IVsxSensorEvent
        public bool Succ { get; set; }
        public Error Error { get; set; }
        public short PackageId { get; set; }
        #endregion

        /// <summary>
        /// Creates Error and the completion source at construction, so neither is null before a
        /// reply arrives; Succ starts false and PackageId zero.
        /// </summary>
        public TcsDataReceived()
        {
            Error = new Error();
            TaskCompletionSource = new TaskCompletionSource<bool>();
        }
    }
}
