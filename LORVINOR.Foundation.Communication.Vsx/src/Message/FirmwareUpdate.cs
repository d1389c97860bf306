/*
 * Loads a firmware image from a file name, an open FileStream or a byte array, reads its fixed
 * 46-byte header to get four version numbers, and hands the whole image on as a byte array or as a
 * newly opened read stream, tagged with the firmware update message type. Each method picks its
 * source in the same order: a non-empty file name first, then the stream, then the array. The
 * version properties stay 0 until Initialize succeeds. GenerateData does not depend on Initialize
 * and reads the image again from its source.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary>
    /// Description: Sends Firmware to Update remote devices
    /// </summary>
    public class VsxFirmwareUpdateMessage : IVsxMessage
    {
        /// <summary>
        /// Byte offsets of the fields in the image header. Only the four version offsets are read
        /// here, each as a 4-byte integer. HeaderLength, which is Size plus its 4 bytes, sets how
        /// much is read.
        /// </summary>
        private static class FirmwareHeader
        {
            public static int CountDevices = 0;
            public static int DeviceName = 2;
            public static int DeviceCode = 10;
            public static int DeviceType = 12;
            public static int Status = 14;
            public static int AlternateNumber = 15;
            public static int DependentNumber = 16;
            public static int Checksum = 17;
            public static int VersionMajor = 18;
            public static int VersionMinor = 22;
            public static int VersionBuild = 26;
            public static int VersionRevision = 30;
            public static int StartAddress = 34;
            public static int DeviceCrc = 38;
            public static int Size = 42;
            public static int HeaderLength = 46;
        }

        public int VersionMajor { get; private set; } = 0;

        public int VersionMinor { get; private set; } = 0;

        public int VersionBuild { get; private set; } = 0;

        public int VersionRevision { get; private set; } = 0;

        /// <summary>
        /// A constructor sets only one of these three. _fileName stays string.Empty unless the
        /// file-name constructor was used, and that is how the methods tell the sources apart.
        /// </summary>
        private byte[] _data;
        private FileStream _fileStream;
        private string _fileName = string.Empty;

        public VsxFirmwareUpdateMessage(string fileName)
        {
            _fileName = fileName;
        }

        public VsxFirmwareUpdateMessage(byte[] data)
        {
            _data = data;
        }

        public VsxFirmwareUpdateMessage(FileStream fileStream)
        {
            _fileStream = fileStream;
        }

        public void Initialize(byte[] frame)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fills a 46-byte buffer from the chosen source and parses the versions from it. Failures
        /// come back as (false, message) rather than as exceptions.
        /// </summary>
        public (bool isSuccess, string error) Initialize()
        {
            byte[] header = new byte[FirmwareHeader.HeaderLength];
            int bufferPos = 0;

            try
            {
                if ( _fileName != string.Empty )
                {
                    // A named file gets its own stream for this call only, and that stream is
                    // closed further down.
                    _fileStream = new FileStream( _fileName, FileMode.Open, FileAccess.Read );
                }

                int remFileSize = FirmwareHeader.HeaderLength;

                if ( _fileStream != null )
                {
                    // Read may return fewer bytes than asked for, so the loop keeps reading into
                    // the next free position until all 46 bytes are in.
                    while ( remFileSize > 0 )
                    {
                        int dataRead = _fileStream.Read( header, bufferPos, remFileSize );
                        // If the input ends before 46 bytes, the buffer is emptied so that the
                        // length check below rejects the image.
                        if ( dataRead <= 0 )
                        {
                            header = Array.Empty<byte>();
                            break;
                        }
                        remFileSize -= dataRead;
                        bufferPos += dataRead;
                    }
                    if ( _fileName != string.Empty )
                    {
                        _fileStream.Close();
                    }
                    else
                    {
                        // A caller-supplied stream is left open and rewound to its start, so a
                        // later GenerateData reads the image from its first byte, header included.
                        _fileStream.Seek( 0, SeekOrigin.Begin );
                    }
                }
                else if(_data!=null)
                {
                    // A byte array shorter than 46 bytes makes Array.Copy throw, and the catch
                    // turns that into (false, message).
                    Array.Copy( _data,header, FirmwareHeader.HeaderLength);
                }
                else
                {
                    header = Array.Empty<byte>();
                }
            }
            catch ( Exception ex )
            {
                header = Array.Empty<byte>();
                return (false, ex.Message);
            }

            // This check is reached with an empty buffer when the stream ended early or when no
            // source was set.
            if (header.Length < FirmwareHeader.HeaderLength)
            {
                return (false, "File header too short.");
            }

            // BitConverter reads each value in the platform's byte order. For example, header
            // bytes 18 to 21 form VersionMajor.
            VersionMajor = BitConverter.ToInt32(header, FirmwareHeader.VersionMajor);
            VersionMinor = BitConverter.ToInt32(header, FirmwareHeader.VersionMinor);
            VersionBuild = BitConverter.ToInt32(header, FirmwareHeader.VersionBuild);
            VersionRevision = BitConverter.ToInt32(header, FirmwareHeader.VersionRevision);

            return (true, string.Empty);
        }

        /// <summary>
        /// Returns the whole image as bytes. Any exception is swallowed and yields an empty array.
        /// typeCode is set before the try, so it is valid even on failure.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            int bufferPos = 0;
            typeCode = (ushort)VsxMessageType.FIRMWARE_UPDATA_DATA;

            try
            {
                if ( _fileName != string.Empty )
                {
                    _fileStream = new FileStream( _fileName, FileMode.Open, FileAccess.Read );
                }

                if ( _fileStream != null )
                {
                    // The buffer is sized to the full stream length, so a supplied stream must be
                    // at position 0, which is where Initialize leaves it.
                    long TotalSize = _fileStream.Length;
                    data = new byte[TotalSize];

                    while ( TotalSize > 0 )
                    {
                        int dataRead = _fileStream.Read( data, bufferPos, (int)TotalSize );
                        TotalSize -= dataRead;
                        bufferPos += dataRead;
                    }
                    // The stream is closed whichever source it came from. A later call on an
                    // instance built from a stream then fails inside the try and returns an empty
                    // array.
                    _fileStream.Close();
                }
                else if(_data!=null)
                {
                    data = _data;
                }
                else
                {
                    data = Array.Empty<byte>();
                }
            }
            catch
            {
                data = Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Works only for an instance built from a file name. It opens a new read-only stream that
        /// the caller then owns and must close, and reports failure through the return value and
        /// errorDesc.
        /// </summary>
        public bool GenerateData(out FileStream fileStream, out ushort typeCode, out string errorDesc)
        {
            typeCode = (ushort)VsxMessageType.FIRMWARE_UPDATA_DATA;

            if ( _fileName == string.Empty )
            {
                fileStream = null;
                errorDesc = "Filename is empty";
                return false;
            }

            FileInfo fileInfo = new FileInfo( _fileName );

            try
            {
                fileStream = fileInfo.OpenRead();
            }
            catch (Exception ex)
            {
                fileStream = null;
                errorDesc = "Error loading firmware file: " + ex.Message;
                return false;
            }

            errorDesc = string.Empty;
            return true;
        }

        public void GenerateData(out string data, out char typeCode)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(string data, char typeCode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only drops the array reference; a stream passed to the constructor is not closed here.
        /// </summary>
        public void Dispose()
        {
            _data = null;
        }

        /// <summary>
        /// The copy shares the same array and stream objects rather than copies of them. The
        /// version properties are not carried over and read 0 until the copy's Initialize runs.
        /// </summary>
        public object Clone()
        {
            VsxFirmwareUpdateMessage firmwareUpdateMessage = new VsxFirmwareUpdateMessage(_fileName);
            firmwareUpdateMessage._data = _data;
            firmwareUpdateMessage._fileStream = _fileStream;
            return firmwareUpdateMessage;
        }

        public VsxMessageType MessageType => VsxMessageType.FIRMWARE_UPDATA_DATA;

        [JsonIgnoreAttribute]
        public string MessageName => "FirmwareUpdate";
    }

    /// <summary>
    /// Holds the status of a firmware update as Status, Msg, Error and LastResult values.
    /// </summary>
    public class FirmwareState
    {
        public FirmwareState() { }

        /// <summary>
        /// Lets Newtonsoft.Json fill the internally settable properties through this constructor,
        /// matching JSON properties to parameter names.
        /// </summary>
        [JsonConstructorAttribute]
        public FirmwareState(Int32 status, string msg, Int32 error, Int32 lastResult)
        {
            Status = status;
            Msg = msg;
            Error = error;
            LastResult = lastResult;
        }

        public Int32 Status { get; internal set; }

        public string Msg { get; internal set; }

        public Int32 Error { get; internal set; }

        public Int32 LastResult { get; internal set; }
    }
}
