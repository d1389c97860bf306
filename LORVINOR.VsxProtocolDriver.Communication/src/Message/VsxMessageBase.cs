namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using System;
    using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

    /// <summary>
    /// Base of the VSX messages. A message built with a header reads the 12-byte header of
    /// HeaderPosition from the frame and finds its payload at HeaderOffset (12); a message built
    /// without one (the entries of a dynamic container) gets only the payload, HeaderOffset 0 and
    /// Size the length of the frame.
    /// </summary>
    public abstract class VsxMessageBase : IVsxMessageBase
    {
        /// <summary>
        /// The copy made by Clone; CloneHeader copies the header fields into it.
        /// </summary>
        protected VsxMessageBase _cloneMessage;

        protected VsxMessageBase() : this(0, true)
        {
        }

        /// <param name="id">package id, sent in the Status field of the header.</param>
        /// <param name="hasHeader">true when the frames given to Initialize start with the header.</param>
        protected VsxMessageBase(ushort id, bool hasHeader = true)
        {
            Status = id;
            HeaderOffset = hasHeader ? (int)HeaderPosition.HeaderLength : 0;
        }

        /// <summary>
        /// Offset of the payload in the frames given to Initialize: 12 with a header, 0 without.
        /// </summary>
        protected int HeaderOffset { get; }

        public ushort VersionMajor { get; set; }

        public ushort VersionMinor { get; set; }

        public ushort Type { get; set; }

        /// <summary>
        /// Package id of the message (header bytes 6-7).
        /// </summary>
        public ushort Status { get; set; }

        /// <summary>
        /// Payload length (header bytes 8-11), the frame length without a header.
        /// </summary>
        public int Size { get; set; }

        public abstract VsxMessageType MessageType { get; }

        public abstract string MessageName { get; }

        public virtual void Initialize(byte[] frame)
        {
            if (HeaderOffset > 0)
            {
                VersionMajor = frame[(int)HeaderPosition.VersionMajor];
                VersionMinor = frame[(int)HeaderPosition.VersionMinor];
                Type = BitConverter.ToUInt16(frame, (int)HeaderPosition.Type);
                Status = BitConverter.ToUInt16(frame, (int)HeaderPosition.Status);
                Size = BitConverter.ToInt32(frame, (int)HeaderPosition.Size);
            }
            else
            {
                Size = frame.Length;
            }
        }

        public abstract void GenerateData(out byte[] data, out ushort typeCode);

        /// <summary>
        /// Copies the header fields of this message into _cloneMessage.
        /// </summary>
        protected void CloneHeader()
        {
            if (_cloneMessage == null)
            {
                return;
            }

            _cloneMessage.VersionMajor = VersionMajor;
            _cloneMessage.VersionMinor = VersionMinor;
            _cloneMessage.Type = Type;
            _cloneMessage.Status = Status;
            _cloneMessage.Size = Size;
        }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        public virtual void Dispose()
        {
        }
    }
}
