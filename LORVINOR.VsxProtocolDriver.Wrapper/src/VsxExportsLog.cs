using DNNE;
using System.Runtime.InteropServices;
using System;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// Exports the log methods.
    /// </summary>
    public class VsxExportsLog
    {
        /// <summary>
        /// Reset the log message grabber
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="bufferSize">The number of log messages the queue holds</param>
        /// <param name="typeMask">Filter for message types</param>
        /// <param name="strategy">Behavior when buffer is full</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ResetLogMessageGrabber")]
        [return: C99Type("VsxStatusCode")]
        public static int ResetLogMessageGrabber(
            [C99Type("VsxSystemHandle*")] nint vsx,
            int bufferSize,
            int typeMask,
            [C99Type("VsxStrategy")] int strategy)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            // The raw int from C is checked before the cast, because a C# enum cast accepts any
            // int. For example, passing 99 would otherwise reach the protocol as an undefined
            // Strategy.
            if (!Enum.IsDefined(typeof(Strategy), strategy))
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_BAD_STRATEGY;
            }

            // No result is checked here. The call always reports OK once the handle and strategy
            // are valid.
            vsxProtocol!.ResetLogMessageGrabber(bufferSize, typeMask, (Strategy)strategy);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Gets the queue size for the log messages
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="result">Queue size for the log messages</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetLogMessageQueueSize")]
        [return: C99Type("VsxStatusCode")]
        public static int GetLogMessageQueueSize(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("int32_t*")] nint result)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (result == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;
            }
            // The value is written as a 32-bit int to match the int32_t* declared for C.
            Marshal.WriteInt32(result, vsxProtocol!.LogMessageQueueSize);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Gets the amount of missing log messages counter
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="result">Amount of missing log messages counter</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetMissingLogMessagesCounter")]
        [return: C99Type("VsxStatusCode")]
        public static int GetMissingLogMessagesCounter(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("int32_t*")] nint result)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (result == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;
            }
            // The count is copied out once per call, so it is a snapshot taken when the call runs.
            Marshal.WriteInt32(result, vsxProtocol!.MissingLogMessagesCounter);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }
    }
}
