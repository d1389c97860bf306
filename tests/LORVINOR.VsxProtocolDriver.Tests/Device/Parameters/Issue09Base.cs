
namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue09
{
    /// <summary>Issue 9: connection, device and parameter jobs against the stand-in.</summary>
    public abstract class Issue09Base : DeviceTestBase
    {
        protected static string TempFile(string extension = ".xml") => Path.Combine(Path.GetTempPath(), "vsx-i9-" + Guid.NewGuid().ToString("N") + extension);
    }
}
