namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    /// <summary>
    /// Kind of a sensor parameter: read in parameter mode (Default) or in fieldbus mode.
    /// </summary>
    public enum ParameterType
    {
        Default,
        Fieldbus
    }
}
