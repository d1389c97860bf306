/*
 * Handles a firmware update image that comes from one of three sources, checked in this order: a
 * file named by FileName, a caller-supplied FileStream, or an in-memory Data array. Initialize
 * reads the fixed 46-byte image header from that source and takes four 32-bit version numbers out
 * of it. It reports failure as a (false, message) tuple instead of throwing. The byte-array
 * GenerateData returns the whole image, and any exception there yields an empty array. The
 * FileStream overload opens the named file and passes the open stream to the caller.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxFirmwareUpdateMessage : VsxMessageBase, IFirmwareVersion
    {
        //Position of Data relative to start of VSX Firmware Data Frame
        private static class FirmwareHeader
        {
            /// <summary>
            /// Version fields lie at 18, 22, 26 and 30. HeaderLength is 30 + 4 + 8 + 4 = 46 bytes.
            /// </summary>
            public static readonly int VersionMajor = 18;
            public static readonly int VersionMinor = VersionMajor + sizeof(int);
            public static readonly int VersionBuild = VersionMinor + sizeof(int);
            public static readonly int VersionRevision = VersionBuild + sizeof(int);
            public static readonly int HeaderLength = VersionRevision + sizeof(int) + sizeof(long) + sizeof(byte) * 4;
        }

        public int FirmwareVersionMajor { get; private set; }
        public int FirmwareVersionMinor { get; private set; }
        public int FirmwareVersionBuild { get; private set; }
        public int FirmwareVersionRevision { get; private set; }
        /// <summary>
        /// Used only when FileName is empty and FileStream is null.
        /// </summary>
        public byte[]? Data;
        /// <summary>
        /// A stream set by the caller is used when FileName is empty. Initialize rewinds it, while
        /// the byte-array GenerateData reads it through and closes it.
        /// </summary>
        public FileStream? FileStream;
        public string FileName = string.Empty;

        public VsxFirmwareUpdateMessage(UInt16 id, bool hasHeader = true) : base(id, hasHeader)
        {

        }

        public VsxFirmwareUpdateMessage() : base()
        {

        }

        public (bool, string) Initialize()
        {
            byte[] firmwareHeader = new byte[FirmwareHeader.HeaderLength];
            int readPosition = 0;
            try
            {
                // A non-empty FileName replaces any FileStream already assigned.
                if (FileName != string.Empty)
                {
                    FileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                }
               
                int byteToRead = FirmwareHeader.HeaderLength;

                if (FileStream != null)
                {
                    while (byteToRead > 0)
                    {
                        int byteRead = FileStream.Read(firmwareHeader, readPosition, byteToRead);
                        // A zero-byte read means the stream ended before 46 bytes, so the header
                        // is emptied and the length check below rejects it.
                        if (byteRead == 0)
                        {
                            firmwareHeader = Array.Empty<byte>();
                            break;
                        }
                        byteToRead = byteToRead - byteRead;
                        readPosition = byteRead + readPosition;
                    }
                    // A stream opened from FileName is closed here. A caller's stream is rewound
                    // to 0 so that GenerateData later reads the image from its start.
                    if (FileName != string.Empty)
                    {
                        FileStream.Close();
                    }
                    else
                    {
                        FileStream.Seek(0, SeekOrigin.Begin);
                    }
                }
                else
                {
                    if (Data != null)
                    {
                        // If Data holds fewer than 46 bytes, Array.Copy throws, and the catch
                        // turns that into (false, message).
                        Array.Copy(Data, firmwareHeader, FirmwareHeader.HeaderLength);
                    }
                    else
                    {
                        firmwareHeader = Array.Empty<byte>();
                    }                    
                }                
            }
            catch (Exception ex)
            {
                firmwareHeader = Array.Empty<byte>();
                return (false, ex.Message);
            }

           
            // Catches every path that emptied the header as well as any header shorter than 46
            // bytes.
            if (firmwareHeader.Length < FirmwareHeader.HeaderLength)
            {
                return (false, "File header too short.");
            }

            // The values are read in the machine's byte order; for example, the major version
            // comes from bytes 18 to 21.
            FirmwareVersionMajor = BitConverter.ToInt32(firmwareHeader, FirmwareHeader.VersionMajor);
            FirmwareVersionMinor = BitConverter.ToInt32(firmwareHeader, FirmwareHeader.VersionMinor);
            FirmwareVersionBuild = BitConverter.ToInt32(firmwareHeader, FirmwareHeader.VersionBuild);
            FirmwareVersionRevision = BitConverter.ToInt32(firmwareHeader, FirmwareHeader.VersionRevision);

            return (true, string.Empty);
        }

        /// <summary>
        /// The array size comes from FileStream.Length, and the loop repeats Read until that many
        /// bytes are in place. The stream is closed afterwards, so a caller's FileStream cannot be
        /// used again. When Data is used, the same array is returned, not a copy. Because failures
        /// also give an empty array, an empty result may mean either an empty image or an error.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            int byteRead = 0;

            typeCode = VsxTypeCode.FirmwareUpdateData;

            try
            {
                if (FileName != string.Empty)
                {
                    FileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                }

                if (FileStream != null)
                {
                    long filelen = FileStream.Length;

                    data = new byte[filelen];

                    while (filelen > 0)
                    {
                        int tempByteRead = FileStream.Read(data, byteRead, (int)filelen);
                        filelen = filelen - tempByteRead;
                        byteRead = tempByteRead + byteRead;
                    }

                    FileStream.Close();
                }
                else
                {
                    if (Data != null)
                    {
                        data = Data;
                    }
                    else
                    {
                        data = Array.Empty<byte>();
                    }
                }
            }
            catch
            {
                data = Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Only FileName is used here, and FileStream and Data are ignored. On success the caller
        /// receives an open read stream and must dispose it. On failure the stream is null and
        /// errorDesc explains why.
        /// </summary>
        public bool GenerateData(out FileStream fileStream, out ushort typeCode, out string errorDesc)
        {
            typeCode = VsxTypeCode.FirmwareUpdateData;
            if (FileName == string.Empty)
            {
                fileStream = null;
                errorDesc = ("Filename is empty");
                return false;
            }

            FileInfo fileInfo = new(FileName);
            try
            {
                fileStream = fileInfo.OpenRead();
            }
            catch(Exception ex)
            {
                fileStream = null;
                errorDesc = ("Error loading firmware file: " + ex.Message);
                return false;
            }
            errorDesc = string.Empty;
            return true;
        }

        /// <summary>
        /// Dispose drops the Data reference but leaves the FileStream field untouched.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Data = null;
        }

        /// <summary>
        /// The clone shares the same Data array and FileStream object as the original, so closing
        /// the stream through one affects the other. The version numbers are not copied, and
        /// Initialize must run on the clone to fill them.
        /// </summary>
        public override Object Clone()
        {
            VsxFirmwareUpdateMessage temp = new(Status, HeaderOffset > 0) { Data = Data, FileStream = FileStream, FileName = FileName };
            _cloneMessage = temp;
            CloneHeader();
            return _cloneMessage;
        }

        public override VsxMessageType MessageType => VsxMessageType.FIRMWARE_UPDATA_DATA;
        [JsonIgnore]
        public override string MessageName => "FirmwareUpdate";
    }
}
