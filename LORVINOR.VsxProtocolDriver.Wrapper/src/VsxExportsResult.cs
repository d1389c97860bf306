#pragma warning disable SYSLIB1054
#pragma warning disable IDE1006 // Wrong capitalization for external functions/structs

using DNNE;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    public class VsxExportsResult
    {
        private static int GetResultElementData(nint dch, nint resultId, nint xPath, out string result)
        {
            result = null;
            if (xPath == IntPtr.Zero)
            {
                return -32820;
            }
            var xPathString = Marshal.PtrToStringUTF8(xPath);

            int retVal = GetResultXmlData(dch, resultId, out var resultXmlData);
            if(retVal != (int)VsxStatusCode.VSX_STATUS_SUCCESS) { 
                return retVal;
            }
            XmlNode node;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(resultXmlData);
                node = xmlDocument.DocumentElement.SelectSingleNode(xPathString);
            }
            catch (Exception)
            {
                return (int)VsxStatusCode.VSX_ERROR_UNEXPECTED;
            }

            if (node == null)
            {
                return (int)VsxStatusCode.VSX_WARNING_XPATH_NOT_FOUND;
            }

            result = node.Value;
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        private static int GetResultXmlData(nint dch, nint resultId, out string result)
        {
            result = null;

            if (dch == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_ERROR_DATACONTAINER_NULL;
            }
            if (resultId == IntPtr.Zero)
            {
                return -32823;
            }

            var container = Marshal.PtrToStructure<VsxDataContainerHandle>(dch);
            var dataContainer = DictionaryDataContainer.Find(container.handle);

            if(dataContainer == null)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_HANDLE;
            }

            var resultString = Marshal.PtrToStringUTF8(resultId);
            var message = dataContainer.GetMessage(resultString);
            if(message == null)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_CALL; 
            }

            if (message is Communication.Vsx.Message.VsxResultDataMessage)
            {
                var resultDataMessage = message as Communication.Vsx.Message.VsxResultDataMessage;
                result = resultDataMessage.ResultString;

            }
            else if (message is Communication.Vsx.Message.VsxApplicationResultDataMessage)
            {
                var resultDataMessage = message as Communication.Vsx.Message.VsxApplicationResultDataMessage;
                result = resultDataMessage.ApplicationResultString;

            }
            else
            {
                return (int)VsxStatusCode.VSX_ERROR_UNEXPECTED;
            }

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }


#if (!VSX_EXPORT_DISABLED)
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetResultElementInt32")]
        [return: C99Type("VsxStatusCode")]
        public static int GetResultElementInt32([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr resultId, [C99Type("const char*")] IntPtr xPath, [C99Type("int32_t*")] IntPtr result)
        {
            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_RESULT;
            }

            int retVal = GetResultElementData(dch, resultId, xPath, out var valueStr);
            if( retVal != (int)VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return retVal;
            }

            if (!int.TryParse(valueStr, out var resultVal))
            {
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;
            }

            Marshal.WriteInt32(result, resultVal);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        [UnmanagedCallersOnly(EntryPoint = "vsx_GetResultElementInt64")]
        [return: C99Type("VsxStatusCode")]
        public static int GetResultElementInt64([C99Type("VsxDataContainerHandle*")] IntPtr dch, [C99Type("const char*")] IntPtr resultId, [C99Type("const char*")] IntPtr xPath, [C99Type("LOCAL_INT64_T*")] IntPtr result)
        {
            
            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_RESULT;
            }

            int retVal = GetResultElementData(dch, resultId, xPath, out var valueStr);
            if (retVal != (int)VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return retVal;
            }

            if (!long.TryParse(valueStr, out var resultVal))
            {
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;
            }

            Marshal.WriteInt64(result, resultVal);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        [UnmanagedCallersOnly(EntryPoint = "vsx_GetResultElementDouble")]
        [return: C99Type("VsxStatusCode")]
        public static int GetResultElementDouble([C99Type("VsxDataContainerHandle*")] IntPtr dch, 
                                                 [C99Type("const char*")] IntPtr resultId, 
                                                 [C99Type("const char*")] IntPtr xPath, 
                                                 [C99Type("double*")] IntPtr result)
        {
            if (result == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_RESULT;
            }

            int retVal = GetResultElementData(dch, resultId, xPath, out var valueStr);
            if (retVal != (int)VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return retVal;
            }

            var resultVal = new double[1];
            if (!double.TryParse(valueStr, NumberStyles.Number, CultureInfo.InvariantCulture, out resultVal[0]))
            {
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;
            }

            Marshal.Copy(resultVal, 0, result, 1);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

#endif
    }
}
