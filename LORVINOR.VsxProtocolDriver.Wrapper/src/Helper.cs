/*
 * Turns driver results into integer status codes, keeping the latest error message, and resolves a
 * native system pointer to its registered synchronous driver.
 */
using LORVINOR.VsxProtocolDriver.Types;
using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Wrapper;

internal static class Helper
{
	public static int ValidateErrorCode(bool succ, IError errorDesc)
	{
		if (succ)
		{
			// Success clears the stored message so an earlier failure's text is not reported.
			ErrorMessage.last = null;
			return 0;
		}

		ErrorMessage.last = errorDesc.Message;
		return (int)errorDesc.Id;
	}

	public static (VsxStatusCode, IVsxProtocolDriverSync?) GetVsxProtocol(IntPtr vsx)
	{
		if (vsx == IntPtr.Zero)
		{
			return (VsxStatusCode.VSX_STATUS_ERROR_VSX_SYSTEM_HANDLE_ZERO, default);
		}

		// The pointer's memory is read as a handle structure whose handle field keys the driver
		// lookup.
		var vsxSysHanle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);
		var vsxDriverSync = DictionaryDriver.Find(vsxSysHanle.handle);
		if (vsxDriverSync is null)
		{
			return (VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_SYSTEM, default);
		}

		return (VsxStatusCode.VSX_STATUS_SUCCESS, vsxDriverSync);
	}
}
