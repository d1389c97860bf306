// Host example: does what a native host of the C-export plug-in (part 001) does. DNNE's native shim
// is not built here, so the vsx_* exports ([UnmanagedCallersOnly] methods) are called through
// unmanaged function pointers, in the order a C host calls them, against a device (or the stand-in
// stubs/VsxDevice) at the address given as the only argument. vsx_InitTcpSensor uses port 50005.
//
//   dotnet run --project example -- 127.0.0.1

using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;

namespace VsxHostExample
{
    /// <summary>C declaration VsxSystemHandle / VsxDataContainerHandle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Handle
    {
        /// <summary>
        /// The driver's handle number. InitTcpSensor writes a pointer to one of these into the
        /// host's variable, every later call passes that pointer, and ReleaseSensor gets the
        /// variable's address again.
        /// </summary>
        public int handle;
    }

    /// <summary>C declaration VsxDevice.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Device
    {
        /// <summary>
        /// The exports write this struct through a pointer, so with sequential layout the field
        /// order and types must match the C declaration exactly. Each nint is read here as a UTF-8
        /// C string through Str.
        /// </summary>
        public nint ipAddress, networkMask, gateway, macAddress, firmwareVersion, sensorType, sensorName;
        public int busy, deviceVsxVersionMajor, deviceVsxVersionMinor;
        /// <summary>
        /// comPort, baudrate and headAddress are not read by this TCP example. They must stay so
        /// that isLoginNeeded keeps its C offset.
        /// </summary>
        public nint comPort;
        public int baudrate;
        public nint headAddress;
        public int isLoginNeeded;
    }

    /// <summary>C declaration VsxImage.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Image
    {
        /// <summary>
        /// Only width, height, linePitch, format and frameCounter are printed. rawdata and the
        /// doubles still have to be declared, in this order, to keep the layout equal to the C
        /// struct.
        /// </summary>
        public nint rawdata;
        public int format, width, height, linePitch;
        public long frameCounter;
        public double coordinateScale, coordinateOffset, axisMin, axisMax, invalidDataValue;
    }

    /// <summary>
    /// unsafe is needed for the function pointers and for taking the addresses of locals passed as
    /// out parameters.
    /// </summary>
    static unsafe class Program
    {
        // The parameter the example reads and writes: settings version, configuration id and
        // version, parameter id.
        const uint SettingsVersion = 3;
        const string ConfigurationId = "Camera";
        const uint ConfigurationVersion = 2;
        const string ParameterId = "ExposureTime";

        /// <summary>
        /// Returns 2 on a wrong argument count and 1 when InitTcpSensor fails. Otherwise it returns
        /// 0 whatever the later calls give, since their statuses are only printed.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VsxHostExample <device address>");
                return 2;
            }

            // Taking the address of an [UnmanagedCallersOnly] method gives a pointer that is
            // called with the unmanaged convention a C host uses. Each pointer type must match its
            // export's parameter list exactly, with nint for every C pointer.
            delegate* unmanaged<nint, nint, nint, int> initTcpSensor = &VsxExports.InitTcpSensor;
            delegate* unmanaged<nint, int> connect = &VsxExports.Connect;
            delegate* unmanaged<nint, nint, int> getDeviceInformation = &VsxExportsDevice.GetDeviceInformation;
            delegate* unmanaged<nint, int> releaseDevice = &VsxExportsDevice.ReleaseDevice;
            delegate* unmanaged<nint, uint, nint, uint, nint, nint, int> getParameterInt32 = &VsxExportsParameter.GetSingleParameterValueInt32;
            delegate* unmanaged<nint, uint, nint, uint, nint, int, int> setParameterInt32 = &VsxExportsParameter.SetSingleParameterValueInt32;
            delegate* unmanaged<nint, nint, int, int> getDataContainer = &VsxExportsDataContainer.GetDataContainer;
            delegate* unmanaged<nint, nint, nint, int> getImage = &VsxExportsDataContainer.GetImage;
            delegate* unmanaged<nint, nint, nint, int> saveData = &VsxExportsDataContainer.SaveData;
            delegate* unmanaged<nint, int> releaseDataContainer = &VsxExportsDataContainer.ReleaseDataContainer;
            delegate* unmanaged<nint, nint, int> downloadParameterSet = &VsxExportsParameter.DownloadParameterSet;
            delegate* unmanaged<nint, nint, int> uploadParameterSet = &VsxExportsParameter.UploadParameterSet;
            delegate* unmanaged<nint, int> saveParameterSet = &VsxExportsParameter.SaveParameterSetOnDevice;
            delegate* unmanaged<nint, int> loadParameterSet = &VsxExportsParameter.LoadParameterSetOnDevice;
            delegate* unmanaged<nint, int> loadDefaultParameterSet = &VsxExportsParameter.LoadDefaultParameterSetOnDevice;
            delegate* unmanaged<nint, nint, nint, nint, int> setNetworkSettings = &VsxExports.SetNetworkSettings;
            delegate* unmanaged<nint, nint, int> registerOnDisconnect = &VsxExports.RegisterOnDisconnect;
            delegate* unmanaged<nint, int> deregisterOnDisconnect = &VsxExports.DeregisterOnDisconnect;
            delegate* unmanaged<nint, nint, int> reConnectTcpDevice = &VsxExports.ReConnectTcpDevice;
            delegate* unmanaged<nint, nint, int> getConnected = &VsxExports.GetConnected;
            delegate* unmanaged<nint, int> disconnect = &VsxExports.Disconnect;
            delegate* unmanaged<nint, int> releaseSensor = &VsxExports.ReleaseSensor;

