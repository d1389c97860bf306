namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

using System;

/// <summary>
/// Interface VsxMessageBase.
/// </summary>
public interface IVsxMessageBase : IDisposable, ICloneable
{
    /// <summary>
    /// Gets the major version number.
    /// </summary>
    /// <value>The version major.</value>
    ushort VersionMajor { get; }

    /// <summary>
    /// Gets the minor version number.
    /// </summary>
    /// <value>The version minor.</value>
    ushort VersionMinor { get; }

    /// <summary>
    /// Gets the Type of the packet.
    /// </summary>
    /// <value>The type.</value>
    ushort Type { get; }

    /// <summary>
    /// Gets the status.
    /// </summary>
    /// <value>The status.</value>
    ushort Status { get; }

    /// <summary>
    /// Gets the size.
    /// </summary>
    /// <value>The size.</value>
    int Size { get; }

    /// <summary>
    /// Gets the type of the message.
    /// </summary>
    /// <value>The type of the message.</value>
    VsxMessageType MessageType { get; }

    /// <summary>
    /// Gets the name of the message.
    /// </summary>
    /// <value>The name of the message.</value>
    string MessageName { get; }

    /// <summary>
    /// Initializes this the specified frame.
    /// </summary>
    /// <param name="frame">Frame message.</param>
    void Initialize(byte[] frame);

    /// <summary>
    /// Generates the byte array containing the serialized data.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="typeCode">The type code.</param>
    void GenerateData(out byte[] data, out ushort typeCode);
}
