using System;
using Xunit;
using Xunit.Abstractions;

namespace LORVINOR.VsxProtocolDriver.Tests.Part012
{
    [Collection("DorbeVex Parser")]
    public sealed class ScratchTests
    {
        private readonly ITestOutputHelper _out;
        public ScratchTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Scratch()
        {
            using var s = new PxvStandIn("PGV", "--verbose");
            _out.WriteLine("connected " + s.Connection.Connected + " " + s.Connection.Error.Message);
            foreach (var x in new[] {
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"General\"><PARAMETER Id=\"GetImage\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"GetAllData\"/></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"General\"><PARAMETER Id=\"GetImage\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"General\"><PARAMETER Id=\"GetLines\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"PgvLaneSelection\" Name=\"PgvLaneSelection\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"PgvColorSelection\" Name=\"PgvColorSelection\" Value=\"8\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"PgvStartRequest\" Name=\"PgvStartRequest\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"PgvStopRequest\" Name=\"PgvStopRequest\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"StartGetCounter\" Name=\"StartGetCounter\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"StopGetCounter\" Name=\"StopGetCounter\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"StartSharpness\" Name=\"StartSharpness\" Value=\"1\"/></CONFIGURATION></VSX>",
                "<VSX><FUNCTION Modifier=\"SetData\"/><CONFIGURATION Id=\"Measurement\"><PARAMETER Id=\"StopSharpness\" Name=\"StopSharpness\" Value=\"1\"/></CONFIGURATION></VSX>",
            })
            {
                _out.WriteLine(">> " + x.Substring(0, Math.Min(x.Length, 140)) + " " + s.Factory.SendXmlCommand(x).Item1);
                System.Threading.Thread.Sleep(1500); while (s.Xml.TryTake(out var r, 10)) _out.WriteLine(r.Length > 600 ? r.Substring(0, 600) : r);
            }
            var (ok, c, _) = s.Factory.ContainerMessageList.GetElement(100);
            _out.WriteLine("container " + ok + " " + (ok ? string.Join(",", c.TagListOfContainedMessages) : ""));
            if (ok) { var im = (LORVINOR.VsxProtocolDriver.Types.IVsxImage)c.GetMessage("Image"); _out.WriteLine($"img {im.Width}x{im.Height} {im.Format} {im.ImageData?.Length} {im.ImageData?[0]} {im.ImageData?[im.ImageData.Length-1]}"); }
            while (s.Lines.TryTake(out var l, 10)) _out.WriteLine("lines " + l.Lines.Count + " " + l.Lines[0].Points[0].ImageCoordinate.X);
            while (s.Xml.TryTake(out var r, 500)) _out.WriteLine(r.Length > 3000 ? r.Substring(0, 3000) : r);
        }
    }
}