            // Passed by address so that InitTcpSensor can fill it in.
            Handle* vsx = null;
            // Used again by SetNetworkSettings and ReConnectTcpDevice. The using var keeps its
            // memory until Main returns.
            using var address = new Utf8(args[0]);
            using var pluginName = new Utf8("");
            int status = initTcpSensor((nint)(&vsx), address, pluginName);
            Print("vsx_InitTcpSensor", status);
            // Without a handle no other call can run, so the program ends here without calling
            // ReleaseSensor.
            if (status != 0)
                return 1;

            status = connect((nint)vsx);
            Print("vsx_Connect", status);
            // The device calls run only on a successful connect. ReleaseSensor at the end runs in
            // both cases.
            if (status == 0)
            {
                // Filled in through its address. The strings are copied into managed strings by
                // Str before ReleaseDevice is given the pointer's address.
                Device* device = null;
                status = getDeviceInformation((nint)vsx, (nint)(&device));
                Print("vsx_GetDeviceInformation", status);
                if (status == 0)
                {
                    Console.WriteLine($"  ip {Str(device->ipAddress)}, mask {Str(device->networkMask)}, gateway {Str(device->gateway)}, mac {Str(device->macAddress)}");
                    Console.WriteLine($"  sensor {Str(device->sensorType)} '{Str(device->sensorName)}', firmware {Str(device->firmwareVersion)}, VSX {device->deviceVsxVersionMajor}.{device->deviceVsxVersionMinor}, busy {device->busy}, login needed {device->isLoginNeeded}");
                    Print("vsx_ReleaseDevice", releaseDevice((nint)(&device)));
                }

                using var configurationId = new Utf8(ConfigurationId);
                using var parameterId = new Utf8(ParameterId);
                int value = 0;
                status = getParameterInt32((nint)vsx, SettingsVersion, configurationId, ConfigurationVersion, parameterId, (nint)(&value));
                Print($"vsx_GetSingleParameterValueInt32 {ConfigurationId}/{ParameterId}", status, status == 0 ? $"value {value}" : null);
                if (status == 0)
                {
                    // Writes one more than the value just read, e.g. 100 then 101. The read after
                    // it shows whether the device kept the new value.
                    status = setParameterInt32((nint)vsx, SettingsVersion, configurationId, ConfigurationVersion, parameterId, value + 1);
                    Print($"vsx_SetSingleParameterValueInt32 {ConfigurationId}/{ParameterId} = {value + 1}", status);
                    status = getParameterInt32((nint)vsx, SettingsVersion, configurationId, ConfigurationVersion, parameterId, (nint)(&value));
                    Print($"vsx_GetSingleParameterValueInt32 {ConfigurationId}/{ParameterId}", status, status == 0 ? $"value {value}" : null);
                }
                // A parameter id the configuration does not hold, so the printed status is the
                // device's error code, named by Print.
                using var unknownId = new Utf8("NoSuchParameter");
                Print($"vsx_GetSingleParameterValueInt32 {ConfigurationId}/NoSuchParameter (the device's error)",
                    getParameterInt32((nint)vsx, SettingsVersion, configurationId, ConfigurationVersion, unknownId, (nint)(&value)));

                // The parameter set: to a file and back, then saved, loaded and loaded with its defaults on the device.
                string setFile = Path.Combine(Path.GetTempPath(), "vsx_host_example_parameters.xml");
                using var setFileName = new Utf8(setFile);
                // The download writes the device's set to this file. The upload then sends the
                // same file back, so the download has to come first. The file is left in the temp
                // directory.
                Print($"vsx_DownloadParameterSet -> {setFile}", downloadParameterSet((nint)vsx, setFileName));
                Print($"vsx_UploadParameterSet <- {setFile}", uploadParameterSet((nint)vsx, setFileName));
                Print("vsx_SaveParameterSetOnDevice", saveParameterSet((nint)vsx));
                Print("vsx_LoadParameterSetOnDevice", loadParameterSet((nint)vsx));
                Print("vsx_LoadDefaultParameterSetOnDevice", loadDefaultParameterSet((nint)vsx));
                // Read again after the default set was loaded, so it shows the value now in effect
                // rather than the one written above.
                status = getParameterInt32((nint)vsx, SettingsVersion, configurationId, ConfigurationVersion, parameterId, (nint)(&value));
                Print($"vsx_GetSingleParameterValueInt32 {ConfigurationId}/{ParameterId}", status, status == 0 ? $"value {value}" : null);

                // The device keeps its address here, so the reconnect below finds it again.
                using var networkMask = new Utf8("255.0.0.0");
                using var gateway = new Utf8("0.0.0.0");
                Print($"vsx_SetNetworkSettings {args[0]} 255.0.0.0 0.0.0.0", setNetworkSettings((nint)vsx, address, networkMask, gateway));

                Handle* dch = null;
                // Filled in through its address like the sensor handle. It is released by address
                // once both the image and the save calls are done.
                status = getDataContainer((nint)vsx, (nint)(&dch), 5000);
                Print("vsx_GetDataContainer", status);
                if (status == 0)
                {
                    // The same tag names the data for both GetImage and SaveData.
                    using var tag = new Utf8("Image");
                    Image* image = null;
                    // image is dereferenced only when the status is 0. On failure the pointer may
                    // still be null, and the conditional then prints no detail.
                    status = getImage((nint)dch, tag, (nint)(&image));
                    Print("vsx_GetImage Image", status, status == 0
                        ? $"{image->width} x {image->height}, line pitch {image->linePitch}, format {image->format}, frame {image->frameCounter}"
                        : null);

                    string fileName = Path.Combine(Path.GetTempPath(), "vsx_host_example_image");
                    using var file = new Utf8(fileName);
                    // The name is passed without an extension. The printed ".*" stands for
                    // whatever SaveData adds.
                    Print($"vsx_SaveData Image -> {fileName}.*", saveData((nint)dch, tag, file));
                    Print("vsx_ReleaseDataContainer", releaseDataContainer((nint)(&dch)));
                }

                // The callback pointer is cast to nint to fit the export's parameter. Its
                // signature must match vsx_OnDisconnect. It is registered before the Disconnect
                // below so that this disconnect can be reported through OnDisconnect.
                Print("vsx_RegisterOnDisconnect", registerOnDisconnect((nint)vsx, (nint)(delegate* unmanaged<int, nint, int, nint, int>)&OnDisconnect));
                Print("vsx_Disconnect", disconnect((nint)vsx));
                Print("vsx_ReConnectTcpDevice", reConnectTcpDevice((nint)vsx, address));
                int connected = 0;
                // connected is printed whatever the status. If the call does not write it, it
                // stays 0.
                Print("vsx_GetConnected", getConnected((nint)vsx, (nint)(&connected)), $"connected {connected}");
                // Deregistering before the second Disconnect keeps OnDisconnect from being called
                // for it.
                Print("vsx_DeregisterOnDisconnect", deregisterOnDisconnect((nint)vsx));
                Print("vsx_Disconnect", disconnect((nint)vsx));
            }

