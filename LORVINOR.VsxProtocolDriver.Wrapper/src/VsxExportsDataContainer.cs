using System;
using System.Collections.Generic;
using System.Linq;
using DNNE;
using LORVINOR.VsxProtocolDriver;
using LORVINOR.VsxProtocolDriver.Wrapper;
using LORVINOR.VsxProtocolDriver.Types;
using System.Runtime.InteropServices;
using static LORVINOR.VsxProtocolDriver.Wrapper.MarshalHelper;

using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    public class VsxExportsDataContainer
    {
        #region VIRTUAL SENSOR VSX EXPORTS DATA CONTAINER

        /// <summary>
        /// Resets the dynamic container grabber, so the call to @ref VSX_GetDataContainer will wait for a new data container.
        ///
        /// Directly after initialization of the system this function does not need to be called because calls to VSX_GetDataContainer,
        /// before any container has been received, will return the first container once it arrives.
        /// </summary>
        /// <param name="vsx">system handle</param>
        /// <param name="bufferSize">Depth of the internal pool for modified resources (<c int>VSX_DEFAULT_BUFFER_SIZE</c>).
        ///                          Smaller than 10 will block all incoming processes if the buffer is full (this will not block new containers for the protocol receiver).
        ///                          Values smaller than 1 will deactivate this beavior and will aggregate new content to full containers regardless of the buffer.</param>
        /// <param name="strategy">Strategy to realize the depth of the internal pool for modified resources (see @ref VSX_Strategy).</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ResetDynamicContainerGrabber")]
        [return: C99Type("VsxStatusCode")]
        public static int ResetDynamicContainerGrabber(
            [C99Type("VsxSystemHandle*")] IntPtr vsx, int bufferSize, [C99Type("VsxStrategy")] int strategy)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            // The raw int from C is checked against the managed enum, so an undefined value is
            // rejected before it is cast and handed to the sensor.
            if (!Enum.IsDefined(typeof(Strategy), strategy))
                return (int)VsxStatusCode.VSX_STATUS_ERROR_BAD_STRATEGY;

            // bufferSize is passed through unchecked. Per the summary above, values below 1 switch
            // off pool blocking.
            sensor.ResetDynamicContainerGrabber(bufferSize, (Strategy)strategy);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Returns next complete data container delivered by the data subscription
        ///
        ///  This call waits until a container is available or a timeout occurred. Empty containers (no tags contained, so no information) are skipped.
        ///  If no single field of the container is requested for auto-deletion it needs to be released after usage to avoid memory leaks.
        ///  The returned memory must be released by the client.
        ///
        ///  This function is blocking until timeout is reached.
        /// </summary>
        /// <param name="[in] vsx"> system handle</param>
        /// <param name="[out] pDch">data container handle</param>
        /// <param name="[in] timeout_ms">time to wait for content in milliseconds</param>
        /// <returns> status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetDataContainer")]
        [return: C99Type("VsxStatusCode")]
        // VsxDataContainerHandle is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxDataContainerHandle is not recognised and will be treated as void
        [C99DeclCode(@"
/// Structure to use for a data container instance
typedef struct _VsxDataContainerHandle 
{
    /// Handle to data container instance
    int handle;
} VsxDataContainerHandle;")]
        public static int GetDataContainer
            ([C99Type("VsxSystemHandle*")] IntPtr vsx,
            [C99Type("VsxDataContainerHandle**")] IntPtr pDch, int timeout_ms)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            if (pDch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_HANDLE_ADDRESS_ZERO;
            }

            bool bSuccess;
            IVsxDynamicContainer dynamicContainer;
            int numberOfDroppedContainers;
            IError e;

            (bSuccess, dynamicContainer, numberOfDroppedContainers, e) = sensor.GetDynamicContainer(timeout_ms, null);

            if (bSuccess)
            {
                // The caller must pass a slot that holds null. A non-null slot is never
                // overwritten, because it may still hold a live handle that the caller has to
                // release.
                if (Marshal.ReadIntPtr(pDch) == IntPtr.Zero)
                {
                    // The handle is stored in an unmanaged struct so C code can carry it around.
                    // The value 0 is treated as a failed insert into the container dictionary.
                    var dataContainerHandle = new VsxDataContainerHandle { handle = DictionaryDataContainer.Add(dynamicContainer) };
                    if (dataContainerHandle.handle != 0)
                    {
                        // This struct is freed only by ReleaseDataContainer, which uses
                        // FreeHGlobal, so it must be allocated with AllocHGlobal.
                        IntPtr systemPtr = Marshal.AllocHGlobal(Marshal.SizeOf(dataContainerHandle));
                        Marshal.StructureToPtr(dataContainerHandle, systemPtr, false);

                        Marshal.WriteIntPtr(pDch, systemPtr);
                        return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
                    }
                    // The slot is cleared on failure so the caller never reads a stale or partial
                    // handle.
                    Marshal.WriteIntPtr(pDch, IntPtr.Zero);
                    return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_ADD_ELEMENT_IN_LIST; // internal error retry
                }
                Marshal.WriteIntPtr(pDch, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_CONTAINER_HANDLE_NOT_ZERO; // internal error retry
            }
            // A failed fetch, for example a timeout, returns the driver's error id directly as the
            // status code. The dropped-container count is not passed to the caller.
            return (int)e.Id;
        }


        /// <summary>
        ///  Function to receive cached containers. If all cached containers are read again it will block until new content is available.
        /// </summary>
        /// <param name="[in] vsx"> system handle</param>
        /// <param name="[out] pDch">data container handle</param>
        /// <param name="[in] position">position of the container (0-based)</param>
        /// <returns> status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetCachedContainer")]
        [return: C99Type("VsxStatusCode")]
        public static int GetCachedContainer
            ([C99Type("VsxSystemHandle*")] IntPtr vsx, 
            [C99Type("VsxDataContainerHandle**")] IntPtr pDch, int position)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            if (pDch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_HANDLE_ADDRESS_ZERO;
            }

            // A null result covers both an out-of-range position and a position that is not
            // cached. Both map to a single status code.
            // A copy is handed out: vsx_ReleaseDataContainer disposes what it releases, and the cached
            // container stays in the queue for vsx_GetDataContainer.
            var dynamicContainer = sensor.GetCachedContainer(position)?.Clone() as IVsxDynamicContainer;

            if (dynamicContainer != null)
            {
                // The same rule as in GetDataContainer applies: the slot must be empty, and a new
                // handle is allocated with AllocHGlobal.
                if (Marshal.ReadIntPtr(pDch) == IntPtr.Zero)
                {
                    var dataContainerHandle = new VsxDataContainerHandle { handle = DictionaryDataContainer.Add(dynamicContainer) };
                    if (dataContainerHandle.handle != 0)
                    {
                        IntPtr systemPtr = Marshal.AllocHGlobal(Marshal.SizeOf(dataContainerHandle));
                        Marshal.StructureToPtr(dataContainerHandle, systemPtr, false);

                        Marshal.WriteIntPtr(pDch, systemPtr);
                        return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
                    }
                    Marshal.WriteIntPtr(pDch, IntPtr.Zero);
                    return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_ADD_ELEMENT_IN_LIST; // internal error retry
                }
                Marshal.WriteIntPtr(pDch, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_CONTAINER_HANDLE_NOT_ZERO; // internal error retry
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_POSITION_INVALID_OR_NOT_CACHED;
        }

        /// <summary>
        /// Releases a container and increments the frame buffer
        ///
        ///  Releasing a container frees the memory of the container an allows the system to provide the next frame. This function must be called after the usage of the container to avoid memory leaks and vsx dead locks.
        /// </summary>
        /// <param name="[in,out] dch">data container handle</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseDataContainer")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseDataContainer
            ([C99Type("VsxDataContainerHandle**")] IntPtr dch)
        {
            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_HANDLE_ADDRESS_ZERO;
            }
            IntPtr ptr = Marshal.ReadIntPtr(dch);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO;
            }
            var dataContainerHandle = Marshal.PtrToStructure<VsxDataContainerHandle>(ptr);
            // The dictionary entry is removed first. Only on success is the unmanaged struct freed
            // and the caller's slot set to null, so a second release of the same handle fails at
            // the null check instead of freeing memory twice.
            if (DictionaryDataContainer.Remove(dataContainerHandle.handle))
            {
                Marshal.FreeHGlobal(ptr);
                Marshal.WriteIntPtr(dch, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            // If the handle is unknown, nothing is freed and the caller's pointer is left as it
            // was.
            return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_DELETE_ELEMENT_IN_LIST;
        }



        /// <summary>
        ///  Saves all container messages in a raw binary format or as an XML file if a message with the tag “XmlDataResponse” is contained in the container
        ///
        ///  Containers including image, deflection and status data will be saved as #VsxDynamicContainerLegacy. All other containers will be saved as #VsxDynamicContainer.
        /// 
        ///  If the tag "XmlDataResponse" is not contained in the container the data is saved as a sequence of raw bytes which can be read easily by the function #VsxLoadraw.
        ///  If the tag "XmlDataResponse" is contained in the container the XML string contained in #XmlDataResponseMessage is saved as regular file.
        /// </summary>
        /// <param name="[in]"> dch data container handle</param>
        /// <param name="[in]"> fileName file name</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SaveData")]
        [return: C99Type("VsxStatusCode")]
        public static int SaveData
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("const char*")] IntPtr fileName)
        {
            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO;
            }

            if (tag == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_TAG_ZERO;
            }

            if (fileName == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_FILENAME_NULL;
            }

            var handle = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var container = DictionaryDataContainer.Find(handle.handle);

            if (container == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER;
            }

            string fileNameStr = Marshal.PtrToStringUTF8(fileName);


            IVsxData message = null;
            string messageTag = Marshal.PtrToStringUTF8(tag);
            // The tag "*" selects the whole container instead of a single message.
            if (messageTag == "*")
            {
                message = container;
            }
            else
            {
                message = container.GetMessage(messageTag);
            }

            // This status code is also returned when no message with the given tag exists.
            if (message == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UINABLE_TO_CAST_TO_IVSXDYNAMICCONTAINER;
            }

            bool bSucess;

            IError eError;

            (bSucess, eError) = VsxProtocolDriverSync.SaveData(fileNameStr, message);

            // This helper turns the driver's result tuple into a status code.
            return Helper.ValidateErrorCode(bSucess, eError);
        }

        /// <summary>
        ///  Saves the data of given 3D images in a PLY file containing the point data.
        ///
        ///  If the optional min/max max values of the messages are present the 3D coordinates will be scaled accordingly. Otherwise the raw data type range is used.
        ///  Invalid values will be skipped.
        /// </summary>
        /// <param name="[in]"> dch data container handle</param>
        /// <param name="[in]"> fileName file name</param>
        /// <param name="[in]"> point_u_Id id of the message containing the x coordinates of the 3D points</param>
        /// <param name="[in]"> point_v_Id id of the message containing the y coordinates of the 3D points</param>
        /// <param name="[in]"> point_w_Id id of the message containing the z coordinates of the 3D points</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_Save3DPointCloudData")]
        [return: C99Type("VsxStatusCode")]
        public static int Save3DPointCloudData
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr point_x_Id, [C99Type("const char*")] IntPtr point_y_Id, [C99Type("const char*")] IntPtr point_z_Id, [C99Type("const char*")] IntPtr fileName)
        {

            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO;
            }

            if (fileName == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_FILENAME_NULL;
            }

            if (point_x_Id == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MISSING_DATA_POINT_X;
            }

            if (point_y_Id == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MISSING_DATA_POINT_Y;
            }

            if (point_z_Id == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MISSING_DATA_POINT_Z;
            }

            // The handle struct is copied out of caller memory. Only its integer id is used to
            // look up the managed container.
            var handle = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var container = DictionaryDataContainer.Find(handle.handle);

            if (container == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER;
            }

            string fileNameStr = Marshal.PtrToStringUTF8(fileName);


            string point_x_IdStr = Marshal.PtrToStringUTF8(point_x_Id);
            string point_y_IdStr = Marshal.PtrToStringUTF8(point_y_Id);
            string point_z_IdStr = Marshal.PtrToStringUTF8(point_z_Id);

            IVsxData pointx = container.GetMessage(point_x_IdStr);
            IVsxData pointy = container.GetMessage(point_y_IdStr);
            IVsxData pointz = container.GetMessage(point_z_IdStr);



            // Presence of all three messages is checked before their types, so a missing tag is
            // reported ahead of a wrong type.
            if (pointx == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_NO_TAG_IN_DATA_CONTAINER_POINTS_X;
            }

            if (pointy == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_NO_TAG_IN_DATA_CONTAINER_POINTS_Y;
            }

            if (pointz == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_NO_TAG_IN_DATA_CONTAINER_POINTS_Z;
            }

            // The point cloud export accepts only VsxImageData2Message. Other image message types
            // fail the type check below.
            VsxImageData2Message ivPointX = pointx as VsxImageData2Message;
            VsxImageData2Message ivPointY = pointy as VsxImageData2Message;
            VsxImageData2Message ivPointZ = pointz as VsxImageData2Message;

            if (ivPointX == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MESSAGE_POINT_X_IS_OF_INCORRECT_TYPE;
            }

            if (ivPointY == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MESSAGE_POINT_Y_IS_OF_INCORRECT_TYPE;
            }

            if (ivPointZ == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_3D_CONVERSION_MESSAGE_POINT_Z_IS_OF_INCORRECT_TYPE;
            }
            
            bool bSucess;

            IError eError;

            (bSucess, eError) = VsxProtocolDriverSync.Save3DPointCloudData(fileNameStr, ivPointX, ivPointY, ivPointZ);

            return Helper.ValidateErrorCode(bSucess, eError);
        }

        /// <summary>
        /// Returns a image message defined by its tag.
        ///
        ///  The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data  image data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetImage")]
        // VsxImage is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxImage is not recognised and will be treated as void
        [C99DeclCode(@"
/// Defintion of multiple image data formats
typedef enum _vsxImageData2Format {
    VSX_IMAGE_DATA2_FORMAT_MONO8 = 17301505,
    VSX_IMAGE_DATA2_FORMAT_CONFIDENCE8 = 17301702,
    VSX_IMAGE_DATA2_FORMAT_MONO12 = 17825797,
    VSX_IMAGE_DATA2_FORMAT_MONO16 = 17825799,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_A16 = 17825974,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_B16 = 17825975,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_C16 = 17825976,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_A32F = 18874557,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_B32F = 18874558,
    VSX_IMAGE_DATA2_FORMAT_COORD3D_C32F = 18874559
} VsxImageData2Format;

/// Declaration of image data
typedef struct _VsxImage{
    void* rawdata;
    VsxImageData2Format format;
    int width;
    int height;
    int linePitch;
    LOCAL_INT64_T frameCounter;
    double coordinateScale;
    double coordinateOffset;
    double axisMin;
    double axisMax;
    double invalidDataValue;
} VsxImage;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetImage
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("VsxImage**")] IntPtr imageData)
        {

            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO;
            }

            if (imageData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_IMAGE_POINTER_ZERO;
            }

            if (tag == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_TAG_ZERO;
            }

            var handle = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var container = DictionaryDataContainer.Find(handle.handle);

            if (container == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER;
            }

            string tagStr = Marshal.PtrToStringUTF8(tag);

            IVsxData img = container.GetMessage(tagStr);

            if (img == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_MESSAGE_IN_DATA_CONTAINER;
            }


            var vsxImage = new VsxImage();

            // VsxImageData2Message carries its own format, scale and axis range. The other two
            // image types are bitmaps and are exported as MONO8 with fixed defaults.
            if (img is VsxImageData2Message)
            {
                VsxImageData2Message mImg = (VsxImageData2Message)img;
                vsxImage.frameCounter = mImg.FrameCounter;
                vsxImage.width = mImg.Width;
                vsxImage.height = mImg.Height;
                vsxImage.linePitch = mImg.LinePitch;
                vsxImage.axisMin = mImg.AxisMin;
                vsxImage.axisMax = mImg.AxisMax;
                vsxImage.format = (int)mImg.Format;

                vsxImage.coordinateOffset = mImg.CoordinateOffset;
                vsxImage.coordinateScale = mImg.CoordinateScale;
                vsxImage.invalidDataValue = mImg.InvalidDataValue;

                if (mImg.ImageDataFloats.Length > 0 &&
                    (mImg.Format == ImageData2Format.Coord3D_A32f || 
                    mImg.Format == ImageData2Format.Coord3D_B32f || 
                    mImg.Format == ImageData2Format.Coord3D_C32f))
                {
                    // Size is in bytes: for the 32-bit float coordinate formats each element takes
                    // sizeof(float) = 4 bytes, so a 640x480 float map with 307200 values needs
                    // 1228800 bytes. Marshal.Copy counts elements, not bytes, so it is passed the
                    // array length.
                    vsxImage.rawdata = Marshal.AllocHGlobal(sizeof(float) * mImg.ImageDataFloats.Length);
                    Marshal.Copy(mImg.ImageDataFloats, 0, vsxImage.rawdata, mImg.ImageDataFloats.Length);
                }
                else
                {
                    // All other formats, and float maps received as a frame (their floats are in
                    // ImageData), come as a byte array, so its length is already the byte count of
                    // the unmanaged buffer.
                    vsxImage.rawdata = Marshal.AllocHGlobal(mImg.ImageData.Length);
                    Marshal.Copy(mImg.ImageData, 0, vsxImage.rawdata, mImg.ImageData.Length);
                }            
            }
            else if (img is VsxImageMessage)
            {
                VsxImageMessage messageObj = (VsxImageMessage)img;
                copyIntoVsxImage(ref vsxImage, messageObj.FrameCounter, messageObj.Image);
            }
            else if (img is VsxImageDataRegionMessage)
            {
                var messageObj = img as VsxImageDataRegionMessage;
                copyIntoVsxImage(ref vsxImage, messageObj.FrameCounter, messageObj.Image);
            }
            else
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_IMAGE;
            }

            // The output slot must be empty on entry. If it is not, the pixel buffer allocated
            // above stays allocated and nothing in this method frees it.
            if (Marshal.ReadIntPtr(imageData) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxImage));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxImage, structPtr, false);

                Marshal.WriteIntPtr(imageData, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_IMAGE_POINTER_NOT_ZERO;
        }

        private static int copyIntoVsxImage
            (ref VsxImage destImage, long frameCounter, System.Drawing.Bitmap srcImage)
        {
            destImage.frameCounter = frameCounter;
            destImage.width = srcImage.Width;
            destImage.height = srcImage.Height;
            // The copy below writes one byte per pixel without row padding, so the line pitch is
            // set equal to the width.
            destImage.linePitch = srcImage.Width;
            destImage.axisMin = 0;
            destImage.axisMax = 255;
            // Bitmap-based messages are always reported as MONO8 with an axis range of 0 to 255,
            // scale 1 and offset 0.
            destImage.format = (int)LORVINOR.VsxProtocolDriver.Types.ImageData2Format.Mono8;
            destImage.coordinateOffset = 0;
            destImage.coordinateScale = 1.0;

            // This is the byte count for one byte per pixel, for example 640 * 480 = 307200 bytes.
            // The copy walks the locked bitmap row by row using its stride, taking the first byte
            // of each pixel.
            int length = srcImage.Width * srcImage.Height;
            destImage.rawdata = Marshal.AllocHGlobal(length);

            unsafe
            {
                // LockBits pins the pixel memory so Scan0 stays valid while the copy runs. It uses
                // the bitmap's own pixel format, so the bytes are taken without any conversion.
                var bmd = srcImage.LockBits(new System.Drawing.Rectangle(0, 0, srcImage.Width, srcImage.Height),
                              System.Drawing.Imaging.ImageLockMode.ReadOnly, srcImage.PixelFormat);
                int bytesPerPixel = Math.Max(1, System.Drawing.Image.GetPixelFormatSize(srcImage.PixelFormat) / 8);
                byte* src = (byte*)bmd.Scan0.ToPointer();
                byte* dst = (byte*)destImage.rawdata.ToPointer();
                for (int y = 0; y < srcImage.Height; y++)
                {
                    byte* row = src + (long)y * bmd.Stride;
                    byte* dstRow = dst + (long)y * srcImage.Width;
                    for (int x = 0; x < srcImage.Width; x++)
                    {
                        dstRow[x] = row[x * bytesPerPixel];
                    }
                }
                // UnlockBits must follow the copy. If it is skipped, the bitmap stays locked and
                // later LockBits calls on it fail.
                srcImage.UnlockBits(bmd);
            }

            return 0;
        }

        /// <summary>
        /// This shared check order is used by the typed getters: container handle, then output
        /// pointer, then tag, then container lookup, then message lookup. A null message in the
        /// result always comes with a non-success status.
        /// </summary>
        private static (VsxStatusCode, IVsxData) ValidateAndGetMessage
            (IntPtr dch, IntPtr tag, IntPtr data)
        {
            if (dch == IntPtr.Zero)
            {
                return (VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO, null);
            }
            if (data == IntPtr.Zero)
            {
                return (VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO, null);
            }
            if (tag == IntPtr.Zero)
            {
                return (VsxStatusCode.VSX_STATUS_ERROR_TAG_ZERO, null);
            }

            var handle = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var container = DictionaryDataContainer.Find(handle.handle);

            if (container == null)
            {
                return (VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER, null);
            }

            string tagStr = Marshal.PtrToStringUTF8(tag);

            IVsxData dataObj = container.GetMessage(tagStr);

            if (dataObj == null)
            {
                return (VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_MESSAGE_IN_DATA_CONTAINER, null);
            }

            return (VsxStatusCode.VSX_STATUS_SUCCESS, dataObj);
        }

        /// <summary>
        ///  Returns a disparity descriptor containing V1 message data defined by its @a tag . 
        ///
        /// The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data disparity descriptor data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetDisparityDescriptor2")]
        // VsxDisparityDescriptor2 is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxDisparityDescriptor2 is not recognised and will be treated as void
        [C99DeclCode(@"
/// Disparity descriptor to calculate 3D data from disparity map
typedef struct _VsxDisparityDescriptor2{
    double focalLength;
    double principalPointU;
    double principalPointV;
    double baseline;
    double offsetLeftRectifiedToDisparityU;
    double offsetLeftRectifiedToDisparityV;
} VsxDisparityDescriptor2;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetDisparityDescriptor2
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("VsxDisparityDescriptor2**")] IntPtr data)
        {
            (VsxStatusCode statusCode, IVsxData dataObj) = ValidateAndGetMessage(dch, tag, data);

            // A null message means validation failed, and the returned status says why.
            if (dataObj == null)
            {
                return (int)statusCode;
            }

            var vsxDisparityDescriptor = new VsxDisparityDescriptor2();

            if (dataObj is VsxDisparityDescriptor2Message)
            {
                VsxDisparityDescriptor2Message mDataObj = (VsxDisparityDescriptor2Message)dataObj;
                vsxDisparityDescriptor.focalLength = mDataObj.FocalLength;
                vsxDisparityDescriptor.principalPointU = mDataObj.PrincipalPointU;
                vsxDisparityDescriptor.principalPointV = mDataObj.PrincipalPointV;
                vsxDisparityDescriptor.baseline = mDataObj.Baseline;
                vsxDisparityDescriptor.offsetLeftRectifiedToDisparityU = mDataObj.OffsetLeftRectifiedToDisparityU;
                vsxDisparityDescriptor.offsetLeftRectifiedToDisparityV = mDataObj.OffsetLeftRectifiedToDisparityV;
            }
            else
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_DISPARITY_DESCRIPTOR;
            }

            // The output struct is allocated only when the caller's slot is null, and the caller
            // frees it with ReleaseDisparityDescriptor2.
            if (Marshal.ReadIntPtr(data) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxDisparityDescriptor));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxDisparityDescriptor, structPtr, false);

                Marshal.WriteIntPtr(data, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_NOT_ZERO;
        }


        /// <summary>
        /// Releases a #VsxDisparityDescriptor2 structure.
        /// </summary>
        /// <param name="[in,out]"> pData address of the disparity descriptor</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseDisparityDescriptor2")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseDisparityDescriptor2
            ([C99Type("VsxDisparityDescriptor2**")] IntPtr pData)
        {
            if (pData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_INVALID_POINTER;
            }

            IntPtr ptr = Marshal.ReadIntPtr(pData);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO;
            }
            // FreeHGlobal matches the AllocHGlobal in GetDisparityDescriptor2. The slot is set to
            // null afterwards so a repeated release returns an error instead of freeing twice.
            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(pData, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


        /// <summary>
        /// Returns a transformation containing V1 message data defined by its @a tag .
        ///
        /// The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data transformation data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetTransformation")]
        // VsxTransformation is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxTransformation is not recognised and will be treated as void
        [C99DeclCode(@"
/// Transformation containg translation and quaternion
typedef struct _VsxTransformation{
    double translationTX;
    double translationTY;
    double translationTZ;
    double quaternionQ0;
    double quaternionQ1;
    double quaternionQ2;
    double quaternionQ3;
} VsxTransformation;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetTransformation
            ([C99Type("VsxDataContainerHandle*")]IntPtr dch, [C99Type("const char*")]IntPtr tag, [C99Type("VsxTransformation**")]IntPtr data)
        {
            (VsxStatusCode statusCode, IVsxData dataObj) = ValidateAndGetMessage(dch, tag, data);

            if (dataObj == null)
            {
                return (int)statusCode;
            }

            var vsxTransformation = new VsxTransformation();

            if (dataObj is VsxTransformationMessage)
            {
                VsxTransformationMessage mDataObj = (VsxTransformationMessage)dataObj;
                vsxTransformation.translationTX = mDataObj.TranslationTX;
                vsxTransformation.translationTY = mDataObj.TranslationTY;
                vsxTransformation.translationTZ = mDataObj.TranslationTZ;
                vsxTransformation.quaternionQ0 = mDataObj.QuaternionQ0;
                vsxTransformation.quaternionQ1 = mDataObj.QuaternionQ1;
                vsxTransformation.quaternionQ2 = mDataObj.QuaternionQ2;
                vsxTransformation.quaternionQ3 = mDataObj.QuaternionQ3;
            }
            else
            {
                // A message of the wrong type returns the same status code used by the disparity
                // getter.
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_DISPARITY_DESCRIPTOR;
            }

            // The output struct is allocated only when the slot is null, and the caller frees it
            // with ReleaseTransformation.
            if (Marshal.ReadIntPtr(data) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxTransformation));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxTransformation, structPtr, false);

                Marshal.WriteIntPtr(data, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_NOT_ZERO;
        }

        /// <summary>
        /// Releases a #VsxTransformation structure.
        /// </summary>
        /// <param name="[in,out]"> pData address of the transformation</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseTransformation")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseTransformation
            ([C99Type("VsxTransformation**")] IntPtr pData)
        {
            if (pData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_INVALID_POINTER;
            }

            IntPtr ptr = Marshal.ReadIntPtr(pData);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO;
            }
            // The slot is set to null after freeing so a repeated release is rejected by the null
            // check above.
            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(pData, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Returns a capture information containing V1 message data defined by its @a tag .
        ///
        /// The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data capture information data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetCaptureInformation")]
        // VsxCaptureInformation is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxCaptureInformation is not recognised and will be treated as void
        [C99DeclCode(@"
/// Contains information about image capture
typedef struct _VsxCaptureInformation{
    LOCAL_UINT64_T triggerCounter;
    LOCAL_UINT64_T parameterId;
    LOCAL_UINT64_T jobId;
    LOCAL_INT64_T rotaryEncoder;
    LOCAL_UINT64_T frameCounter;
    LOCAL_UINT64_T timestamp;
    unsigned int exposureTime;
    unsigned int gain;
    unsigned char illumination;
    unsigned char triggerSource;
} VsxCaptureInformation;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetCaptureInformation
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("VsxCaptureInformation**")] IntPtr data)
        {

            (VsxStatusCode statusCode, IVsxData dataObj) = ValidateAndGetMessage(dch, tag, data);

            if (dataObj == null)
            {
                return (int)statusCode;
            }

            var vsxCaptureInformation = new VsxCaptureInformation();

            if (dataObj is VsxCaptureInformationMessage)
            {
                VsxCaptureInformationMessage mDataObj = (VsxCaptureInformationMessage)dataObj;
                vsxCaptureInformation.triggerCounter = mDataObj.TriggerCtr;
                vsxCaptureInformation.parameterId = mDataObj.ParameterId;
                vsxCaptureInformation.jobId = mDataObj.JobId;
                vsxCaptureInformation.rotaryEncoder = mDataObj.RotaryEncoder;
                vsxCaptureInformation.frameCounter = mDataObj.FrameCounter;
                vsxCaptureInformation.timestamp = mDataObj.Timestamp;
                vsxCaptureInformation.exposureTime = mDataObj.ExposureTime;
                vsxCaptureInformation.gain = mDataObj.Gain;
                vsxCaptureInformation.illumination = mDataObj.Illumination;
                vsxCaptureInformation.triggerSource = mDataObj.TriggerSource;
            }
            else
            {
                // A message of the wrong type returns the same status code used by the disparity
                // getter.
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_DISPARITY_DESCRIPTOR;
            }

            if (Marshal.ReadIntPtr(data) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxCaptureInformation));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxCaptureInformation, structPtr, false);

                Marshal.WriteIntPtr(data, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_NOT_ZERO;

        }

        /// <summary>
        /// Releases a #VsxCaptureInformation structure.
        /// </summary>
        /// <param name="[in,out]"> pData address of the capture information</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseCaptureInformation")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseCaptureInformation
            ([C99Type("VsxCaptureInformation**")] IntPtr pData)
        {
            if (pData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_INVALID_POINTER;
            }

            IntPtr ptr = Marshal.ReadIntPtr(pData);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO;
            }
            // The slot is set to null after freeing so a repeated release is rejected.
            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(pData, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Returns a olr2 capture information containing V1 message data defined by its @a tag .
        ///
        /// The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data olr2 capture information data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetOlr2CaptureInformation")]
        // VsxOlr2CaptureInformation is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxOlr2CaptureInformation is not recognised and will be treated as void
        [C99DeclCode(@"
/// Contains information about image capture
typedef struct _VsxOlr2CaptureInformation {
    LOCAL_UINT64_T frameCounter;
    LOCAL_UINT64_T triggerCounter;
    double currentPosition;
    LOCAL_UINT64_T ioState;
    LOCAL_UINT64_T timestamp;
    unsigned int lmaExposureTime1;
    unsigned int lmaExposureTime2;
    unsigned int lmbExposureTime1;
    unsigned int lmbExposureTime2;
    unsigned short lmaRoiOffsetX;
    unsigned short lmaRoiLengthX;
    unsigned short lmaRoiOffsetZ;
    unsigned short lmaRoiLengthZ;
    unsigned short lmbRoiOffsetX;
    unsigned short lmbRoiLengthX;
    unsigned short lmbRoiOffsetZ;
    unsigned short lmbRoiLengthZ;
    unsigned short autoTriggerFrameRate ;
    unsigned char triggerSource;
} VsxOlr2CaptureInformation;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetOlr2CaptureInformation
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("VsxOlr2CaptureInformation**")] IntPtr data)
        {

            (VsxStatusCode statusCode, IVsxData dataObj) = ValidateAndGetMessage(dch, tag, data);

            if (dataObj == null)
            {
                return (int)statusCode;
            }

            var vsxOlr2CaptureInformation = new VsxOlr2CaptureInformation();

            if (dataObj is VsxOlr2CaptureInformationMessage)
            {
                VsxOlr2CaptureInformationMessage mDataObj = (VsxOlr2CaptureInformationMessage)dataObj;
                vsxOlr2CaptureInformation.frameCounter = mDataObj.FrameCounter;
                vsxOlr2CaptureInformation.triggerCounter = mDataObj.TriggerCounter;
                vsxOlr2CaptureInformation.currentPosition = mDataObj.CurrentPosition;
                vsxOlr2CaptureInformation.ioState = mDataObj.IoState;
                vsxOlr2CaptureInformation.timestamp = mDataObj.Timestamp;
                vsxOlr2CaptureInformation.lmaExposureTime1 = mDataObj.LmaExposureTime1;
                vsxOlr2CaptureInformation.lmaExposureTime2 = mDataObj.LmaExposureTime2;
                vsxOlr2CaptureInformation.lmbExposureTime1 = mDataObj.LmbExposureTime1;
                vsxOlr2CaptureInformation.lmbExposureTime2 = mDataObj.LmbExposureTime2;
                vsxOlr2CaptureInformation.lmaRoiOffsetX = mDataObj.LmaRoiOffsetX;
                vsxOlr2CaptureInformation.lmaRoiLengthX = mDataObj.LmaRoiLengthX;
                vsxOlr2CaptureInformation.lmaRoiOffsetZ = mDataObj.LmaRoiOffsetZ;
                vsxOlr2CaptureInformation.lmaRoiLengthZ = mDataObj.LmaRoiLengthZ;
                vsxOlr2CaptureInformation.lmbRoiOffsetX = mDataObj.LmbRoiOffsetX;
                vsxOlr2CaptureInformation.lmbRoiLengthX = mDataObj.LmbRoiLengthX;
                vsxOlr2CaptureInformation.lmbRoiOffsetZ = mDataObj.LmbRoiOffsetZ;
                vsxOlr2CaptureInformation.lmbRoiLengthZ = mDataObj.LmbRoiLengthZ;
                vsxOlr2CaptureInformation.autoTriggerFrameRate = mDataObj.AutoTriggerFrameRate;
                vsxOlr2CaptureInformation.triggerSource = mDataObj.TriggerSource;
            }
            else
            {
                // A message of the wrong type returns the same status code used by the disparity
                // getter.
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_DISPARITY_DESCRIPTOR;
            }

            if (Marshal.ReadIntPtr(data) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxOlr2CaptureInformation));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxOlr2CaptureInformation, structPtr, false);

                Marshal.WriteIntPtr(data, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_NOT_ZERO;

        }

        /// <summary>
        /// Releases a #VsxOlr2CaptureInformation structure.
        /// </summary>
        /// <param name="[in,out]"> pData address of the olr2 capture information</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseOlr2CaptureInformation")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseOlr2CaptureInformation
            ([C99Type("VsxOlr2CaptureInformation**")] IntPtr pData)
        {
            if (pData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_INVALID_POINTER;
            }

            IntPtr ptr = Marshal.ReadIntPtr(pData);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO;
            }
            // The slot is set to null after freeing so a repeated release is rejected.
            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(pData, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Returns olr2 modbus data containing V1 message data defined by its @a tag .
        ///
        /// The returned memory must be released by the client.
        /// </summary>
        /// <param name="[in]"> container container</param>
        /// <param name="[in]"> data olr2 modbus data data</param>
        /// <param name="[in]"> tag tag of the message</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetOlr2ModbusData")]
        // VsxOlr2ModbusData is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxOlr2ModbusData is not recognised and will be treated as void
        [C99DeclCode(@"
/// Contains information about image capture
typedef struct _VsxOlr2ModbusData{
    unsigned short activationTimer;
    unsigned short compareBuffer;
    unsigned short targetPosition;
    unsigned short robotData[13];
} VsxOlr2ModbusData;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetOlr2ModbusData
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr tag, [C99Type("VsxOlr2ModbusData**")] IntPtr data)
        {
            (VsxStatusCode statusCode, IVsxData dataObj) = ValidateAndGetMessage(dch, tag, data);

            if (dataObj == null)
            {
                return (int)statusCode;
            }

            var vsxOlr2ModbusData = new VsxOlr2ModbusData();

            if (dataObj is VsxOlr2ModbusDataMessage)
            {
                VsxOlr2ModbusDataMessage mDataObj = (VsxOlr2ModbusDataMessage)dataObj;
                vsxOlr2ModbusData.activationTimer = mDataObj.ActivationTimer;
                vsxOlr2ModbusData.compareBuffer = mDataObj.CompareBuffer;
                vsxOlr2ModbusData.targetPosition = mDataObj.TargetPosition;
                // The C struct has a fixed robotData[13] field, so the managed array assigned here
                // must fit that fixed size when it is marshalled.
                vsxOlr2ModbusData.robotData = mDataObj.RobotData;
            }
            else
            {
                // A message of the wrong type returns the same status code used by the disparity
                // getter.
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MESSAGE_IS_NOT_A_DISPARITY_DESCRIPTOR;
            }

            if (Marshal.ReadIntPtr(data) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(vsxOlr2ModbusData));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(vsxOlr2ModbusData, structPtr, false);

                Marshal.WriteIntPtr(data, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_NOT_ZERO;
        }

        /// <summary>
        /// Releases a #VsxOlr2ModbusData structure.
        /// </summary>
        /// <param name="[in,out]"> pData address of the olr2 modbus data</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseOlr2ModbusData")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseOlr2ModbusData
            ([C99Type("VsxOlr2ModbusData**")] IntPtr pData)
        {
            if (pData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_INVALID_POINTER;
            }

            IntPtr ptr = Marshal.ReadIntPtr(pData);
            if (ptr == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_DATA_POINTER_ZERO;
            }
            // The slot is set to null after freeing so a repeated release is rejected.
            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(pData, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Tag list
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetTagList")]
        // VsxTagList is created by DNNE gen and the declaration/definition is provided in the C header
        // whenever DNNE Type is used, VsxTagList is not recognised and will be treated as void
        [C99DeclCode(@"
/// List of all possible tags inside a dynamic container
typedef struct _VsxTagList{
    int length;
    const char** tags;
} VsxTagList;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetTagList
            ([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("VsxTagList**")] IntPtr tagList)
        {

            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_VSX_DATA_CONTAINER_HANDLE_ZERO;
            }

            if (tagList == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_TAGLIST;
            }


            var handle = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var container = DictionaryDataContainer.Find(handle.handle);

            if (container == null)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_DATA_CONTAINER;
            }

            List<string> messageTagList = container.TagListOfContainedMessages;

            // copy everything from messageTagList over to new array
            IntPtr[] ptrArray = new IntPtr[messageTagList.Count];
            for (int i = 0; i < messageTagList.Count; i++)
            {
                // Each tag is copied into its own UTF-8 unmanaged string. That string and the
                // pointer array are separate allocations from the list struct itself.
                ptrArray[i] = StringToHGlobalUTF8(messageTagList[i]);
            }

            var tags = new VsxTagList { length = messageTagList.Count };

            // The pointer array holds one pointer-sized slot per tag, for example 3 tags use 24
            // bytes on a 64-bit process. For an empty container it is a zero-byte allocation with
            // length 0.
            tags.tags = Marshal.AllocHGlobal(IntPtr.Size * messageTagList.Count);

            Marshal.Copy(ptrArray, 0, tags.tags, messageTagList.Count);

            // The output slot must be null. The strings and the array are allocated before this
            // check, so a non-null slot returns an error after they have been allocated.
            if (Marshal.ReadIntPtr(tagList) == IntPtr.Zero)
            {
                // Copy the struct into the structure pointed to, we need to
                // first allocate memory block the struct
                IntPtr structPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tags));
                // Use the .NET method to copy the struct into unmanaged
                //  memory.
                Marshal.StructureToPtr(tags, structPtr, false);

                Marshal.WriteIntPtr(tagList, structPtr);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            return (int)VsxStatusCode.VSX_STATUS_ERROR_TAGLIST_NOT_ZERO;
        }
        #endregion
        #region VIRTUAL SENSOR VSX EXPORTS DATA CONTAINER GETTER PROPERTIES

        /// <summary>
        /// This method returns the number of missing container frames.
        /// </summary>
        /// <param name="[in]     "> vsx system handle</param>
        /// <param name="[in,out] "> result number of missing container frames</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetMissingContainerFramesCounter")]
        [return: C99Type("VsxStatusCode")]
        public static int GetMissingContainerFramesCounter
            ([C99Type("VsxSystemHandle*")] IntPtr vsx, [C99Type("int32_t*")] IntPtr result)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            // A null result pointer is rejected only after the system handle has been checked, so
            // an invalid handle is reported first.
            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_PROPERTY_NULLPTR;
            }

            // Counters are written as 32-bit ints to match the int32_t* declared for C callers.
            Marshal.WriteInt32(result, sensor.MissingContainerFramesCounter);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// This method returns the dynamic container grabber queue size.
        ///
        /// It's value is the number of container that are currently queued in the dynamic container grabber.
        /// This value is always less than or equal to #DynamicContainerGrabberQueueCapacity.
        /// </summary>
        /// <param name="[in]"> vsx system handle</param>
        /// <param name="[in,out]"> result dynamic container grabber queue size</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetDynamicContainerQueueSize")]
        [return: C99Type("VsxStatusCode")]
        public static int GetDynamicContainerQueueSize
            ([C99Type("VsxSystemHandle*")] IntPtr vsx, [C99Type("int32_t*")] IntPtr result)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_PROPERTY_NULLPTR;
            }

            Marshal.WriteInt32(result, sensor.DynamicContainerQueueSize);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// This method returns the number of buffered containers after receiving was stopped for some reason.
        ///
        /// The buffer is cleared by calls of @ref VSX_GetDataContainer and @ref VSX_ResetDynamicContainerGrabber .
        /// </summary>
        /// <param name="[in]"> vsx system handle</param>
        /// <param name="[in,out]"> result1 number of buffered container</param>
        /// <returns>status code</returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetNumberOfCachedContainers")]
        [return: C99Type("VsxStatusCode")]
        public static int GetNumberOfCachedContainers
            ([C99Type("VsxSystemHandle*")] IntPtr vsx, [C99Type("int32_t*")] IntPtr result)
        {
            var statusAndSensor = Helper.GetVsxProtocol(vsx);
            var statusCode = statusAndSensor.Item1;
            var sensor = statusAndSensor.Item2;
            if (statusCode != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)statusCode;
            }

            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_PROPERTY_NULLPTR;
            }

            Marshal.WriteInt32(result, sensor.NumberOfCachedContainers);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        #endregion
    }

}
