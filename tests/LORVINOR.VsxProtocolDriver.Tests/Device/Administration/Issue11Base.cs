using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue11
{
    /// <summary>
    /// Issue 11: sessions, device status, firmware, discovery and the remaining device jobs against the stand-in,
    /// through the managed API and through the C exports (called through function pointers, as a native host does).
    /// </summary>
    public abstract class Issue11Base : DeviceTestBase
    {
        /// <summary>A firmware file made for the test: 64 bytes, the four version int32s at offsets 18, 22, 26 and 30.</summary>
        protected static string FirmwareFile(int major, int minor, int build, int revision)
        {
            var bytes = new byte[64];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(i * 7);
            }
            int[] version = { major, minor, build, revision };
            for (int i = 0; i < 4; i++)
            {
                BitConverter.GetBytes(version[i]).CopyTo(bytes, 18 + 4 * i);
            }
            string file = Path.Combine(Path.GetTempPath(), "vsx-i11-" + Guid.NewGuid().ToString("N") + ".up3");
            File.WriteAllBytes(file, bytes);
            return file;
        }

        protected nint Utf8(string s) => Mem.Utf8(s);

        /// <summary>A pointer-sized slot, as a C host's "T* p = NULL; f(&amp;p)".</summary>
        protected nint Slot() => Mem.Slot();
    }
}