            // Gets the variable's address, as InitTcpSensor did. This runs whether or not Connect
            // succeeded.
            Print("vsx_ReleaseSensor", releaseSensor((nint)(&vsx)));
            return 0;
        }

        /// <summary>C declaration vsx_OnDisconnect.</summary>
        [UnmanagedCallersOnly]
        static int OnDisconnect(int handle, nint ipAddress, int disconnectEvent, nint description)
        {
            // Called from unmanaged code. The two string arguments are read as UTF-8 and the
            // method returns 0.
            Console.WriteLine($"  OnDisconnect: handle {handle}, {Str(ipAddress)}, event {disconnectEvent}, '{Str(description)}'");
            return 0;
        }

        /// <summary>
        /// Statuses defined in VsxStatusCode print by that name. Any other status is cast to
        /// ErrorId, e.g. 1234 prints "driver error " followed by the ErrorId name, or by the number
        /// itself when ErrorId has no member with that value.
        /// </summary>
        static void Print(string call, int status, string detail = null)
        {
            // Codes that are no VsxStatusCode are the driver's ErrorId.
            string name = Enum.IsDefined(typeof(VsxStatusCode), status) ? ((VsxStatusCode)status).ToString() : "driver error " + (ErrorId)status;
            // The ": detail" part is added only when a detail is given.
            Console.WriteLine($"{call}: {status} ({name}){(detail != null ? ": " + detail : "")}");
        }

        /// <summary>
        /// Marshal.PtrToStringUTF8 returns null for a zero pointer, which interpolation prints as
        /// an empty text.
        /// </summary>
        static string Str(nint p) => Marshal.PtrToStringUTF8(p);

        /// <summary>A null-terminated UTF-8 string in unmanaged memory, as a C host passes it.</summary>
        sealed class Utf8 : IDisposable
        {
            /// <summary>
            /// Memory from StringToCoTaskMemUTF8, owned by this object until Dispose frees it with
            /// FreeCoTaskMem. The pointer must not be passed to an export after that.
            /// </summary>
            readonly nint ptr;
            public Utf8(string s) => ptr = Marshal.StringToCoTaskMemUTF8(s);
            /// <summary>
            /// Lets an instance be passed wherever an export expects a C string pointer.
            /// </summary>
            public static implicit operator nint(Utf8 s) => s.ptr;
            public void Dispose() => Marshal.FreeCoTaskMem(ptr);
        }
    }
}
