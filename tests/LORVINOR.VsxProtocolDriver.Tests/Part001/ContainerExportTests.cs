/*
 * Registers an in-memory dynamic container (an 8-bit 3x2 image, a transformation, a result) in
 * DictionaryDataContainer and calls the native container exports through the Native helpers. The
 * constructor writes a handle block into unmanaged memory and keeps its address in a slot from
 * Native.Memory. Exports that read a container take Dch, the block itself, while
 * ReleaseDataContainer takes pDch, the slot. Tests may add more messages to the shared container
 * before calling an export. Dispose releases the container only while the slot still holds a
 * handle, then frees the Native.Memory allocations.
 */
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part001
{
    /// <summary>
    /// The checks the per-container exports make, on a container registered as vsx_GetDataContainer
    /// registers a received one (what they hand back for a device's container: Device/Streaming/ExportTests).
    /// </summary>
    [Collection("VsxDevice")]
    public class ContainerExportTests : IDisposable
    {
        /// <summary>
        /// Count converts to an Int32 (42). Ratio (0.25) does not, so reading it gives a conversion
        /// warning.
        /// </summary>
        private const string ResultXml = "<RESULT><Object Count=\"42\" Ratio=\"0.25\" Name=\"left\"/></RESULT>";

        private readonly Native.Memory mem = new Native.Memory();
        private readonly VsxDynamicContainerMessage container = new VsxDynamicContainerMessage();
        /// <summary>
        /// The address of a pointer-sized slot that holds the handle block's address.
        /// ReleaseDataContainer takes this slot and clears it to 0.
        /// </summary>
        private readonly nint pDch;

        public ContainerExportTests()
        {
            container.AddMessage("Image", new VsxImageData2Message(0, false)
            {
                Format = ImageData2Format.Mono8, Width = 3, Height = 2, LinePitch = 3, FrameCounter = 7,
                AxisMin = 0, AxisMax = 255, CoordinateScale = 1, ImageData = new byte[] { 1, 2, 3, 4, 5, 6 }
            });
            container.AddMessage("Pose", new VsxTransformationMessage(0, false));
            container.AddMessage("ResultData", new VsxResultDataMessage(0, false) { ResultString = ResultXml });

            // The handle block is allocated as the plug-in allocates it, since vsx_ReleaseDataContainer frees it.
            nint dch = Marshal.AllocHGlobal(Marshal.SizeOf<VsxDataContainerHandle>());
            // The handle is the key DictionaryDataContainer.Add returns, and the exports look the
            // container up by it.
            Marshal.StructureToPtr(new VsxDataContainerHandle { handle = DictionaryDataContainer.Add(container) }, dch, false);
            pDch = mem.Slot(dch);
        }

        public void Dispose()
        {
            // ReleasedContainerIsGoneForEveryExport already releases the container and zeroes the
            // slot. Releasing it again would return
            // VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO instead of 0.
            if (Marshal.ReadIntPtr(pDch) != 0)
                Native.ReleaseDataContainer(pDch);
            mem.Dispose();
        }

        /// <summary>
        /// Read from the slot on every use, so after a release it yields 0.
        /// </summary>
        private nint Dch => Marshal.ReadIntPtr(pDch);

        /// <summary>
        /// A float point map that came as a frame (bytes in ImageData) keeps its values (one the driver
        /// computed: Device/Streaming/ExportTests).
        /// </summary>
        [Fact]
        public void FloatPointMapIsExportedWithItsValues()
        {
            var values = new[] { 1.5f, -2.25f, 1000f, float.NaN };
            // Two floats of four bytes a row make a line pitch of 2 * 4 = 8.
            var map = new VsxImageData2Message(0, false) { Format = ImageData2Format.Coord3D_C32f, Width = 2, Height = 2, LinePitch = 8 };
            // The four floats become 16 bytes in ImageData, as the frame bytes a float map
            // carries.
            map.ImageData = values.SelectMany(BitConverter.GetBytes).ToArray();
            container.AddMessage("Points", map);
            // The out slot starts empty. A slot that already holds a pointer (Slot(1)) is refused
            // with VSX_STATUS_ERROR_IMAGE_POINTER_NOT_ZERO.
            nint pImage = mem.Slot();

            Assert.Equal(0, Native.GetImage(Dch, mem.Utf8("Points"), pImage));

            // On success GetImage writes a pointer to a VsxImage into the slot. Its rawdata points
            // at the exported samples.
            var image = Marshal.PtrToStructure<VsxImage>(Marshal.ReadIntPtr(pImage));
            var exported = new float[4];
            Marshal.Copy(image.rawdata, exported, 0, 4);
            // NaN passes this comparison, because float.Equals treats NaN as equal to itself.
            Assert.Equal(values, exported);
        }

        /// <summary>
        /// In every case the value written stays 0. A non-integer attribute gives a conversion
        /// warning, an absent attribute gives not-found, and a malformed expression gives an error
        /// status.
        /// </summary>
        [Theory]
        [InlineData("Object/@Ratio", (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA, 0)]
        [InlineData("Object/@Missing", (int)VsxStatusCode.VSX_WARNING_XPATH_NOT_FOUND, 0)]
        [InlineData("Object[", (int)VsxStatusCode.VSX_ERROR_UNEXPECTED, 0)]   // malformed: an error code, no exception out of the export
        public void ResultElementIsReadByXPath(string xPath, int expectedStatus, int expectedValue)
        {
            nint result = mem.Slot();

            Assert.Equal(expectedStatus, Native.GetResultElementInt32(Dch, mem.Utf8("ResultData"), mem.Utf8(xPath), result));
            Assert.Equal(expectedValue, Marshal.ReadInt32(result));
        }

        [Fact]
        public void RegionImageWhoseWidthIsNoMultipleOfFourIsExportedRowByRow()
        {
            // 8-bit bitmap rows are padded to four bytes: 5 pixels a row, stride 8
            var bitmap = new System.Drawing.Bitmap(5, 2, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            // Row y gets values 5y+1 to 5y+5, so row 0 holds 1 to 5 and row 1 holds 6 to 10. The
            // three padding bytes after each row are left unwritten.
            var bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, 5, 2), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < 2; y++)
                Marshal.Copy(Enumerable.Range(5 * y + 1, 5).Select(v => (byte)v).ToArray(), 0, bits.Scan0 + y * bits.Stride, 5);
            bitmap.UnlockBits(bits);
            // The region message carries the Bitmap itself, not raw bytes, so the export has to
            // read through the padded stride.
            container.AddMessage("Region", new VsxImageDataRegionMessage(0, false) { Image = bitmap, FrameCounter = 1 });
            nint pImage = mem.Slot();

            Assert.Equal(0, Native.GetImage(Dch, mem.Utf8("Region"), pImage));

            var image = Marshal.PtrToStructure<VsxImage>(Marshal.ReadIntPtr(pImage));
            var exported = new byte[10];
            Marshal.Copy(image.rawdata, exported, 0, 10);
            // The padding is dropped: the line pitch equals the width (5), and the two rows follow
            // each other as 10 contiguous bytes.
            Assert.Equal((5, 5), (image.width, image.linePitch));
            Assert.Equal(Enumerable.Range(1, 10).Select(v => (byte)v), exported);
        }

        [Theory]
        [InlineData("vsx_GetImage dch", VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO)]
        [InlineData("vsx_GetImage unknown container", VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER)]
        [InlineData("vsx_GetImage tag", VsxStatusCode.VSX_STATUS_ERROR_TAG_ZERO)]
        [InlineData("vsx_GetImage empty tag", VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_MESSAGE_IN_DATA_CONTAINER)]
        [InlineData("vsx_GetImage of a result", VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_IMAGE)]
        [InlineData("vsx_GetImage image in use", VsxStatusCode.VSX_STATUS_ERROR_IMAGE_POINTER_NOT_ZERO)]
        [InlineData("vsx_GetTransformation data", VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO)]
        [InlineData("vsx_ReleaseTransformation empty", VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO)]
        [InlineData("vsx_GetTagList tagList", VsxStatusCode.VSX_STATUS_ERROR_MISSING_TAGLIST)]
        [InlineData("vsx_GetTagList tagList in use", VsxStatusCode.VSX_STATUS_ERROR_TAGLIST_NOT_ZERO)]
        [InlineData("vsx_SaveData fileName", VsxStatusCode.VSX_STATUS_ERROR_FILENAME_NULL)]
        [InlineData("vsx_SaveData unknown tag", VsxStatusCode.VSX_STATUS_ERROR_UINABLE_TO_CAST_TO_IVSXDYNAMICCONTAINER)]
        [InlineData("vsx_GetResultElementInt32 result", VsxStatusCode.VSX_ERROR_INVALID_RESULT)]
        [InlineData("vsx_GetResultElementInt32 of an image", VsxStatusCode.VSX_ERROR_UNEXPECTED)]
        [InlineData("vsx_GetResultElementInt32 unknown container", VsxStatusCode.VSX_ERROR_INVALID_HANDLE)]
        [InlineData("vsx_GetResultElementInt32 xPath", (VsxStatusCode)(-32820))]
        [InlineData("vsx_GetResultElementInt32 resultId", (VsxStatusCode)(-32823))]
        public void ContainerExportsCheckTheirArguments(string call, VsxStatusCode expected)
        {
            // A handle block whose key was never returned by DictionaryDataContainer.Add in this
            // test, so the lookup cannot find it.
            nint unknown = mem.Struct(new VsxDataContainerHandle { handle = 0x7EADBEEF });
            // These valid arguments are shared, so each case below departs from a good call in one
            // argument.
            nint image = mem.Utf8("Image"), result = mem.Utf8("ResultData"), xPath = mem.Utf8("Object/@Count");
            // Passing 0 for a pointer tests each null check, and Slot(1) fills an out slot to test
            // the "already in use" checks. The last two cases expect raw negative codes that have
            // no named status.
            int status = call switch
            {
                "vsx_GetImage dch" => Native.GetImage(0, image, mem.Slot()),
                "vsx_GetImage unknown container" => Native.GetImage(unknown, image, mem.Slot()),
                "vsx_GetImage tag" => Native.GetImage(Dch, 0, mem.Slot()),
                "vsx_GetImage empty tag" => Native.GetImage(Dch, mem.Utf8(""), mem.Slot()),
                "vsx_GetImage of a result" => Native.GetImage(Dch, result, mem.Slot()),
                "vsx_GetImage image in use" => Native.GetImage(Dch, image, mem.Slot(1)),
                "vsx_GetTransformation data" => Native.GetTransformation(Dch, mem.Utf8("Pose"), 0),
                "vsx_ReleaseTransformation empty" => Native.ReleaseTransformation(mem.Slot()),
                "vsx_GetTagList tagList" => Native.GetTagList(Dch, 0),
                "vsx_GetTagList tagList in use" => Native.GetTagList(Dch, mem.Slot(1)),
                "vsx_SaveData fileName" => Native.SaveData(Dch, image, 0),
                "vsx_SaveData unknown tag" => Native.SaveData(Dch, mem.Utf8("Nothing"), mem.Utf8(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")))),
                "vsx_GetResultElementInt32 result" => Native.GetResultElementInt32(Dch, result, xPath, 0),
                "vsx_GetResultElementInt32 of an image" => Native.GetResultElementInt32(Dch, image, xPath, mem.Slot()),
                "vsx_GetResultElementInt32 unknown container" => Native.GetResultElementInt32(unknown, result, xPath, mem.Slot()),
                "vsx_GetResultElementInt32 xPath" => Native.GetResultElementInt32(Dch, result, 0, mem.Slot()),
                "vsx_GetResultElementInt32 resultId" => Native.GetResultElementInt32(Dch, 0, xPath, mem.Slot()),
                _ => throw new ArgumentException(call)
            };

            // The switch has no case that throws for an unknown export; only a misspelled call
            // name throws, as ArgumentException.
            Assert.Equal((int)expected, status);
        }

        [Fact]
        public void ReleasedContainerIsGoneForEveryExport()
        {
            // The handle block is copied into fresh memory, so the container key can still be used
            // after release clears pDch's slot.
            nint copy = mem.Struct(Marshal.PtrToStructure<VsxDataContainerHandle>(Dch));

            // A successful release returns 0 and writes 0 into the slot.
            Assert.Equal(0, Native.ReleaseDataContainer(pDch));

            Assert.Equal(0, Marshal.ReadIntPtr(pDch));
            // Releasing a second time through the cleared slot fails the zero-handle check before
            // any lookup.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO, Native.ReleaseDataContainer(pDch));
            // The copied key no longer finds the container, so it is gone for the lookups the
            // exports make.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER, Native.GetImage(copy, mem.Utf8("Image"), mem.Slot()));
            // Releasing through a new slot that holds the copy gets past the zero check but fails
            // when removing the entry from the list.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_DELETE_ELEMENT_IN_LIST, Native.ReleaseDataContainer(mem.Slot(copy)));
        }
    }
}
