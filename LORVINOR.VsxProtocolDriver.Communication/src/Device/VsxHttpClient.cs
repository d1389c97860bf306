/*
 * HTTP client used to poll firmware status and to request a restart. Both methods send a raw-data
 * message straight through Transport.SendHttpMessage and bypass the send queue.
 */
using System;
using System.Text;
using System.Text.Json;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;

public class VsxHttpClient : VsxDevice
{
    /// <summary>
    /// Flipped on every poll that returns an empty Msg, alternating the placeholder text.
    /// </summary>
    private bool toggleVar = true;

    internal VsxHttpClient(ITransport transport) : base(transport)
    {
    }

    public (bool, FirmwareState, string) GetHttpMessage(string ip)
    {
        FirmwareState firmwareState = null;

        var httpMessage = new VsxRawDataMessage(0, false);
        httpMessage.Initialize(Encoding.Default.GetBytes($"http://{ip}/getstatus.json"));

        try
        {
            // The response is parsed as FirmwareState through the source-generated JSON context; a
            // null result is turned into an exception so that it returns as a failure.
            firmwareState = JsonSerializer.Deserialize(Transport.SendHttpMessage(httpMessage, ip, "GET"), VsxCommunicationJsonContext.Default.FirmwareState);

            if (firmwareState == null)
            {
                throw new Exception("Invalid firmware state received");
            }

            // An empty Msg becomes "Flashing file..." and "Flashing file" on alternate polls, so
            // repeated polls still show a change.
            if (firmwareState.Msg == string.Empty)
            {
                firmwareState.Msg = toggleVar ? "Flashing file..." : "Flashing file";
                toggleVar = !toggleVar;
            }
        }
        catch (Exception ex)
        {
            return (false, firmwareState, ex.Message);
        }

        return (true, firmwareState, string.Empty);
    }

    public void PostHttpMessage(string ip)
    {
        var httpMessage = new VsxRawDataMessage(0, true);
        httpMessage.Initialize(Encoding.Default.GetBytes("restart"));
        // The response is ignored, and exceptions from the transport propagate to the caller.
        Transport.SendHttpMessage(httpMessage, ip, "POST");
    }
}
