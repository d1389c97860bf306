/*
 * Holds one firmware status report as an immutable record, with strings for most fields and nested
 * enums for its type, its state and the attribute and element names.
 */
using System;

namespace LORVINOR.VsxProtocolDriver
{
    internal record FirmwareStatusMessage (FirmwareStatusMessage.Types Type, String Device, String Product, String Version, String Category, String Progress, FirmwareStatusMessage.State CurrentState)
    {
        #region Nested types
        /// <summary>
        /// Explicit values let an integer cast map directly, so 3 becomes OK and -1 becomes ERROR.
        /// </summary>
        public enum State
        {
            BUSY = 2,
            OK = 3,
            IGNORE = 0,
            ERROR = -1
        };
        public enum Types
        {
            UPDATE = 0,
            UPDATE_ALL = 1,
        };
        public enum Attributes
        {
            Type = 0,
            Device = 1,
            Product = 2,
            Version = 3,
            Category = 4,
            State = 5,
            EnableExit = 6,
        };
        public enum Elements
        {
            STATUS = 0
        };
        #endregion
    }
}
