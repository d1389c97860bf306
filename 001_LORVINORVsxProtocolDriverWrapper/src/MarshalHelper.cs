using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// Only a constructor is defined here.
    /// </summary>
    internal class MarshalHelper
    {
        public MarshalHelper()
        {
            // Verbose is called with an empty string on construction.
            Verbose("");
        }
    }
}
