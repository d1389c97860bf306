/*
 * Uses the transport's HTTP path for device status and restart. GetHttpMessage sends a GET for
 * getstatus.json at the given address and deserializes the JSON reply into a FirmwareState.
 * PostHttpMessage sends a POST whose message data is the text restart.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxHttpClient : VsxDevice
    {
        /// <summary>
        /// Flips on each reply with an empty Msg, so successive polls alternate between the texts
        /// Flashing file... and Flashing file.
        /// </summary>
        private bool toggleVar = true;

        internal VsxHttpClient(ITransport transport) : base(transport)
        {
        }

        /// <summary>
        /// The first tuple element is true when a non-null state was deserialized, and false when
        /// any step threw; in the false case the error string is the exception message.
        /// </summary>
        public (bool flashInProgress, FirmwareState firmwareState, string errorString) GetHttpMessage(string ip)
        {
            var firmwareState = new FirmwareState();
            var message = new VsxRawDataMessage(0, false);
            // The whole URL is encoded into the message's data bytes.
            message.Initialize(Encoding.Default.GetBytes($"http://{ip}/getstatus.json"));
            try
            {
                firmwareState =
                    JsonConvert.DeserializeObject<FirmwareState>(Transport.SendHttpMessage(message, ip, "GET"));

                // A JSON null reply deserializes to null and is turned into an exception, so it
                // reaches the same failure return.
                if (firmwareState == null)
                {
                    throw new Exception("Invalid firmware state received");
                }

                if (firmwareState.Msg == string.Empty)
                {
                    firmwareState.Msg = toggleVar ? "Flashing file..." : "Flashing file";
                    toggleVar = !toggleVar;
                }
                
            }
            catch (Exception ex)
            {
                // If the reply was JSON null, firmwareState is null here, so callers must check it
                // even on this path.
                return (false, firmwareState, ex.Message);
            }

            return (true, firmwareState, string.Empty);
        }
        /// <summary>
        /// Any reply string from the transport is discarded, and nothing is caught here.
        /// </summary>
        public void PostHttpMessage(string ip)
        {
            var message = new VsxRawDataMessage(0, true);
            message.Initialize(Encoding.Default.GetBytes("restart"));
            Transport.SendHttpMessage(message, ip, "POST");
        }
    }
}
