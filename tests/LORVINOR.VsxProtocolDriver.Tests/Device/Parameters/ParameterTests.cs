using System.Xml.Linq;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Parameters
{
    /// <summary>Device and parameter jobs through IVsxProtocolDriver against the stand-in (single parameters by id and as a struct: CExportTests).</summary>
    public class ParameterTests : DeviceTestBase
    {
        [Fact]
        public void GetFeatureList_GivesTheXmlVersionAndTheDevicesFeatures()
        {
            var driver = ConnectDriver();

            var (success, xmlVersion, features, error) = Run(driver.GetFeatureList());

            Assert.True(success, error?.Message);
            Assert.Equal(2f, xmlVersion);
            Assert.Equal(6, features.Count);
            Assert.Equal(("WWWWW", "NNNNN"), (features[Vsx.Features.ImageView], features[Vsx.Features.SecureFirmwareUpdate]));
        }

        [Fact]
        public void GetParameterList_ListsEveryParameterWithItsValueAndVersions()
        {
            var driver = ConnectDriver();

            var (check, list, error) = Run(driver.GetParameterList());

            Assert.True(check, error?.Message);
            Assert.Equal(9, list.Count);
            var exposure = list.Single(p => p.ParameterId == "ExposureTime");
            // Value comes back boxed, so it is converted before comparing. The tuple checks config
            // id, settings version, config version and value in one assertion.
            Assert.Equal(("Camera", (ushort)3, (ushort)2, 5000), (exposure.ConfigId, exposure.SettingsVersion, exposure.ConfigVersion, Convert.ToInt32(exposure.Value)));
            Assert.Equal(1.5, Convert.ToDouble(list.Single(p => p.ParameterId == "Gain").Value));
        }

        [Fact]
        public void WrongId_GivesTheDevicesError()
        {
            var driver = ConnectDriver();
            const string deviceError = "UnknownParameter";

            var (getOk, _, getError) = Run(driver.GetSingleParameterValue(3, 2, "Camera", "NoSuchParameter"));
            var (setOk, _, setError) = Run(driver.SetSingleParameterValue(3, 2, "Camera", "NoSuchParameter", 1));

            Assert.False(getOk);
            Assert.False(setOk);
            // An id the device rejects comes back as DeviceHasFailed for both get and set, and the
            // device's own error text appears in the message.
            Assert.Equal(ErrorId.DeviceHasFailed, getError.Id);
            Assert.Equal(ErrorId.DeviceHasFailed, setError.Id);
            Assert.Contains(deviceError, getError.Message);
            Assert.Contains(deviceError, setError.Message);
        }

        [Fact]
        public void SetMultipleParameterValues_SetsEveryValueOfTheFile()
        {
            var driver = ConnectDriver();
            string file = TempFile();
            // The file is first filled from the device, so after the edits below only ExposureTime
            // and OutputMask differ from what the device holds.
            AssertOk(Run(driver.DownloadParameterSet(file)));
            var doc = XDocument.Load(file);
            Parameter(doc, "ExposureTime").SetAttributeValue("Value", "1230");
            Parameter(doc, "OutputMask").SetAttributeValue("Value", "9");
            doc.Save(file);

            var (check, list, error) = Run(driver.SetMultipleParameterValues(file));

            Assert.True(check, error?.Message);
            // ExposureTime belongs to config Camera and OutputMask to config Output, so one file
            // sets values in two configs. The returned list also carries the new value.
            Assert.Equal(("1230", "9"), (DeviceValue("Camera", "ExposureTime"), DeviceValue("Output", "OutputMask")));
            Assert.Equal(1230, Convert.ToInt32(list.Single(p => p.ParameterId == "ExposureTime").Value));
            File.Delete(file);
        }

        [Fact]
        public void UploadParameterSet_List_SetsTheValuesOfTheList()
        {
            var driver = ConnectDriver();
            var list = Run(driver.GetParameterList()).parameterList;
            // Only ImageWidth changes in the list; every other entry goes back with the value just
            // read.
            list.Single(p => p.ParameterId == "ImageWidth").Value = 128;

            var (result, _, error) = Run(driver.UploadParameterSet(list));

            Assert.True(result, error?.Message);
            Assert.Equal("128", DeviceValue("Camera", "ImageWidth"));
        }

        [Fact]
        public void DownloadThenUploadParameterSetFile_BringsBackTheDownloadedValues()
        {
            var driver = ConnectDriver();
            string file = TempFile();
            AssertOk(Run(driver.DownloadParameterSet(file)));
            Assert.Equal("5000", Parameter(XDocument.Load(file), "ExposureTime").Attribute("Value")?.Value);
            // The result of this set is not checked. The upload below must bring ExposureTime back
            // from 20 to the 5000 stored in the file.
            Run(driver.SetSingleParameterValue(3, 2, "Camera", "ExposureTime", 20));

            AssertOk(Run(driver.UploadParameterSet(file)));

            Assert.Equal("5000", DeviceValue("Camera", "ExposureTime"));
            File.Delete(file);
        }

        [Fact]
        public void SaveLoadAndLoadDefaultOnDevice_RestoreTheSavedAndTheFactoryValues()
        {
            var driver = ConnectDriver();
            Run(driver.SetSingleParameterValue(3, 2, "Camera", "ExposureTime", 800));
            AssertOk(Run(driver.SaveParameterSetOnDevice()));
            // 800 is saved on the device and 900 is set afterwards. If the load then gives 800,
            // the saved set was used rather than the current value. After load-default, the
            // expected value is 5000, the same value the download test reads first.
            Run(driver.SetSingleParameterValue(3, 2, "Camera", "ExposureTime", 900));

            var (loaded, loadedList, loadError) = Run(driver.LoadParameterSetOnDevice());
            Assert.True(loaded, loadError?.Message);
            Assert.Equal("800", DeviceValue("Camera", "ExposureTime"));
            Assert.Equal(800, Convert.ToInt32(loadedList.Single(p => p.ParameterId == "ExposureTime").Value));

            var (defaulted, defaultList, defaultError) = Run(driver.LoadDefaultParameterSetOnDevice());
            Assert.True(defaulted, defaultError?.Message);
            Assert.Equal("5000", DeviceValue("Camera", "ExposureTime"));
            Assert.Equal(5000, Convert.ToInt32(defaultList.Single(p => p.ParameterId == "ExposureTime").Value));
        }

        [Fact]
        public void ResetDevice_PutsBackTheFactoryValues()
        {
            var driver = ConnectDriver();
            Run(driver.SetSingleParameterValue(3, 2, "Camera", "Gain", 3.5));

            // Gain is set to 3.5; after the reset, the device must hold 1.5 again, the value
            // GetParameterList reports at the start.
            AssertOk(Run(driver.ResetDevice()));

            Assert.Equal("1.5", DeviceValue("Camera", "Gain"));
        }

        [Fact]
        public void SetNetworkSettings_OverTcp_ChangesTheDevicesNetwork()
        {
            var driver = ConnectDriver();

            AssertOk(Run(driver.SetNetworkSettings("127.0.0.2", "255.255.0.0", "127.0.0.254")));

            Assert.Contains("ip=127.0.0.2 mask=255.255.0.0 gw=127.0.0.254", Control("state"));
        }

        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) gives every test its own file name in the
        /// temp folder.
        /// </summary>
        private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");

        /// <summary>
        /// Matching on LocalName ignores any XML namespace in the file. Single throws if the id is
        /// missing or appears more than once.
        /// </summary>
        private static XElement Parameter(XDocument doc, string id) =>
            doc.Descendants().Single(e => e.Name.LocalName == "Parameter" && (string)e.Attribute("Id") == id);
    }
}
