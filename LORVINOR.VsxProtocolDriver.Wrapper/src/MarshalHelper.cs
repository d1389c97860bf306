using LORVINOR.VsxProtocolDriver.Types;
using System.Runtime.InteropServices;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// Marshalling helpers shared by the exports.
    /// </summary>
    internal class MarshalHelper
    {
        public MarshalHelper()
        {
            // Verbose is called with an empty string on construction.
            Verbose("");
        }

        /// <summary>
        /// Copies a string into a null-terminated UTF-8 block from AllocHGlobal, which the caller
        /// frees with FreeHGlobal (vsx_ReleaseString for strings handed to C). null gives IntPtr.Zero.
        /// </summary>
        public static nint StringToHGlobalUTF8(string s)
        {
            if (s == null)
                return IntPtr.Zero;

            var bytes = Encoding.UTF8.GetBytes(s);
            nint ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr, bytes.Length, 0);
            return ptr;
        }

        /// <summary>
        /// Writes a diagnostic line to the debug output.
        /// </summary>
        public static void Verbose(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
    }
}
