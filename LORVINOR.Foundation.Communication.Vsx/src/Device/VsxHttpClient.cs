/*
 * HTTP client built on VsxDevice that polls a device's status as JSON and asks it to restart, both
 * through Transport.SendMessageWaitForResult.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Base class for Vsx Http clients
    /// </summary>
    public class VsxHttpClient : VsxDevice
    {
        #region Constructor + Destructor

        internal VsxHttpClient(StreamTransport transport) : base(transport)
        {
            //used for toggle the dot at the end of the message
            toggleVar = true;
        }

        #endregion

        public (bool init, FirmwareState status, string msg) GetHttpMessage(string ip)
        {
            var fwstate = new FirmwareState();
            var httpMessage = new VsxRawDataMessage(false);
            // The message payload is the status URL for the given ip, encoded with the platform
            // default encoding.
            httpMessage.Initialize(Encoding.Default.GetBytes("http://" + ip + "/getstatus.json"));
            try
            {
                fwstate = JsonConvert.DeserializeObject<FirmwareState>(Transport.SendMessageWaitForResult(httpMessage, ip, "GET"));
                // An empty status text is replaced by one that alternates between two forms on
                // each call, so a display polling this method shows progress.
                if (fwstate.Msg == string.Empty)
                {
                    fwstate.Msg = toggleVar ? "Flashing file..." : "Flashing file";
                    toggleVar = !toggleVar;
                }
            }
            catch (Exception e)
            {
                // Errors from the request or from deserialization are returned as the third
                // element instead of being thrown.
                return (false, fwstate, e.Message);
            }
            return (true, fwstate, string.Empty);
        }

        public void PostHttpMessage(string ip)
        {
            var httpRestart = new VsxRawDataMessage(true);
            httpRestart.Initialize(Encoding.Default.GetBytes("restart"));
            // The response is ignored, and unlike in GetHttpMessage any exception reaches the
            // caller.
            Transport.SendMessageWaitForResult(httpRestart, ip, "POST");
        }

        private bool toggleVar;
    }
}
