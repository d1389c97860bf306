using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    // vsx frame
    //| ------------------------------------ VSX Frame Header ----------------------------------- |===============
    //|  Version  |   Version  |  Message  |   Command  |   Package  |  Data Block |   Data Block   |   Data Block
    //|   Major   |   Minor    |    Type   |    Type    | Syncronizer|    Length   |   CRC16       |  --------------
    //| 00-01     | 02-03      | 04-05     | 06-07      | 08-09      | 10-11       | 12-13         |   14...4106

    public interface IVsxMessageBase : IDisposable, ICloneable
    {
        /// <summary>
        ///  major version code.
        /// </summary>
        ushort VersionMajor { get; }
        
        /// <summary>
        /// minor version code
        /// </summary>
        ushort VersionMinor { get; }
        
        /// <summary>
        /// message type
        /// </summary>
        ushort Type { get; }
        
        /// <summary>
        /// status
        /// </summary>
        ushort Status { get; }
        
        /// <summary>
        /// size of the data
        /// </summary>
        int Size { get; }

        /// <summary>
        /// Gives the kind of message, used to tell message classes apart.
        /// </summary>
        VsxMessageType MessageType { get; }

        /// <summary>
        /// Fills the message from a complete received frame, header included.
        /// </summary>
        void Initialize(byte[] frame);

        /// <summary>
        ///     Gets the data and the type code for deserialize the class.
        /// </summary>
        /// <param name="data">data.</param>
        /// <param name="typeCode">type code</param>
        void GenerateData(out byte[] data, out ushort typeCode);

        string MessageName { get; }
    }
}
