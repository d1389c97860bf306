using System.Diagnostics;
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part001
{
    /// <summary>
    /// The VSX device stand-in (stubs/VsxDevice) as a child process with its command port chosen by
    /// the system and every other service off, pushing an image every 200 ms; and a sensor of the
    /// plug-in connected to it through vsx_Connect. The sensor is made as vsx_InitTcpSensor makes
    /// it, only with the stand-in's port (vsx_InitTcpSensor always uses 50005).
    /// </summary>
    public sealed class VsxDeviceStandIn : IDisposable
    {
        private readonly Process process;
        public readonly int Port;
        /// <summary>The caller's slot holding the VsxSystemHandle*, as after vsx_InitTcpSensor.</summary>
        public readonly nint PVsx = Marshal.AllocHGlobal(IntPtr.Size);
        public readonly int ConnectStatus;

        public VsxDeviceStandIn()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(StandInPath());
            foreach (var option in new[] { "--port", "0", "--lookup-port", "-1", "--broadcast-port", "-1", "--tls-port", "-1", "--firmware-port", "-1",
                                           "--http-port", "-1", "--control-port", "-1", "--interval-ms", "200", "--interval-kinds", "image" })
                start.ArgumentList.Add(option);
            process = Process.Start(start);
            var ready = process.StandardOutput.ReadLineAsync();
            Assert.True(ready.Wait(20000), "the stand-in did not start");
            Port = int.Parse(ready.Result.Split(' ').First(p => p.StartsWith("command=")).Substring("command=".Length));
            // Its log lines are read and dropped, so the pipe never fills.
            _ = process.StandardOutput.ReadToEndAsync();

            var handle = new VsxSystemHandle { handle = DictionaryDriver.AddTcpSensor("127.0.0.1", Port, "") };
            nint pHandle = Marshal.AllocHGlobal(Marshal.SizeOf<VsxSystemHandle>());
            Marshal.StructureToPtr(handle, pHandle, false);
            Marshal.WriteIntPtr(PVsx, pHandle);
            ConnectStatus = Native.Connect(Vsx);
        }

        public nint Vsx => Marshal.ReadIntPtr(PVsx);

        /// <summary>
        /// stubs/VsxDevice/bin/&lt;configuration&gt;/net10.0/VsxDevice.dll beside this test build's
        /// configuration, found upwards from the test assembly; built when missing.
        /// </summary>
        private static string StandInPath()
        {
            string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
            var dir = new DirectoryInfo(baseDir);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "VsxDevice")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            string project = Path.Combine(dir.FullName, "stubs", "VsxDevice");
            string dll = Path.Combine(project, "bin", configuration, "net10.0", "VsxDevice.dll");
            if (!File.Exists(dll))
            {
                using var build = Process.Start("dotnet", new[] { "build", project, "-c", configuration });
                build.WaitForExit(180000);
            }
            return dll;
        }

        public void Dispose()
        {
            if (Vsx != 0)
            {
                Native.Disconnect(Vsx);
                Native.ReleaseSensor(PVsx);
            }
            Marshal.FreeHGlobal(PVsx);
            try
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(2000))
                    process.Kill();
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
            }
            process.Dispose();
        }
    }
}
