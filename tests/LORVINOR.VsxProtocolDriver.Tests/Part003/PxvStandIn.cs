using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// Part 003's parser, its processors and its PxV layer are process-wide singletons: tests that
    /// use them share this collection, which runs on its own, after the tests that run in parallel.
    /// </summary>
    [CollectionDefinition("DorbeVex Parser", DisableParallelization = true)]
    public class DorbeVexParserCollection
    {
    }

    /// <summary>
    /// The PxV sensor stand-in (stubs/PxvSensor) as a child process on a free loopback port, and a
    /// VsxProtocolFactory connected to it over the PxV path (Parameter_Transmission_Protocol).
    /// Everything the factory passes on from the sensor is collected in <see cref="Xml"/> (invalid data
    /// marked "invalid:"), lines in <see cref="Lines"/>.
    /// </summary>
    public sealed class PxvStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public readonly VsxProtocolFactory Factory = new VsxProtocolFactory();
        public readonly BlockingCollection<string> Xml = new BlockingCollection<string>();
        public readonly BlockingCollection<ILineMulti> Lines = new BlockingCollection<ILineMulti>();
        public (bool Connected, Error Error) Connection;

        public PxvStandIn(string sensorType = "PGV")
        {
            // The resource manager unpacks into the application data folder; keep it in a temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(StandInPath());
            start.ArgumentList.Add("0");
            start.ArgumentList.Add("--exit-on-stdin-close");
            _process = Process.Start(start);
            Task<string> firstLine = _process.StandardOutput.ReadLineAsync();
            Assert.True(firstLine.Wait(20000) && firstLine.Result != null, "the stand-in did not start");
            Port = int.Parse(firstLine.Result.Substring(firstLine.Result.LastIndexOf(':') + 1));

            Factory.XmlDataTransmit += (xml, fromSensor) =>
            {
                if (fromSensor)
                {
                    Xml.Add(xml);
                }
            };
            Factory.InvalidVsxDataReceived += (error, xml, _) => Xml.Add("invalid:" + error + ":" + xml);
            Factory.LineDataReceived += (version, _, frame, lines) => Lines.Add(lines);
            Connection = Factory.ConnectEthernetDevice("127.0.0.1", Port, sensorType,
                DeviceConnection.Type.Parameter_Transmission_Protocol, 0, 5000);
        }

        /// <summary>
        /// stubs/PxvSensor/bin/&lt;configuration&gt;/net10.0/PxvSensor.dll beside this test build's
        /// configuration, found upwards from the test assembly; built when missing.
        /// </summary>
        private static string StandInPath()
        {
            string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
            DirectoryInfo dir = new DirectoryInfo(baseDir);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "PxvSensor")))
            {
                dir = dir.Parent;
            }
            Assert.NotNull(dir);
            string project = Path.Combine(dir.FullName, "stubs", "PxvSensor");
            string dll = Path.Combine(project, "bin", configuration, "net10.0", "PxvSensor.dll");
            if (!File.Exists(dll))
            {
                using Process build = Process.Start("dotnet", new[] { "build", project, "-c", configuration });
                build.WaitForExit(180000);
            }
            return dll;
        }

        /// <summary>
        /// The next XML from the sensor that holds the given text, within the time given.
        /// </summary>
        public string Next(string contains, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            var skipped = new List<string>();
            while (Xml.TryTake(out string xml, Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)))
            {
                if (xml.Contains(contains))
                {
                    return xml;
                }
                skipped.Add(xml.Length > 200 ? xml.Substring(0, 200) : xml);
            }
            Assert.Fail("no reply holding " + contains + "; received:\n" + string.Join("\n", skipped));
            return null;
        }

        /// <summary>The next XML from the sensor holding the given text, loaded (without its kind prefix).</summary>
        public XmlDocument NextXml(string contains, int timeoutMs = 10000) => Load(Next(contains, timeoutMs));

        public static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml.Substring(xml.IndexOf('<')));
            return doc;
        }

        /// <summary>The next image the factory queued.</summary>
        public IVsxImage NextImage(int timeoutMs = 10000)
        {
            var (ok, container, _) = Factory.ContainerMessageList.GetElement(timeoutMs);
            Assert.True(ok, "no image received");
            Assert.True(container.ContainsMessage("Image"), string.Join(",", container.TagListOfContainedMessages));
            return (IVsxImage)container.GetMessage("Image");
        }

        public void Send(string xml)
        {
            Assert.True(Factory.SendXmlCommand(xml).Item1);
        }

        public void Dispose()
        {
            Factory.DisconnectAll();
            try
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(2000))
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
            try
            {
                Directory.Delete(_configHome, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
