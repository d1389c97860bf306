/*
 * Carries a firmware update image taken from a file path, an already open FileStream or an
 * in-memory Data array, checked in that order. Initialize reads the fixed 46-byte image header
 * only to pick out the four version numbers and reports failure as a (false, message) pair instead
 * of throwing. GenerateData either loads the whole image into a byte array or, in its FileStream
 * overload, returns an open read-only stream of the file.
 */
using System;
using System.IO;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxFirmwareUpdateMessage : VsxMessageBase
    {
        /// <summary>
        /// Offsets follow in order: name at 2 (8 bytes), device code 10, device type 12, status 14,
        /// alternate 15, dependent 16, checksum 17, versions at 18, 22, 26 and 30, start address
        /// 34, CRC 38 and size 42, giving HeaderLength 46.
        /// </summary>
        private static class FirmwareHeader
        {
            public static int CountDevices = 0;                 // Starting pos.
            public static int DeviceName = CountDevices + sizeof(ushort);
            public static int DeviceCode = DeviceName + 8;
            public static int DeviceType = DeviceCode + sizeof(ushort);
            public static int Status = DeviceType + sizeof(ushort);
            public static int AlternateNumber = Status + sizeof(byte);
            public static int DependentNumber = AlternateNumber + sizeof(byte);
            public static int Checksum = DependentNumber + sizeof(byte);

            public static int VersionMajor = Checksum + 1;
            public static int VersionMinor = VersionMajor + sizeof(uint);
            public static int VersionBuild = VersionMinor + sizeof(uint);
            public static int VersionRevision = VersionBuild + sizeof(uint);

            public static int StartAddress = VersionRevision + sizeof(uint);
            public static int DeviceCrc = StartAddress + sizeof(uint);
            public static int Size = DeviceCrc + sizeof(uint);

            public static int HeaderLength = Size + sizeof(uint);
        }

        /// <summary>
        /// Used only when FileName is empty and FileStream is null.
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Opened from FileName by Initialize and GenerateData, or set by the caller; both methods
        /// close it after reading.
        /// </summary>
        public FileStream FileStream;
        public string FileName = string.Empty;   // Need to initialize to emption string for backwards compatibility

        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int VersionBuild { get; private set; }
        public int VersionRevision { get; private set; }

        public VsxFirmwareUpdateMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        { }

        /// <summary>
        /// Returns (true, empty) once the versions are parsed, or (false, reason) on a read error
        /// or a header shorter than 46 bytes; the version properties keep their old values on
        /// failure.
        /// </summary>
        public (bool, string) Initialize()
        {
            byte[] header = new byte[FirmwareHeader.HeaderLength];

            int pos = 0;

            try
            {
                if (this.FileName != string.Empty)
                {
                    this.FileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                }

                int size = FirmwareHeader.HeaderLength;

                if (this.FileStream != null)
                {
                    while (size > 0)
                    {
                        // A return of 0 means end of file: the buffer is cut to the bytes actually
                        // read, which then fails the length check below.
                        var readNum = FileStream.Read(header, pos, size);
                        if (readNum == 0)
                        {
                            Array.Resize(ref header, pos);
                            break;
                        }
                        size -= readNum;
                        pos += readNum;
                    }

                    this.FileStream.Close();
                }
                else if (this.Data != null)
                {
                    // A Data array shorter than 46 bytes makes Array.Copy throw, and the catch
                    // turns that into a failure result.
                    Array.Copy(this.Data, header, FirmwareHeader.HeaderLength);
                }
                else
                {
                    // With no source at all the empty header fails the length check and gives
                    // "File header too short."
                    header = Array.Empty<byte>();
                }
            }
            catch (Exception e)
            {
                header = new byte[] { };

                return (false, e.Message);
            }

            if (header.Length < FirmwareHeader.HeaderLength)
            {
                return (false, "File header too short.");
            }

            // Each version is a 4-byte int at offset 18, 22, 26 or 30.
            this.VersionMajor = BitConverter.ToInt32(header, FirmwareHeader.VersionMajor);
            this.VersionMinor = BitConverter.ToInt32(header, FirmwareHeader.VersionMinor);
            this.VersionBuild = BitConverter.ToInt32(header, FirmwareHeader.VersionBuild);
            this.VersionRevision = BitConverter.ToInt32(header, FirmwareHeader.VersionRevision);

            return (true, string.Empty);
        }

        /// <summary>
        /// Returns the full image from the same source order as Initialize; when the image comes
        /// from Data, that array itself is returned rather than a copy. Any exception leaves data
        /// as an empty array instead of propagating.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            int pos = 0;
            typeCode = (ushort)VsxMessageType.FIRMWARE_UPDATA_DATA;

            try
            {
                if (this.FileName != string.Empty)
                {
                    this.FileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                }

                if (this.FileStream != null)
                {
                    long fileSize = this.FileStream.Length;
                    data = new byte[fileSize];

                    // Read may return fewer bytes than requested, so it is repeated until the
                    // whole length is consumed.
                    while ((fileSize) > 0)
                    {
                        var readNum = this.FileStream.Read(data, pos, (int)fileSize);
                        fileSize -= readNum;
                        pos += readNum;
                    }

                    this.FileStream.Close();
                }
                else if (this.Data != null)
                {
                    data = this.Data;
                }
                else
                {
                    data = Array.Empty<byte>();
                }
            }
            catch
            {
                data = new byte[] { };
            }
        }

        /// <summary>
        /// Alternate way of getting data: opens the firmware file for reading instead of loading it into memory.
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="typeCode"></param>
        /// <param name="errorDesc"></param>
        /// <returns></returns>
        public bool GenerateData(out FileStream fileStream, out ushort typeCode, out string errorDesc)
        {
            // Only FileName is used here; Data and FileStream are ignored. The returned stream is
            // left open and is the caller's to dispose.
            typeCode = (ushort)VsxMessageType.FIRMWARE_UPDATA_DATA;

            if (this.FileName == string.Empty)
            {
                // If filename is empty it means this message was created but filename was not set.  If this happens it indicates a major software bug.
                fileStream = null;
                errorDesc = "Filename is empty";
                return false;
            }

            var fi = new FileInfo(this.FileName);

            try
            {
                // NOTE:  OpenRead does not open the file for writing.  OpenRead opens the file in read-only mode. If the file is already open for writing, the OpenRead method fails.
                fileStream = fi.OpenRead();
            }
            catch (Exception ec)
            {
                fileStream = null;
                errorDesc = "Error loading firmware file: " + ec.Message;
                return false;
            }

            errorDesc = String.Empty;
            return true;
        }

        /// <summary>
        /// Dropping Data after the base disposal releases the reference to the in-memory image.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            this.Data = null;
        }


        public override object Clone()
        {
            // The clone keeps the id and whether a header is present.
            this._cloneMessage = new VsxFirmwareUpdateMessage(this.Status, this.HeaderOffset > 0);

            this.CloneHeader();
            return this._cloneMessage;
        }

        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.FIRMWARE_UPDATA_DATA;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "FirmwareUpdate";
            }
        }
    }
}
