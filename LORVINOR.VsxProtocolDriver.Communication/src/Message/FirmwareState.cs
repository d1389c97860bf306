namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class FirmwareState : IFirmwareState
    {
        public int Status { get; internal set; }

        public string Msg { get; internal set; }

        public int Error { get; internal set; }

        public int LastResult { get; internal set; }

        public FirmwareState()
        {

        }

        public FirmwareState(int status, string msg) : this(status, msg, 0, 0)
        {
        }

       
        /// <summary>
        /// System.Text.Json uses this constructor to deserialize, matching JSON properties to
        /// parameters by name, since the setters are internal.
        /// </summary>
        [JsonConstructor()]
        public FirmwareState(int status, string msg, int error, int lastResult)
        {
            Status = status;
            Msg = msg;
            Error = error;
            LastResult = lastResult;
        }
    }
}
