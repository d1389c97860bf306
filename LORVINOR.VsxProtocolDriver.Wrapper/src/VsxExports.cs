using DNNE;
using LORVINOR.VsxProtocolDriver;
using LORVINOR.VsxProtocolDriver.Types;
using System;
using System.Runtime.InteropServices;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System.Collections.Generic;
using LoginInfo = System.ValueTuple<LORVINOR.VsxProtocolDriver.Wrapper.VsxStatusCode, string?, string?>;
/// <summary>
/// This module defines all exported functions.
/// </summary>

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
/// <summary>
    /// Collection of all exported functions of this plug-in.
    /// </summary>
    public class VsxExports
    {        
        /// <summary>
        /// Releases a string allocated by the plug-in.
        /// </summary>
        /// <param name="pString">
        /// Pointer to a string to release.
        /// </param>
        /// <returns>
        /// Returns VsxStatusCode. Returns VSX_STATUS_SUCCES if the operation was successfull otherwise the error code.
        /// </returns>        
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseString")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseString([C99Type("const char**")] nint pString)
        {
            try
            {
                // check input
                if (pString == IntPtr.Zero)
                    return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_STRING_DOUBLE_POINTER;

                nint ptr = Marshal.ReadIntPtr(pString);
                if (ptr == IntPtr.Zero)
                    return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_POINTER_TO_STRING;

                Marshal.FreeHGlobal(ptr);
                Marshal.WriteIntPtr(pString, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            catch (Exception ex)
            {
                ErrorMessage.last = ex.Message;
                return (int)VsxStatusCode.VSX_STATUS_ERROR_CATCH_ALL_EXCEPTIONS;
            }
        }

        
        private static int InitTcpSensorImpl(nint pVsx, nint ipAddress, int port, nint pluginName)
        {
            // check input
            if (pVsx == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_DOUBLE_POINTER;
            if (ipAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_IP_ADDRESS;            

            // get strings
            string ipAddressString = Marshal.PtrToStringUTF8(ipAddress);
            string strPluginName = Marshal.PtrToStringUTF8(pluginName);            

            // check if sensor handle's are null
            nint ptr = Marshal.ReadIntPtr(pVsx);
            if (ptr != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(pVsx, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_SENSOR_POINTER_NOT_NULL;
            }
            var vsxHandle = new VsxSystemHandle();

            // create seonsor instance
            vsxHandle.handle = DictionaryDriver.AddTcpSensor(ipAddressString, port, strPluginName);

            // check result
            if (vsxHandle.handle == 0)
            {
                Marshal.WriteIntPtr(pVsx, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_ALLOCATE_NEW_SENSOR;
            }

            // convert to C# to native structure
            nint pTypedStructure = Marshal.AllocHGlobal(Marshal.SizeOf(vsxHandle));
            Marshal.StructureToPtr(vsxHandle, pTypedStructure, false);
            Marshal.WriteIntPtr(pVsx, pTypedStructure);            
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Structure to use for sensor instance
        /// </summary>
        [C99DeclCode(@"
        /// Structure to use for sensor instance
        typedef struct _VsxSystemHandle 
        {
            /// Handle to sensor instance
            int handle; 
        } VsxSystemHandle;
        ")]

        /// <summary>
        /// Initializes the sensor with the given IP address. Default port: 50005
        /// </summary>
        /// <param name="pVsx">
        /// [in, out]. The sensor object will be stored here, on success.
        /// </param>        
        /// <param name="ipAddress">
        /// [in]. a string that contains the IP address to use.
        /// </param>
        /// <param name="pluginName">
        /// [in]. The name of the plugin.
        /// </param>
        /// <returns>
        /// Returns VsxStatusCode.VSX_STATUS_SUCCESS on success, otherwise error code.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_InitTcpSensor")]
        [return: C99Type("VsxStatusCode")]
        public static int InitTcpSensor([C99Type("VsxSystemHandle**")] nint pVsx, [C99Type("const char*")] nint ipAddress, [C99Type("const char*")] nint pluginName)
        {
            return InitTcpSensorImpl(pVsx, ipAddress, 50005, pluginName);
        }

        /// <summary>
        /// Initializes the sensor.
        /// </summary>
        /// <param name="pVsx">
        /// [in,out] The sensor object will be stored here on success.
        /// </param>
        /// <param name="serialPort">
        /// UART port.
        /// </param>
        /// <param name="baudrate">
        /// Baudrate.
        /// </param>
        /// <param name="connectionType">
        /// Connection type
        /// </param>
        /// <param name="pluginName">
        /// The name of the plugin.
        /// </param>
        /// <returns>
        /// Returns VsxStatusCode. Returns VSX_STATUS_SUCCESS on success.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_InitSerialSensor")]
        [return: C99Type("VsxStatusCode")]
        public static int InitSerialSensor([C99Type("VsxSystemHandle**")] nint pVsx, [C99Type("const char*")] nint serialPort, int baudrate, [C99Type("const char*")] nint sensorType, [C99Type("VsxSerialConnectionType")] int connectionType, [C99Type("const char*")] nint pluginName)
        {
            // check input
            if (pVsx == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_DOUBLE_POINTER;
            if (serialPort == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SERIAL_PORT;
            if (!Enum.IsDefined(typeof(SerialConnectionType), connectionType))
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNKNOWN_CONNECTION_TYPE;

            // get strings
            string serialPortString;            
            string sensorTypeString;
            if (sensorType == IntPtr.Zero)
                sensorTypeString = "";
            else
                sensorTypeString = Marshal.PtrToStringUTF8(sensorType);
            serialPortString = Marshal.PtrToStringUTF8(serialPort);            
            string strPluginName = Marshal.PtrToStringUTF8(pluginName);

            // check if sensor handle's are null
            nint ptr = Marshal.ReadIntPtr(pVsx);
            if (ptr != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(pVsx, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_SENSOR_POINTER_NOT_NULL;
            }
            var vsxHandle = new VsxSystemHandle();


            // create seonsor instance
            vsxHandle.handle = DictionaryDriver.AddSerialSensor(serialPortString, baudrate, sensorTypeString, (SerialConnectionType)connectionType, strPluginName);

            // check result
            if (vsxHandle.handle == 0)
            {
                Marshal.WriteIntPtr(pVsx, IntPtr.Zero);
                return (int)VsxStatusCode.VSX_STATUS_ERROR_ALLOCATE_NEW_SENSOR;
            }

            // convert to C# to native structure
            nint pTypedStructure = Marshal.AllocHGlobal(Marshal.SizeOf(vsxHandle));
            Marshal.StructureToPtr(vsxHandle, pTypedStructure, false);
            Marshal.WriteIntPtr(pVsx, pTypedStructure);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }
               
        /// <summary>
        /// Releases the sensor object.
        /// </summary>
        /// <param name="vsx">
        /// A sensor object of type VsxHandle. This must be the same as returned by vsx_InitTcpSensor().
        /// </param>
        /// <returns>
        /// Returns VsxStatusCode. Returns VSX_STATUS_SUCCES if the operation was successfull otherwise the error code.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseSensor")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseSensor([C99Type("VsxSystemHandle**")] nint vsx)
        {
            if (vsx == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_DOUBLE_POINTER;
            nint ptr = Marshal.ReadIntPtr(vsx);
            if (ptr == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_POINTER;
            
            // release & erase sensor by handle
            var vsxHandle = Marshal.PtrToStructure<VsxSystemHandle>(ptr);            
            if (!DictionaryDriver.Remove(vsxHandle.handle))
                return (int)VsxStatusCode.VSX_STATUS_ERROR_FAILED_TO_RELASE_SENSOR;

            Marshal.FreeHGlobal(ptr);
            Marshal.WriteIntPtr(vsx, IntPtr.Zero);            
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        private static int ReConnectTcpDeviceImpl(nint vsx, nint ipAddress, int port)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            if (ipAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_IP_ADDRESS;

            // to string
            string ipAddressString = Marshal.PtrToStringUTF8(ipAddress);

            // call method
            (var ok, var result) = sensor.ReConnectTcpDevice(ipAddressString, port);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Reconnects to sensor
        /// </summary>        
        /// <param name="vsx">
        /// Valid vector sensor handle.
        /// </param>
        /// <param name="ipAddress">
        /// Unicode string containing the IP address to connect to.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReConnectTcpDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int ReConnectTcpDevice([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint ipAddress)
        {
            return ReConnectTcpDeviceImpl(vsx, ipAddress, 50005);
        }

        /// <summary>
        /// Reconnect sensor 
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor handle.
        /// </param>
        /// <param name="ipAddress">
        /// IP address to reconnect to.
        /// </param>        
        /// <param name="username">
        /// Username to login.
        /// </param>
        /// <param name="password">
        /// Password to use for login.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReConnectAndLoginTcpDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int ReConnectAndLoginTcpDevice([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint ipAddress, [C99Type("const char*")] nint username, [C99Type("const char*")] nint password)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            if (ipAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_IP_ADDRESS;
            (status, string? loginUsername, string? loginPassowrd) = GetLoginCredentials(username, password);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // to string
            string ipAddressString = Marshal.PtrToStringUTF8(ipAddress);

            // call method
            (var ok, var result) = sensor.ReConnectAndLoginTcpDevice(ipAddressString, loginUsername, loginPassowrd, 50005);
            return Helper.ValidateErrorCode(ok, result);
        }


        /// <summary>
        /// Reconnect sensor.
        /// </summary>
        /// <param name="vsx">
        /// [int] Valid sensor handle.
        /// </param>
        /// <param name="serialPort">
        /// Serial port.
        /// </param>
        /// <param name="baudrate">
        /// Baudrate.
        /// </param>
        /// <param name="connectionType">
        /// Connection type
        /// </param>
        /// <returns>
        /// VsxStatusCode. Returns VSX_STATUS_SUCCESS on success.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReConnectSerialDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int ReConnectSerialDevice([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint serialPort, int baudrate, [C99Type("VsxSerialConnectionType")] int connectionType)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            if (serialPort == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SERIAL_PORT;
            if (!Enum.IsDefined(typeof(SerialConnectionType), connectionType))
                return (int)VsxStatusCode.VSX_STATUS_ERROR_UNKNOWN_CONNECTION_TYPE;

            // to string
            string serialPortString = Marshal.PtrToStringUTF8(serialPort);

            // call method
            (var ok, var result) = sensor.ReConnectSerialDevice(serialPortString, baudrate, (SerialConnectionType)connectionType);
            return Helper.ValidateErrorCode(ok, result);
        }
               
        /// <summary>
        /// Open a connection to the sensor. 
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>       
        [UnmanagedCallersOnly(EntryPoint = "vsx_Connect")]
        [return: C99Type("VsxStatusCode")]
        public static int Connect([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // call method
            (var ok, var result) = sensor.Connect(timeout_ms: 5000);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Open a connection to the sensor. 
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>
        /// <param name="timeout_ms">
        /// Timeout [ms] until the connection is established. -1 = unlimited wait time.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ConnectEx")]
        [return: C99Type("VsxStatusCode")]
        public static int ConnectEx([C99Type("VsxSystemHandle*")] nint vsx, int timeout_ms)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // call method
            (var ok, var result) = sensor.Connect(timeout_ms: timeout_ms);
            return Helper.ValidateErrorCode(ok, result);
        }

        private static LoginInfo GetLoginCredentials(nint username, nint password)
        {
            if (username == IntPtr.Zero)
                return (VsxStatusCode.VSX_STATUS_ERROR_MISSING_LOGIN_USERNAME, null, null);

            if (password == IntPtr.Zero)
                return (VsxStatusCode.VSX_STATUS_ERROR_MISSING_LOGIN_PASSWORD, null, null);

            // to string
            string usernameString = Marshal.PtrToStringUTF8(username);
            string passwordString = Marshal.PtrToStringUTF8(password);
            return (VsxStatusCode.VSX_STATUS_SUCCESS, usernameString, passwordString);
        }

        /// <summary>
        /// Open and authenticate a connection to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>
        /// <param name="username">
        /// Valid username to use.
        /// </param>        
        /// <param name="password">
        /// Valid password to use.
        /// </param>        
        [UnmanagedCallersOnly(EntryPoint = "vsx_ConnectAndLogin")]
        [return: C99Type("VsxStatusCode")]
        public static int ConnectAndLogin([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint username, [C99Type("const char*")] nint password)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (status, string? usernameString, string? passwordString) = GetLoginCredentials(username, password);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (var ok, var result) = sensor.ConnectAndLogin(usernameString, passwordString, timeout_ms: 1000);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Open and authenticate a connection to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>
        /// <param name="username">
        /// Valid username to use.
        /// </param>        
        /// <param name="password">
        /// Valid password to use.
        /// </param>
        /// <param name="timeout_ms">
        /// Timeout until the connection is established in milliseconds. -1 = unlimited wait time.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ConnectExAndLogin")]
        [return: C99Type("VsxStatusCode")]
        public static int ConnectExAndLogin([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint username, [C99Type("const char*")] nint password, int timeout_ms)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (status, string? usernameString, string? passwordString) = GetLoginCredentials(username, password);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (var ok, var result) = sensor.ConnectAndLogin(usernameString, passwordString, timeout_ms: timeout_ms);
            return Helper.ValidateErrorCode(ok, result);            
        }

        /// <summary>
        /// Authenticate on sensor
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>
        /// <param name="username">
        /// Username.
        /// </param>
        /// <param name="password">
        /// Password.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_Login")]
        [return: C99Type("VsxStatusCode")]
        public static int Login([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint username, [C99Type("const char*")] nint password)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (status, string? usernameString, string? passwordString) = GetLoginCredentials(username, password);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;


            // call method
            (var ok, var result) = sensor.Login(usernameString, passwordString);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Logout from sensor
        /// </summary>        
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>        
        [UnmanagedCallersOnly(EntryPoint = "vsx_Logout")]
        [return: C99Type("VsxStatusCode")]
        public static int Logout([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // call method
            (var ok, var result) = sensor.Logout();
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Initializes the authentication on the given vector sensors.
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor object.
        /// </param>
        /// <param name="password">
        /// Password to use.
        /// </param>
        /// <param name="authenticationMode">
        /// One of VsxDeviceAuthenticationMode.
        /// </param>        
        /// <returns>
        /// Returns VsxStatusCode.VSX_STATUS_SUCCESS on success, otherwise errror code.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_InitializeDevice")]
        [C99DeclCode(@"
/// The desired authentication mode on device.
typedef enum _vsxDeviceAuthenticationMode
        {
            /// No authentication mode needed
            VSX_DEVICE_AUTHENTICATION_MODE_NONE = 0,
            /// Authentication only needed for configuration
            VSX_DEVICE_AUTHENTICATION_MODE_CONFIGURATION_ONLY = 1,
            /// Authentication needed for every access
            VSX_DEVICE_AUTHENTICATION_MODE_FULL = 2,
        }
        VsxDeviceAuthenticationMode;
        ")]
        [return: C99Type("VsxStatusCode")]
        public static int InitializeDevice([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint password, [C99Type("VsxDeviceAuthenticationMode")] int authenticationMode)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            if (password == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_PASSWORD;

            // to string
            string passwordString = Marshal.PtrToStringUTF8(password);
            
            // call method
            (var ok, var result) = sensor.InitializeDevice(passwordString, (DeviceAuthenticationMode)authenticationMode);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Set password
        /// </summary>
        /// <param name="vsx">
        /// Valid vector sensor.
        /// </param>
        /// <param name="authorizationUsername">
        /// Username to authenticate with.
        /// </param>        
        /// <param name="authorizationPassword">
        /// Password to authenticate with.
        /// </param>
        /// <param name="username">
        /// Valid username to configure.
        /// </param>
        /// <param name="password">
        /// Password to be configured.
        /// </param>        
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetPassword")]
        [return: C99Type("VsxStatusCode")]
        public static int SetPassword([C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const char*")] nint authorizationUsername, [C99Type("const char*")] nint authorizationPassword,
            [C99Type("const char*")] nint username, [C99Type("const char*")] nint password)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            (status, string? authorizationUsernameString, string? authorizationPasswordString) = GetLoginCredentials(authorizationUsername, authorizationPassword);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            
            (status, string? usernameString, string? passwordString) = GetLoginCredentials(username, password);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            
            // call method
            (var ok, var result) = sensor.SetPassword(authorizationUsernameString, authorizationPasswordString, usernameString, passwordString);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Returns true if sensor is connected.
        /// </summary>
        /// <param name="vsx">
        /// Valid sensor handle.
        /// </param>
        /// <param name="result">
        /// 0 = disconnected. 1 = connected. Any other value means error.
        /// </param>
        /// <returns>
        /// Returns VSX_STATUS_SUCCESS on success, otherwise error.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetConnected")]
        [return: C99Type("VsxStatusCode")]
        public static int GetConnected([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("int32_t*")] nint result)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // check input
            if (result == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;

            Marshal.WriteInt32(result, sensor.Connected ? 1 : 0);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


        /// <summary>
        /// Disconnects from the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid sensor handle.
        /// </param>        
        /// <returns>
        /// Returns VSX_STATUS_SUCCESS on success, otherwise error.
        /// </returns>
        [UnmanagedCallersOnly(EntryPoint = "vsx_Disconnect")]
        [return: C99Type("VsxStatusCode")]
        public static int Disconnect([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
                                   
            // call method
            (var ok, var result) = sensor.Disconnect();
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Callback helper class for each VsxHandle
        /// </summary>
        private class CallbackHelperConnection 
        {
            static IDictionary<int, CallbackHelperConnection> callbackHelpers = new Dictionary<int, CallbackHelperConnection>();

            /// <summary>
            /// Callback for disconnect
            /// </summary>
            private delegate int onDisconnect(int handle, nint ipAddress, int disconnectEvent, nint description);

            private onDisconnect mFptrOnDisconnect;
            private int mHandle;

            /// <summary>
            /// Forwards a disconnect event to the registered native callback.
            /// </summary>
            private void OnDisconnectImplentation(string ipAddress, DisconnectEvent disconnectEvent, string description)
            {
                nint pIpAddress = MarshalHelper.StringToHGlobalUTF8(ipAddress);
                nint pdescription = MarshalHelper.StringToHGlobalUTF8(description);

                // call dll method
                _ = mFptrOnDisconnect.Invoke(mHandle, pIpAddress, (int)disconnectEvent, pdescription);
                Marshal.FreeHGlobal(pIpAddress);
                Marshal.FreeHGlobal(pdescription);
            }

            public static Action<string, DisconnectEvent, string>? Register(int vsx_handle, nint fptr)
            {
                var inst = new CallbackHelperConnection
                {
                    mFptrOnDisconnect = Marshal.GetDelegateForFunctionPointer<onDisconnect>(fptr),
                    mHandle = vsx_handle
                };
                callbackHelpers[vsx_handle] = inst;
                return inst.OnDisconnectImplentation;
            }

            public static Action<string, DisconnectEvent, string>? Deregister(int vsx_handle)
            {                
                if (callbackHelpers.TryGetValue(vsx_handle, out var inst))
                {
                    _ = callbackHelpers.Remove(vsx_handle);
                    return inst.OnDisconnectImplentation;
                }
                return null;
            }
        }

        [C99DeclCode(@"
/// status code of dinconnect event
typedef enum _vsxDisconnectEvent {
    VSX_DISCONNECT_EVENT_REMOTE_HOST_CONNECTION_CLOSED = 0,
    VSX_DISCONNECT_EVENT_DISCONNECT_CALLED = 1,
    VSX_DISCONNECT_EVENT_CONNECTION_ERROR = 2
} VsxDisconnectEvent;

/// Callback definition for disconnect event
typedef void (*vsx_OnDisconnect) (int handle, const char* ipAddress, VsxDisconnectEvent disconnectEvent, const char* description);
")]

        /// <summary>
        /// Registers the callback function for vsx disconnect events.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle
        /// </param>
        /// <param name="fptr">
        /// Valid function pointer.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_RegisterOnDisconnect")]
        [return: C99Type("VsxStatusCode")]
        public static int RegisterOnDisconnect([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("vsx_OnDisconnect")] nint fptr)
        {
            if (fptr == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_CALLBACK;

            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // get sensor handle
            var vsxHandle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);            
            sensor.OnDisconnect -= CallbackHelperConnection.Deregister(vsxHandle.handle);
            sensor.OnDisconnect += CallbackHelperConnection.Register(vsxHandle.handle, fptr);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Deregisters callback function for vsx disconnect events.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_DeregisterOnDisconnect")]
        [return: C99Type("VsxStatusCode")]
        public static int DeregisterOnDisconnect([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // get sensor handle
            var vsxHandle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);
            sensor.OnDisconnect -= CallbackHelperConnection.Deregister(vsxHandle.handle);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Callback helper class for each VsxHandle
        /// </summary>
        private class CallbackHelperSessionMessageReceived
        {
            static IDictionary<int, CallbackHelperSessionMessageReceived> callbackHelpers = new Dictionary<int, CallbackHelperSessionMessageReceived>();

            /// <summary>
            /// Callback defintion of OnSessoinMessageReceived
            /// </summary>
            /// <returns>
            /// VsxStatusCode
            /// </returns>
            private delegate int onSessionMessageReceived(int handle, int sessionType, int timeout);

            private onSessionMessageReceived mFptrOnSessionMessageReceived;
            private int mHandle;

            private void OnSessionMessageReceivedImplentation(IVsxSessionData sessionMessage)
            {
                // call dll method
                _ = mFptrOnSessionMessageReceived.Invoke(mHandle, (int)sessionMessage.SessionType, (int)sessionMessage.Timeout.TotalMilliseconds);
            }

            public static Action<IVsxSessionData>? Register(int vsx_handle, nint fptr)
            {
                var inst = new CallbackHelperSessionMessageReceived
                {
                    mFptrOnSessionMessageReceived = Marshal.GetDelegateForFunctionPointer<onSessionMessageReceived>(fptr),
                    mHandle = vsx_handle
                };
                callbackHelpers[vsx_handle] = inst;
                return inst.OnSessionMessageReceivedImplentation;
            }

            public static Action<IVsxSessionData>? Deregister(int vsx_handle)
            {
                if (callbackHelpers.TryGetValue(vsx_handle, out var inst))
                {
                    _ = callbackHelpers.Remove(vsx_handle);
                    return inst.OnSessionMessageReceivedImplentation;
                }
                return null;
            }
        }

        [C99DeclCode(@"
/// Status type of session message
typedef enum _vsxSessionTypes {
    VSX_SESSION_TYPES_LOGIN_REQUIRED = 0,
    VSX_SESSION_TYPES_INITIAL_PASSWORD_REQUIRED = 1,
    VSX_SESSION_TYPES_LOGIN = 2,
    VSX_SESSION_TYPES_LOGIN_REPLY = 3,
    VSX_SESSION_TYPES_SET_PASSWORD = 4,
    VSX_SESSION_TYPES_SET_PASSWORD_REPLY = 5,
    VSX_SESSION_TYPES_TIMEOUT_ANNOUNCEMENT = 6,
    VSX_SESSION_TYPES_TIMEOUT = 7,
    VSX_SESSION_TYPES_LOGOUT = 8,
    VSX_SESSION_TYPES_LOGOUT_REPLY = 9,
    VSX_SESSION_TYPES_UNKNOWN = 10
} VsxSessionTypes;

/// Callback defition for session message received
typedef void (*vsx_OnSessionMessageReceived) (int handle, VsxSessionTypes sessionType, int timeout);
")]

        /// <summary>
        /// Registers the callback function for vsx session messages.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle
        /// </param>
        /// <param name="fptr">
        /// Valid function pointer.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_RegisterOnSessionMessageReceived")]
        [return: C99Type("VsxStatusCode")]
        public static int RegisterOnSessionMessageReceived([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("vsx_OnSessionMessageReceived")] nint fptr)
        {
            if (fptr == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_CALLBACK;

            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // get sensor handle
            var vsxHandle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);
            sensor.OnSessionMessageReceived -= CallbackHelperSessionMessageReceived.Deregister(vsxHandle.handle);
            sensor.OnSessionMessageReceived += CallbackHelperSessionMessageReceived.Register(vsxHandle.handle, fptr);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


        /// <summary>
        /// Deregisters callback function for vsx session messages.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_DeregisterOnSessionMessageReceived")]
        [return: C99Type("VsxStatusCode")]
        public static int DeregisterOnSessionMessageReceived([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // get sensor handle
            var vsxHandle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);
            sensor.OnSessionMessageReceived -= CallbackHelperSessionMessageReceived.Deregister(vsxHandle.handle);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Sends keep alive message to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>        
        [UnmanagedCallersOnly(EntryPoint = "vsx_SendSessionKeepAlive")]
        [return: C99Type("VsxStatusCode")]
        public static int SendSessionKeepAlive([C99Type("VsxSystemHandle*")] nint vsx)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // call method
            (var ok, var result) = sensor.SendSessionKeepAlive();
            return Helper.ValidateErrorCode(ok, result); 
        }

        /// <summary>
        /// Sends a test command to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid sensor handle.
        /// </param>
        /// <param name="command">
        /// Test command number to execute.
        /// </param>
        /// <param name="inputValue">
        /// (optional) input value string.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_TestSystem")]
        [return: C99Type("VsxStatusCode")]
        public static int TestSystem([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint command, [C99Type("const char*")] nint inputValue, [C99Type("const char**")] nint outputValue, [C99Type("int32_t*")] nint status)
        {
            return TestSystemCommon(vsx, command, inputValue, outputValue, status, -1);
        }

        /// <summary>
        /// Sends a test command to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid sensor handle.
        /// </param>
        /// <param name="command">
        /// Test command number to execute.
        /// </param>
        /// <param name="inputValue">
        /// (optional) input value string.
        /// </param>
        /// <param name="timeout_ms">
        /// (optional) Timeout in milliseconds to wait for an answer from the sensor. -1 = unlimited wait time.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_TestSystemEx")]
        [return: C99Type("VsxStatusCode")]
        public static int TestSystemEx([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint command, [C99Type("const char*")] nint inputValue, [C99Type("const char**")] nint outputValue, [C99Type("int32_t*")] nint status, int timeout_ms)
        {
            return TestSystemCommon(vsx, command, inputValue, outputValue, status, timeout_ms);
        }

        /// <summary>
        /// Shared body of vsx_TestSystem and vsx_TestSystemEx. On success *outputValue receives the
        /// device's output value as a string the caller releases with vsx_ReleaseString, and
        /// *status the device's status.
        /// </summary>
        private static int TestSystemCommon(nint vsx, nint command, nint inputValue, nint outputValue, nint status, int timeout_ms)
        {
            (var vsxStatus, var sensor) = Helper.GetVsxProtocol(vsx);
            if (vsxStatus != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)vsxStatus;

            // check input
            if (command == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_COMMAND;
            if (outputValue == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_STRING_DOUBLE_POINTER;
            if (status == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;

            // to string, the input value is optional
            string commandString = Marshal.PtrToStringUTF8(command);
            string inputValueString = inputValue == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(inputValue);

            // call method
            (var ok, _, var responseValue, var state, var result) = sensor.SendTestSystemCommand(commandString, inputValueString, timeout_ms);
            if (!ok)
                return Helper.ValidateErrorCode(ok, result);

            // The status is parsed before anything is allocated, so a failure leaves nothing to free.
            if (!int.TryParse(state, out var stateValue))
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;

            Marshal.WriteIntPtr(outputValue, MarshalHelper.StringToHGlobalUTF8(responseValue));
            Marshal.WriteInt32(status, stateValue);
            return Helper.ValidateErrorCode(ok, result);
        }
        
        /// <summary>
        /// Gets the wait timeout while waiting for responses from the sensor.
        /// </summary>
        /// <param name="vsx"> 
        /// Valid sensor handle.
        /// </param>
        /// <param name="timeout_ms">
        /// Current timeout in milliseconds. -1 = unlimited wait time.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetWaitTimeout")]
        [return: C99Type("VsxStatusCode")]
        public static int GetWaitTimeout([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("int32_t*")] nint timeout_ms)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // check input
            if (timeout_ms == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;

            Marshal.WriteInt32(timeout_ms, sensor.WaitTimeout);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


        /// <summary>
        /// Sets the timeout while waiting for responses from the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        /// <param name="timeout_ms">
        /// Timeout in milliseconds. -1 = unlimited wait time.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetWaitTimeout")]
        [return: C99Type("VsxStatusCode")]
        public static int SetWaitTimeout([C99Type("VsxSystemHandle*")] nint vsx, int timeout_ms)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;

            // set timeout
            sensor.WaitTimeout = timeout_ms;
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


        /// <summary>
        /// Send data file to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        /// <param name="fileName">
        /// The (fullpath) file to upload e.g. "C:/folder/subfolder/filename.ext".
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_UploadData")]
        [return: C99Type("VsxStatusCode")]
        public static int UploadData([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint fileName)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            // check input
            if (fileName == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_FILENAME;

            // to string
            string fileNameString = Marshal.PtrToStringUTF8(fileName);

            // call method
            (var ok, var result) = sensor.UploadData(fileNameString);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Sends firmware to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid sensor handle.
        /// </param>
        /// <param name="fileName">
        /// The (fullpath) file to upload e.g. "C:/folder/subfolder/filename.ext".
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SendFirmware")]
        [return: C99Type("VsxStatusCode")]
        public static int SendFirmware([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint fileName)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            // check input
            if (fileName == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_FILENAME;

            // to string
            string fileNameString = Marshal.PtrToStringUTF8(fileName);

            // call method
            (var ok, var result) = sensor.SendFirmware(fileNameString, false);
            return Helper.ValidateErrorCode(ok, result);
        }
               
        /// <summary>
        /// Sends a XML data message to the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        /// <param name="xmlCommand">
        /// XML command message to send.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SendXmlDataMessage")]
        [return: C99Type("VsxStatusCode")]
        public static int SendXmlDataMessage([C99Type("VsxSystemHandle*")] nint vsx, [C99Type("const char*")] nint xmlCommand)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            // check input
            if (xmlCommand == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_XML_COMMAND;

            // to string
            string xmlCommandString = Marshal.PtrToStringUTF8(xmlCommand);

            // call method
            (var ok, var result) = sensor.SendXmlDataMessage(xmlCommandString);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Sets the network settings of the sensor.
        /// </summary>
        /// <param name="vsx">
        /// Valid vsx sensor handle.
        /// </param>
        /// <param name="ipAddress">
        /// New IP address.
        /// </param>
        /// <param name="networkMask">
        /// New network mask.
        /// </param>
        /// <param name="gateway">
        /// New gateway.
        /// </param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetNetworkSettings")]
        [return: C99Type("VsxStatusCode")]
        public static int SetNetworkSettings([C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const char*")] nint ipAddress, [C99Type("const char*")] nint networkMask, [C99Type("const char*")] nint gateway)
        {
            (var status, var sensor) = Helper.GetVsxProtocol(vsx);
            if (status != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)status;
            
            if (ipAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_NETWORK_IP_ADDRESS;
            if (networkMask == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_NETWORK_MASK;
            if (gateway == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_GATEWAY;

            // to string
            string ipAddressString = Marshal.PtrToStringUTF8(ipAddress);
            string networkMaskString = Marshal.PtrToStringUTF8(networkMask);
            string gatewayString = Marshal.PtrToStringUTF8(gateway);

            // call method
            (var ok, var result) = sensor.SetNetworkSettings(ipAddressString, networkMaskString, gatewayString);
            return Helper.ValidateErrorCode(ok, result);
        }

        /// <summary>
        /// Sets the network settings of the sensor.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetNetworkSettingsViaUdp")]
        [return: C99Type("VsxStatusCode")]
        public static int SetNetworkSettingsViaUdp([C99Type("const char*")] nint macAddress,
            [C99Type("const char*")] nint ipAddress, [C99Type("const char*")] nint networkMask, [C99Type("const char*")] nint gateway)
        {           
            if (macAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_MAC_ADDRESS;
            if (ipAddress == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_NETWORK_IP_ADDRESS;
            if (networkMask == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_NETWORK_MASK;
            if (gateway == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_GATEWAY;

            // to string
            string macAddressString = Marshal.PtrToStringUTF8(macAddress);
            string ipAddressString = Marshal.PtrToStringUTF8(ipAddress);
            string networkMaskString = Marshal.PtrToStringUTF8(networkMask);
            string gatewayString = Marshal.PtrToStringUTF8(gateway);
            
            // set network settings
            (var ok, var result) = VsxProtocolDriverSync.SetNetworkSettingsViaUdp(macAddressString, ipAddressString, networkMaskString, gatewayString);
            return Helper.ValidateErrorCode(ok, result);            
        }
    }
}
