using System.Globalization;
using System.Text.RegularExpressions;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Streaming
{
    /// <summary>
    /// Streaming, log and saving jobs against the device stand-in: a driver connected to it, pushes on request, and the
    /// values the stand-in computes its frames from (image size and camera parameters from its state, pixels from the
    /// position and the frame counter, as its Pushes.cs describes them), worked out here independently.
    /// </summary>
    public abstract class StreamingTestBase : DeviceTestBase
    {
        protected int Width, Height;

        /// <summary>Starts the stand-in and connects a driver to it; takes the image size from the stand-in.</summary>
        protected IVsxProtocolDriver ConnectDriver()
        {
            var driver = base.ConnectDriver();
            Width = int.Parse(Param("ImageWidth"), CultureInfo.InvariantCulture);
            Height = int.Parse(Param("ImageHeight"), CultureInfo.InvariantCulture);
            return driver;
        }

        /// <summary>A camera parameter as the stand-in holds it.</summary>
        protected string Param(string id) => DeviceValue("Camera", id);

        /// <summary>
        /// Has the stand-in push one frame; returns its frame counter. The stand-in pushes on the driver's answer (TLS)
        /// connection once it holds it, so the push waits for that connection: a frame sent on the command connection
        /// meanwhile would be handled beside, not in order with, the later ones.
        /// </summary>
        protected long Push(string what)
        {
            Assert.True(WaitFor(() => Reports.Any(r => r.Contains("(tls) from"))), "the answer connection did not open");
            string answer = Control("push " + what);
            Assert.StartsWith("OK ", answer);
            var m = Regex.Match(answer, @"frame (\d+)");
            return m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
        }

        /// <summary>
        /// Waits until the driver has handled every frame pushed so far: frames of one connection are handled in order,
        /// so a log message pushed last is queued after them.
        /// </summary>
        protected static void Settle(IVsxProtocolDriver driver, Func<string> push)
        {
            push();
            var (ok, _, _, error) = driver.GetLogMessage(3000).Result;
            Assert.True(ok, error?.Message);
        }

        protected static IVsxDynamicContainer Next(IVsxProtocolDriver driver)
        {
            var (ok, container, _, error) = driver.GetDynamicContainer(3000).Result;
            Assert.True(ok, error?.Message);
            return container;
        }

        // Pixel values of the stand-in's images.
        protected static int Mono8(int x, int y, long fc) => (int)((x + 2 * y + fc) % 256);
        protected static int Mono16(int x, int y, long fc, int mask) => (int)((x * 64 + y * 16 + fc) & mask);

        /// <summary>Disparity of the stand-in's DisparityC entry (a plane tilted along x), in pixels.</summary>
        protected static double Disparity(int x, long fc) => 20.0 + x / 8.0 + fc % 4;

        /// <summary>
        /// The point the stand-in's disparity, descriptor (focal length 500, principal point at the image centre,
        /// baseline 0.1) and identity transformation stand for: the stereo relation X = (u - cu') b/d, Y = (v - cv') b/d,
        /// Z = f b/d, with the principal point taken at the pixel centre (cu' = cu - 0.5).
        /// </summary>
        protected (double X, double Y, double Z) Point(int x, int y, long fc)
        {
            double scale = 0.1 / Disparity(x, fc);
            return ((x - (Width / 2.0 - 0.5)) * scale, (y - (Height / 2.0 - 0.5)) * scale, 500.0 * scale);
        }

        private readonly List<string> _dirs = new List<string>();

        /// <summary>A file name in a fresh directory, removed at the end of the test.</summary>
        protected string TempPath(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _dirs.Add(dir);
            return Path.Combine(dir, name);
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (var dir in _dirs.Where(Directory.Exists))
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
