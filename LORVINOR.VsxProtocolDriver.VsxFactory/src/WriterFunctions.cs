/*
 * Writes received protocol messages to disk in a file format chosen from the message type, the
 * image format and the file extension: PNG or JPEG via SkiaSharp, binary PGM, PCD point clouds,
 * raw bytes, XML or JSON. SaveData is the single-message entry point: it creates the target
 * directory, fixes the file extension, opens the file and hands the stream to one of the private
 * stream writers, deleting the file if that writer reports failure. SaveDynamicContainerData
 * reuses the same stream writers to put each flagged message of a container into its own zip
 * entry, adds a combined PointCloud.pcd when the three calibrated maps are present, and ends with
 * an Index.json of all entries. Every method reports its outcome as a (success, Error) pair, and
 * most exceptions are caught and turned into a SaveCreatingFailure error.
 */
using System.Text;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.Types;
using SkiaSharp;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    /// <summary>
    /// Stateless helpers: no fields are shared, so each call works only on the filename, stream and
    /// messages passed to it.
    /// </summary>
    internal static class WriterFunctions
    {
        /// <summary>
        /// Saves one message to filename, possibly with an extension appended, and returns true
        /// with a default Error on success. The directory is created first, so it can remain on
        /// disk even when the message turns out to be null or of an unsupported type. Dynamic
        /// containers go to the zip writer before the null check runs.
        /// </summary>
        internal static (bool, Error) SaveData(string filename, IVsxMessageBase message)
        {
            string directory;

            try
            {
                // An empty or null directory part, as in a bare name like "frame.png", means the
                // current directory and skips creation.
                directory = Path.GetDirectoryName(filename);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                { Directory.CreateDirectory(directory); }
            }
            catch (Exception ex)
            {
                return (false, new Error(ErrorId.SaveCreatingFailure, "Creating directory failed: " + ex.Message));
            }

            // A null message is not an IVsxDynamicContainer, so null reaches the explicit check
            // below instead of this branch.
            if (message is IVsxDynamicContainer container)
            { return SaveDynamicContainerData(filename, container); }

            if (message == null)
            { return (false, new Error(ErrorId.SaveMessageNull, "Message is null.")); }

            try
            {
                // Path.GetExtension keeps the leading dot, for example ".png", and returns an
                // empty string when the name has none; all later comparisons use this exact form.
                string extension = Path.GetExtension(filename);
                switch (message.MessageType)
                {
                    case VsxMessageType.Image:
                    case VsxMessageType.ImageDataRegion:
                    case VsxMessageType.ImageData2:
                        // For ImageData2 the pixel format decides the file type, whatever
                        // extension the caller gave. The comparisons are case-sensitive, so
                        // "a.jpg" with Mono8 becomes "a.jpg.png", and "a.PNG" becomes "a.PNG.png".
                        if (message.MessageType == VsxMessageType.ImageData2)
                        {
                            switch (((VsxImageData2Message)message).Format)
                            {
                                case ImageData2Format.Mono8:
                                case ImageData2Format.RGB_888_packed:
                                    {
                                        // Appending rather than replacing keeps the caller's name
                                        // intact, so the saved path can differ from the one passed
                                        // in.
                                        if (extension != ".png")
                                        { filename += ".png"; }
                                        extension = ".png";
                                        break;
                                    }
                                case ImageData2Format.Mono12:
                                case ImageData2Format.Mono12_Packed:
                                case ImageData2Format.Coord3D_A16:
                                case ImageData2Format.Coord3D_B16:
                                case ImageData2Format.Coord3D_C16:
                                    {
                                        if (extension != ".pgm")
                                        { filename += ".pgm"; }
                                        extension = ".pgm";
                                        break;
                                    }
                                case ImageData2Format.Coord3D_A32f:
                                case ImageData2Format.Coord3D_B32f:
                                case ImageData2Format.Coord3D_C32f:
                                    {
                                        if (extension != ".pcd")
                                        { filename += ".pcd"; }
                                        extension = ".pcd";
                                        break;
                                    }
                                case ImageData2Format.Coord3D_RGB8:
                                    {
                                        if (extension != ".bin")
                                        { filename += ".bin"; }
                                        extension = ".bin";
                                        break;
                                    }
                                // Formats not listed keep the caller's extension, which
                                // Save2DImageData then has to accept or reject.
                                default:
                                    break;
                            }
                        }

                        // Image and ImageDataRegion messages with no extension default to PNG;
                        // with another extension, such as ".jpg", that extension selects the
                        // encoder.
                        if (extension == string.Empty)
                        {
                            filename += ".png";
                            extension = ".png";
                        }

                        (bool, Error) result;
                        // File.Create overwrites an existing file of the same name.
                        var stream = File.Create(filename);
                        using (stream)
                        { result = Save2DImageData(stream, message, extension); }

                        // The using block has closed the stream by now, so the partly written file
                        // can be deleted and no empty or truncated image remains.
                        if (!result.Item1)
                        { File.Delete(filename); }

                        return result;
                    case VsxMessageType.Line:
                        // Only ".VsxLine" and ".pcd" are kept as given; any other extension gets
                        // ".VsxLine" appended, so "scan.txt" is saved as "scan.txt.VsxLine" in the
                        // XML layout.
                        if (extension == string.Empty || (extension != ".VsxLine" && extension != ".pcd"))
                        {
                            filename += ".VsxLine";
                            extension = ".VsxLine";
                        }

                        (bool, Error) lineResult;
                        // message as VsxLineMessage yields null if the object is not that class,
                        // and both line writers then return success without writing, which leaves
                        // an empty file.
                        var stream1 = File.Create(filename);
                        using (stream1)
                        { lineResult = extension == ".pcd" ? SaveLineDataPcd(stream1, message as VsxLineMessage) : SaveLineDataXml(stream1, message as VsxLineMessage); }

                        if (!lineResult.Item1)
                        { File.Delete(filename); }

                        return lineResult;
                    case VsxMessageType.ResultData:
                    case VsxMessageType.ApplicationResultData:
                        // Result data is always written as XML; any other extension gets ".xml"
                        // appended.
                        if (extension != ".xml")
                        { filename += ".xml"; }

                        (bool, Error) resultXml;
                        var stream2 = File.Create(filename);
                        using (stream2)
                        { resultXml = SaveToXml(stream2, message); }

                        if (!resultXml.Item1)
                        { File.Delete(filename); }

                        return resultXml;

                    case VsxMessageType.Olr2ModbusData:
                    case VsxMessageType.ObjectPosition:
                    case VsxMessageType.ObjectList:
                    case VsxMessageType.TransformationData:
                    case VsxMessageType.DisparityDescriptor:
                    case VsxMessageType.DisparityDescriptor2:
                    case VsxMessageType.Olr2CaptureInformation:
                        // These message types are serialized by SaveToJson, which picks the JSON
                        // contract from the runtime class and fails for classes it has no case
                        // for.
                        if (extension != ".json")
                        { filename += ".json"; }

                        (bool, Error) resultJson;
                        var stream3 = File.Create(filename);
                        using (stream3)
                        { resultJson = SaveToJson(stream3, message); }

                        if (!resultJson.Item1)
                        { File.Delete(filename); }

                        return resultJson;
                }
            }
            catch (Exception ex)
            {
                return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message));
            }

            // Reached only for message types with no case above; no file has been created for
            // them.
            return (false, new Error(ErrorId.UnknownMessageType, $"{message.MessageType} is currently not supported."));
        }

        /// <summary>
        /// Chooses the writer from the extension, compared case-insensitively, so ".JPG" and ".jpg"
        /// both produce JPEG. An extension with no case, for example ".bmp", yields an error that
        /// makes SaveData delete the file.
        /// </summary>
        private static (bool, Error) Save2DImageData(Stream fileStream, IVsxMessageBase imageMessage, string extension)
        {
            (bool, Error) result;
            // Lowercasing with the invariant culture keeps the match independent of the current
            // culture's casing rules.
            switch (extension.ToLower(System.Globalization.CultureInfo.InvariantCulture))
            {
                case ".jpg":
                case ".jpeg":
                    result = SaveImageDataDefaultFormat(fileStream, imageMessage, SKEncodedImageFormat.Jpeg);
                    return result;
                case ".png":
                    result = SaveImageDataDefaultFormat(fileStream, imageMessage, SKEncodedImageFormat.Png);
                    return result;
                case ".pgm":
                    result = SaveImageDataPgmFormat(fileStream, imageMessage);
                    return result;
                case ".bin":
                    result = SaveImageDataBinFormat(fileStream, imageMessage);
                    return result;
                case ".pcd":
                    // PCD needs ImageData2 maps; other message classes fall through to the
                    // extension error below.
                    if (imageMessage is VsxImageData2Message imageData)
                    {
                        result = SaveImageDataPcdFormat(fileStream, imageData);
                        return result;
                    }
                    break;
            }

            return (false, new Error(ErrorId.SaveCreatingFailure, "Filename has no valid file type extension."));
        }

        /// <summary>
        /// Encodes the SkiaSharp image held by an Image, ImageDataRegion or ImageData2 message at
        /// quality 100 straight into fileStream. If the message is not the expected class or its
        /// Image is null, the null-conditional chain writes nothing and success is still returned.
        /// </summary>
        private static (bool, Error) SaveImageDataDefaultFormat(Stream fileStream, IVsxMessageBase imageMessage, SKEncodedImageFormat imageFormat)
        {
            // The message type, not the runtime class, picks the branch, and the cast inside each
            // branch must agree with it.
            if (imageMessage.MessageType == VsxMessageType.Image)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        (imageMessage as VsxImageMessage)?.Image?.Encode(imageFormat, 100).SaveTo(fileStream);
                        byte[] outByteArray = ms.ToArray();
                        fileStream.Write(outByteArray, 0, outByteArray.Length);
                    }
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageDataRegion)
            {
                try
                {
                    (imageMessage as VsxImageDataRegionMessage)?.Image?.Encode(imageFormat, 100).SaveTo(fileStream);
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        (imageMessage as VsxImageData2Message)?.Image?.Encode(imageFormat, 100).SaveTo(fileStream);
                        byte[] outByteArray = ms.ToArray();
                        fileStream.Write(outByteArray, 0, outByteArray.Length);
                    }
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else
            { return (false, new Error(ErrorId.WrongMessageType, $"Invalid message type: {imageMessage.MessageType}")); }

            // Success carries a default-constructed Error.
            return (true, new Error());
        }

        /// <summary>
        /// Writes an ImageData2 message as a binary PGM (P5): the magic line, a comment line
        /// holding the message as JSON, then width, height and maximum value, then the pixel rows
        /// with no padding.
        /// </summary>
        private static (bool, Error) SaveImageDataPgmFormat(Stream fileStream, IVsxMessageBase imageMessage)
        {
            if (imageMessage.MessageType != VsxMessageType.ImageData2)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Filename has no valid file type extension.")); }

            byte imageDepth;
            var msg = imageMessage as VsxImageData2Message;
            // Bytes per sample follow from the format: one for 8-bit formats and two for 12- and
            // 16-bit formats; any other format is rejected before anything is written.
            switch (msg?.Format)
            {
                case ImageData2Format.Mono8:
                case ImageData2Format.RGB_888_packed:
                case ImageData2Format.Coord3D_RGB8:
                    imageDepth = 1;
                    // With one byte per sample the PGM maximum value must lie in 1..255.
                    if (msg.AxisMax < 1 || msg.AxisMax > 255)
                    { return (false, new Error(ErrorId.SaveCreatingFailure, "Wrong AxisMax for pgm file.")); }

                    break;
                case ImageData2Format.Mono12:
                case ImageData2Format.Mono12_Packed:
                case ImageData2Format.Coord3D_A16:
                case ImageData2Format.Coord3D_B16:
                case ImageData2Format.Coord3D_C16:
                    imageDepth = 2;
                    // Two-byte samples need a maximum value of 256..65535, because a PGM maximum
                    // above 255 is what tells readers that each sample takes two bytes.
                    if (msg.AxisMax <= 255 || msg.AxisMax > 65535)
                    { return (false, new Error(ErrorId.SaveCreatingFailure, "Wrong AxisMax for pgm file.")); }

                    break;
                default:
                    return (false, new Error(ErrorId.SaveCreatingFailure, "Unknown file format for pgm file."));
            }

            try
            {
                // For example, Width 640, Height 480 and AxisMax 4095 give the header "P5\n", the
                // comment line, then "640 480\n4095\n".
                string magicNumber = "P5\n";
                string size = $"{msg.Width} {msg.Height}\n{msg.AxisMax}\n";

                using (var writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes(magicNumber));
                    // The whole message, serialized by the source-generated contract, goes into a
                    // '#' comment line so the metadata travels with the pixels; PGM readers skip
                    // such lines.
                    writer.Write(Encoding.ASCII.GetBytes("# " + System.Text.Json.JsonSerializer.Serialize(msg, VsxFactoryImageData2JsonContext.Default.VsxImageData2Message) + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes(size));
                    for (int y = 0; y < msg.Height; y++)
                    {
                        // Each row starts at y * LinePitch in ImageData and copies Width bytes, so
                        // any padding at the end of a row in the buffer is left out.
                        if (imageDepth == 1)
                        {
                            writer.Write(msg.ImageData, y * msg.LinePitch, msg.Width * imageDepth);
                        }
                        else
                        {
                            // The source holds each two-byte sample low byte first; PGM stores
                            // two-byte samples most significant byte first, so the pair is written
                            // swapped. For example, source bytes 0xFF 0x0F (4095) are written as
                            // 0x0F 0xFF.
                            int line = y * msg.LinePitch;

                            for (int x = 0; x < msg.Width; x++)
                            {
                                byte low = msg.ImageData[line];
                                line++;
                                byte high = msg.ImageData[line];
                                line++;
                                writer.Write(high);
                                writer.Write(low);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }

            return (true, new Error());
        }

        /// <summary>
        /// Dumps the raw ImageData bytes of an image message with no header, so a reader must know
        /// width, height and layout from elsewhere. If the class does not match the message type,
        /// nothing is written and success is still returned.
        /// </summary>
        private static (bool, Error) SaveImageDataBinFormat(Stream fileStream, IVsxMessageBase imageMessage)
        {
            if (imageMessage.MessageType == VsxMessageType.Image)
            {
                try
                {
                    // Disposing the BinaryWriter also closes fileStream, so nothing more can be
                    // written to it afterwards; the caller's own using on the stream then has no
                    // further effect.
                    using (var writer = new BinaryWriter(fileStream))
                    {
                        if (imageMessage is VsxImageMessage img)
                        { writer.Write(img.ImageData); }
                    }
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageDataRegion)
            {
                try
                {
                    using (var writer = new BinaryWriter(fileStream))
                    {
                        if (imageMessage is VsxImageDataRegionMessage img)
                        { writer.Write(img.ImageData); }
                    }
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                try
                {
                    using (var writer = new BinaryWriter(fileStream))
                    {
                        if (imageMessage is VsxImageData2Message img)
                        { writer.Write(img.ImageData); }
                    }
                }
                catch (Exception ex)
                { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            }
            else
            { return (false, new Error(ErrorId.WrongMessageType, $"Invalid message type: {imageMessage.MessageType}")); }

            return (true, new Error());
        }

        /// <summary>
        /// Public path for writing one or more ImageData2 maps into a single PCD file: creates the
        /// directory, makes sure the name ends in ".pcd" and delegates to the stream overload. The
        /// params array lets callers pass separate x, y and z maps, which then become one field
        /// each.
        /// </summary>
        internal static (bool, Error) SaveImageDataPcdFormat(string filename, params VsxImageData2Message[] imageMessage)
        {
            string directory;

            try
            {
                directory = Path.GetDirectoryName(filename);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                { Directory.CreateDirectory(directory); }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Creating directory failed: " + ex.Message)); }

            // The check is case-sensitive, so "cloud.PCD" becomes "cloud.PCD.pcd".
            if (!filename.EndsWith(".pcd"))
            { filename += ".pcd"; }

            (bool, Error) result;
            try
            {
                var stream = File.Create(filename);
                using (stream)
                { result = SaveImageDataPcdFormat(stream, imageMessage); }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Error saving file " + filename + ": " + ex.Message)); }

            return result;
        }

        /// <summary>
        /// Writes a PCD v0.7 file with one float field per message and one point per pixel, all
        /// messages interleaved per point. A null or empty array counts as success with nothing
        /// written, while any null entry, an unsupported format or differing image sizes fail
        /// before the header is written.
        /// </summary>
        private static (bool, Error) SaveImageDataPcdFormat(Stream fileStream, params VsxImageData2Message[] imageMessage)
        {
            //image fields
            if (imageMessage == null || imageMessage.Length == 0)
            { return (true, new Error()); }

            for (int i = 0; i < imageMessage.Length; i++)
            {
                if (imageMessage[i] == null)
                { return (false, new Error(ErrorId.SaveCreatingFailure, $"Message no {i} is null")); }
            }

            // The four header lines are built as space-separated lists in message order, one token
            // per message.
            string fields = string.Empty;
            string size = string.Empty;
            string type = string.Empty;
            string count = string.Empty;

            foreach (var msg in imageMessage)
            {
                // Passing Coord3D_A16, Coord3D_B16 and Coord3D_C16 in that order gives "x y z", "4
                // 4 4", "F F F" and "1 1 1". The 16-bit formats are also declared as 4-byte floats
                // because their samples are converted to float when written.
                switch (msg?.Format)
                {
                    case ImageData2Format.Coord3D_A16:
                        fields += "x ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case ImageData2Format.Coord3D_B16:
                        fields += "y ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case ImageData2Format.Coord3D_C16:
                        fields += "z ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case ImageData2Format.Coord3D_A32f:
                        fields += "x ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case ImageData2Format.Coord3D_B32f:
                        fields += "y ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case ImageData2Format.Coord3D_C32f:
                        fields += "z ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    // Any other format, including Mono8 or Coord3D_RGB8, stops the write and
                    // returns an error.
                    default:
                        return (false, new Error(ErrorId.SaveCreatingFailure, "Filename has no valid file type extension."));
                }
            }

            // TrimEnd drops the trailing space left after the last token.
            fields = fields.TrimEnd();
            size = size.TrimEnd();
            type = type.TrimEnd();
            count = count.TrimEnd();

            // The first message defines width, height, row pitch and, below, the data layout; the
            // other messages only have to match its width and height.
            int? width = imageMessage[0]?.Width;
            int? height = imageMessage[0]?.Height;
            int linepitch = imageMessage[0]?.LinePitch ?? 0;

            //check image size
            for (int i = 1; i < imageMessage.Length; i++)
            {
                // Every further image is compared with the first; a single mismatch fails the
                // whole file before any byte is written.
                var image = imageMessage[i];
                if (image?.Width == width && image?.Height == height)
                { continue; }

                return (false, new Error(ErrorId.SaveCreatingFailure, "Not all images have same width and height"));
            }

            try
            {
                // The header lines are plain ASCII text, each ending in "\n", and the binary point
                // data follows right after "DATA binary".
                using (var writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"FIELDS {fields}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"SIZE {size}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"TYPE {type}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"COUNT {count}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"WIDTH {width}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"HEIGHT {height}\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    // For example, 640 by 480 maps give "POINTS 307200", and the data that follows
                    // holds 307200 times the number of fields floats.
                    writer.Write(Encoding.ASCII.GetBytes($"POINTS {width * height}\n"));
                    writer.Write(Encoding.ASCII.GetBytes("DATA binary\n"));

                    //write data
                    switch (imageMessage[0]?.Format)
                    {
                        // The first message's format selects the reading loop, and that loop is
                        // applied to every message.
                        case ImageData2Format.Coord3D_A16:
                        case ImageData2Format.Coord3D_B16:
                        case ImageData2Format.Coord3D_C16:
                            //2 byte format
                            for (int y = 0; y < height; y++)
                            {
                                // Rows are addressed with the first message's LinePitch, and
                                // within a row each sample takes two bytes, so column x starts at
                                // line + 2 * x.
                                int line = y * linepitch;
                                for (int x = 0, offset = 0; x < width; x++, offset += 2)
                                {
                                    foreach (var image in imageMessage)
                                    {
                                        if (image == null)
                                        { continue; }

                                        // Low byte first, read as a signed 16-bit value: bytes
                                        // 0x18 0xFC give -1000, written as the float -1000.0.
                                        short value = (short)(image.ImageData[line + offset] | (image.ImageData[line + offset + 1] << 8));
                                        writer.Write((float)value);
                                    }
                                }
                            }
                            break;
                        // For float maps the points are read in plain row-major order, i as row *
                        // width + column, with no row pitch involved.
                        case ImageData2Format.Coord3D_A32f:
                        case ImageData2Format.Coord3D_B32f:
                        case ImageData2Format.Coord3D_C32f:
                            //4 byte float format
                            for (int i = 0; i < height * width; i++)
                            {
                                foreach (var image in imageMessage)
                                {
                                    if (image == null)
                                    { continue; }
                                    // ImageDataFloats is indexed as row * width + column, with no
                                    // row padding; a map received as a frame holds its floats in ImageData.
                                    writer.Write(image.ImageDataFloats.Length > 0 ? image.ImageDataFloats[i] : BitConverter.ToSingle(image.ImageData, i * 4));
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }

            return (true, new Error());
        }

        /// <summary>
        /// Writes a line-scan message as a PCD file with seven fields per point: image X and Y,
        /// world X, Y and Z, quality and intensity. WIDTH is the points per line and HEIGHT the
        /// number of lines. A null message counts as success with nothing written.
        /// </summary>
        private static (bool, Error) SaveLineDataPcd(Stream fileStream, VsxLineMessage lineMessage)
        {
            if (lineMessage == null)
            { return (true, new Error()); }

            // The message itself is embedded as a JSON '#' comment line so its metadata survives
            // in the file; PCD readers skip comment lines.
            string json = "# " + JsonSerializer.Serialize(lineMessage, VsxFactoryJsonContext.Default.VsxLineMessage) + "\n";

            int width = lineMessage.Width;
            int height = lineMessage.CountLines;
            try
            {
                using (var writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    writer.Write(Encoding.ASCII.GetBytes(json + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    // The SIZE line must match the byte widths that BinaryWriter picks for the
                    // property types of the point below, 8 bytes for the five coordinates and 4
                    // for quality and intensity; otherwise readers misalign every point after the
                    // first.
                    writer.Write(Encoding.ASCII.GetBytes("FIELDS ImgX ImgY WorldX WorldY WorldZ Qual Int\n"));
                    writer.Write(Encoding.ASCII.GetBytes("SIZE 8 8 8 8 8 4 4\n"));
                    writer.Write(Encoding.ASCII.GetBytes("TYPE F F F F F F F\n"));
                    writer.Write(Encoding.ASCII.GetBytes("COUNT 1 1 1 1 1 1 1\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"WIDTH {width}\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"HEIGHT {height}\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    writer.Write(Encoding.ASCII.GetBytes($"POINTS {width * height}\n"));
                    writer.Write(Encoding.ASCII.GetBytes("DATA binary\n"));

                    // The points of all lines are flattened in line order, so the point count
                    // written must equal Width times CountLines for POINTS to hold.
                    foreach (var point in lineMessage.Lines.Lines.SelectMany(lineMsg => lineMsg.Points))
                    {
                        writer.Write(point.ImageCoordinate.X);
                        writer.Write(point.ImageCoordinate.Y);
                        writer.Write(point.WorldCoordinate.X);
                        writer.Write(point.WorldCoordinate.Y);
                        writer.Write(point.WorldCoordinate.Z);
                        writer.Write(point.Quality);
                        writer.Write(point.Intensity);
                    }
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }

            return (true, new Error());
        }

        /// <summary>
        /// Writes a line-scan message as indented XML: a VsxLine root with Count lines, each Line
        /// holding one Data element with Width Coordinate elements. A null message counts as
        /// success with nothing written.
        /// </summary>
        private static (bool, Error) SaveLineDataXml(Stream fileStream, VsxLineMessage lineMessage)
        {
            if (lineMessage == null)
            { return (true, new Error()); }

            int width = lineMessage.Width;
            int lines = lineMessage.CountLines;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(fileStream, settings))
                {
                    // For 2 lines of 3 points the result is <VsxLine Count="2"> with Line N="0"
                    // and N="1", each with <Data Count="3"> and Coordinate N="0" to "2".
                    writer.WriteStartElement("VsxLine");
                    writer.WriteAttributeString("Count", lines.ToString());

                    for (int row = 0; row < lines; row++)
                    {
                        writer.WriteStartElement("Line");
                        writer.WriteAttributeString("N", row.ToString());

                        writer.WriteStartElement("Data");
                        writer.WriteAttributeString("Count", width.ToString());

                        for (int col = 0; col < width; col++)
                        {
                            writer.WriteStartElement("Coordinate");
                            // Indexing assumes Lines.Lines holds at least CountLines lines of at
                            // least Width points each; a shorter list throws, and the exception is
                            // caught below as a failed save.
                            ICoordinate point = lineMessage.Lines.Lines[row].Points[col];

                            // A fixed "." decimal separator keeps values like 12.5 from being
                            // written as "12,5" under cultures that use a comma.
                            NumberFormatInfo numbFormat = new NumberFormatInfo() { NumberDecimalSeparator = "." };
                            writer.WriteAttributeString("N", col.ToString());
                            writer.WriteAttributeString("C", point.ImageCoordinate.X.ToString(numbFormat));//X
                            writer.WriteAttributeString("R", point.ImageCoordinate.Y.ToString(numbFormat));//Y
                            writer.WriteAttributeString("X", point.WorldCoordinate.X.ToString(numbFormat));//X
                            writer.WriteAttributeString("Y", point.WorldCoordinate.Y.ToString(numbFormat));//Y
                            writer.WriteAttributeString("Z", point.WorldCoordinate.Z.ToString(numbFormat));//Z
                            writer.WriteAttributeString("Q", point.Quality.ToString(numbFormat));//Q
                            writer.WriteAttributeString("I", point.Intensity.ToString(numbFormat));//I
                            writer.WriteAttributeString("V", point.Valid ? "1" : "0");

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }

            return (true, new Error());
        }

        /// <summary>
        /// Saves a dynamic container as a zip archive with one entry per flagged message, named
        /// after its key, plus an optional PointCloud.pcd and an Index.json listing the entries. A
        /// failing entry is removed and its error kept while the remaining entries are still
        /// written, so the returned pair reflects the last failure. A container that is not a
        /// VsxDynamicContainerMessage returns success without creating a file.
        /// </summary>
        private static (bool, Error) SaveDynamicContainerData(string filename, IVsxDynamicContainer container)
        {
            // The check is case-sensitive, so "data.ZIP" becomes "data.ZIP.zip".
            if (!filename.EndsWith(".zip"))
            { filename += ".zip"; }

            bool result = true;
            Error error = new Error();
            if (container is not VsxDynamicContainerMessage dynamicContainer)
            { return (result, error); }
            try
            {
                // The three calibrated maps are looked up by key whatever their include flag, and
                // are only used for the combined point cloud below.
                var regionA = container.GetMessage("CalibratedA");
                var regionB = container.GetMessage("CalibratedB");
                var regionC = container.GetMessage("CalibratedC");

                var outputMsgList = new List<MessageSerializer>();
                // FileMode.Create replaces any existing archive of the same name.
                using (FileStream zipToOpen = new FileStream(filename, FileMode.Create))
                {
                    // Update mode is used because ZipArchiveEntry.Delete, needed to drop entries
                    // whose write failed, is not supported in Create mode.
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        foreach (var msg in dynamicContainer.IncludedMessages)
                        {
                            // Item1 is the include flag; messages with a false flag get neither an
                            // entry nor an index record.
                            if (msg.Value.Item1)
                            {
                                string msgEntryName = string.Empty;

                                // An entry name is assigned only for the message types handled
                                // here; any other type leaves msgEntryName empty and is skipped
                                // without an error.
                                switch (msg.Value.Item2.MessageType)
                                {
                                    case VsxMessageType.Image:
                                    case VsxMessageType.ImageDataRegion:
                                        msgEntryName = msg.Key + ".png";
                                        ZipArchiveEntry readmeEntryImage = archive.CreateEntry(msgEntryName);
                                        (bool, Error) saveImage;
                                        using (Stream writer = readmeEntryImage.Open())
                                        {
                                            saveImage = SaveImageDataDefaultFormat(writer, msg.Value.Item2, SKEncodedImageFormat.Png);
                                        }

                                        // On failure the entry is removed again so the archive
                                        // holds no half-written file, and the result is recorded
                                        // without stopping the loop.
                                        if (!saveImage.Item1)
                                        {
                                            result = saveImage.Item1;
                                            error = saveImage.Item2;
                                            readmeEntryImage.Delete();
                                        }

                                        break;
                                    case VsxMessageType.Line:
                                        msgEntryName = msg.Key + ".VsxLine";
                                        ZipArchiveEntry readmeEntryLine = archive.CreateEntry(msgEntryName);
                                        (bool, Error) saveLine;
                                        using (Stream writer = readmeEntryLine.Open())
                                        {
                                            saveLine = SaveLineDataXml(writer, msg.Value.Item2 as VsxLineMessage);
                                        }

                                        if (!saveLine.Item1)
                                        {
                                            result = saveLine.Item1;
                                            error = saveLine.Item2;
                                            readmeEntryLine.Delete();
                                        }

                                        break;
                                    case VsxMessageType.ImageData2:
                                        {
                                            string imageExtension = string.Empty;
                                            // Same format-to-extension mapping as in SaveData, so
                                            // a key like "Left" with Mono8 becomes the entry
                                            // "Left.png".
                                            switch ((msg.Value.Item2 as VsxImageData2Message)?.Format)
                                            {
                                                case ImageData2Format.Mono8:
                                                case ImageData2Format.RGB_888_packed:
                                                    imageExtension = ".png";
                                                    break;
                                                case ImageData2Format.Mono12:
                                                case ImageData2Format.Mono12_Packed:
                                                case ImageData2Format.Coord3D_A16:
                                                case ImageData2Format.Coord3D_B16:
                                                case ImageData2Format.Coord3D_C16:
                                                    imageExtension = ".pgm";
                                                    break;
                                                case ImageData2Format.Coord3D_A32f:
                                                case ImageData2Format.Coord3D_B32f:
                                                case ImageData2Format.Coord3D_C32f:
                                                    // continue here moves the foreach on to the next
                                                    // message: float maps get no entry of their own and
                                                    // no index record, as they are only written into the
                                                    // combined PointCloud.pcd.
                                                    continue;
                                                case ImageData2Format.Coord3D_RGB8:
                                                    imageExtension = ".bin";
                                                    break;
                                                // Unmapped formats keep an empty extension, which
                                                // Save2DImageData rejects, so their entry is created
                                                // and then deleted again.
                                                default:
                                                    break;
                                            }

                                            msgEntryName = msg.Key + imageExtension;
                                            ZipArchiveEntry readmeEntryImage2 = archive.CreateEntry(msgEntryName);
                                            (bool, Error) saveImage2;
                                            using (Stream writer = readmeEntryImage2.Open())
                                            {
                                                // The extension decides the writer: ".png" is
                                                // encoded by SkiaSharp, ".pgm" and ".bin" are
                                                // written as raw samples.
                                                saveImage2 = Save2DImageData(writer, msg.Value.Item2, imageExtension);
                                            }

                                            if (!saveImage2.Item1)
                                            {
                                                result = saveImage2.Item1;
                                                error = saveImage2.Item2;
                                                readmeEntryImage2.Delete();
                                            }
                                            break;
                                        }

                                    case VsxMessageType.ResultData:
                                    case VsxMessageType.ApplicationResultData:
                                        msgEntryName = msg.Key + ".xml";
                                        ZipArchiveEntry readmeEntryResultXml = archive.CreateEntry(msgEntryName);
                                        (bool, Error) saveXml;
                                        using (Stream writer = readmeEntryResultXml.Open())
                                        {
                                            saveXml = SaveToXml(writer, msg.Value.Item2);
                                        }

                                        if (!saveXml.Item1)
                                        {
                                            result = saveXml.Item1;
                                            error = saveXml.Item2;
                                            readmeEntryResultXml.Delete();
                                        }

                                        break;

                                    case VsxMessageType.Olr2ModbusData:
                                    case VsxMessageType.ObjectPosition:
                                    case VsxMessageType.ObjectList:
                                    case VsxMessageType.TransformationData:
                                    case VsxMessageType.DisparityDescriptor:
                                    case VsxMessageType.DisparityDescriptor2:
                                    case VsxMessageType.CaptureInformation:
                                        msgEntryName = msg.Key + ".json";
                                        ZipArchiveEntry readmeEntryResultJson = archive.CreateEntry(msgEntryName);
                                        (bool, Error) saveJson;
                                        using (Stream writer = readmeEntryResultJson.Open())
                                        {
                                            saveJson = SaveToJson(writer, msg.Value.Item2);
                                        }

                                        if (!saveJson.Item1)
                                        {
                                            result = saveJson.Item1;
                                            error = saveJson.Item2;
                                            readmeEntryResultJson.Delete();
                                        }
                                        break;
                                }

                                // Each named entry gets a record holding its entry name, message
                                // type and Item3; ImageData2 records also carry the pixel format.
                                if (msgEntryName != string.Empty)
                                {
                                    MessageSerializer msgSerializer;
                                    // If the ImageData2 cast fails, the plain record without a
                                    // format is used.
                                    if (msg.Value.Item2.MessageType == VsxMessageType.ImageData2)
                                    {
                                        var imageData2 = msg.Value.Item2 as VsxImageData2Message;
                                        if (imageData2 != null)
                                        { msgSerializer = new MessageSerializerFormat(imageData2.Format, msgEntryName, msg.Value.Item2.MessageType, msg.Value.Item3); }
                                        else
                                        { msgSerializer = new MessageSerializer(msgEntryName, msg.Value.Item2.MessageType, msg.Value.Item3); }
                                    }
                                    else
                                    { msgSerializer = new MessageSerializer(msgEntryName, msg.Value.Item2.MessageType, msg.Value.Item3); }

                                    outputMsgList.Add(msgSerializer);
                                }
                            }
                        }

                        // A point cloud is only written when all three calibrated maps exist;
                        // their fields are x, y and z in the order A, B, C, taken from their
                        // formats.
                        if (regionA != null && regionB != null && regionC != null)
                        {
                            ZipArchiveEntry readmeEntryPointCloudPcd1 = archive.CreateEntry("PointCloud.pcd");
                            using (Stream writer = readmeEntryPointCloudPcd1.Open())
                            {
                                // If any map is not an ImageData2 message, the cast yields null
                                // and the PCD writer fails with its null-message error, which is
                                // recorded here. The entry is not removed in that case.
                                var save = SaveImageDataPcdFormat(writer, (regionA as VsxImageData2Message), (regionB as VsxImageData2Message), (regionC as VsxImageData2Message));
                                if (!save.Item1)
                                {
                                    result = save.Item1;
                                    error = save.Item2;
                                }
                            }
                        }

                        // Index.json is written last so that it lists every entry name collected
                        // in the loop above.
                        Stream writerIndex = archive.CreateEntry("Index.json").Open();
                        try
                        {
                            // The records are written as one JSON array, the list that
                            // ReaderFunctions reads back, for example [{...},{...}].
                            string content = JsonSerializer.Serialize(outputMsgList, VsxFactoryJsonContext.Default.ListMessageSerializer);

                            // Encoded as ISO-8859-1, so characters outside Latin-1 in entry names
                            // would be replaced when the text is converted to bytes.
                            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(content);
                            writerIndex.Write(bytes, 0, bytes.Length);
                        }
                        finally
                        {
                            if (writerIndex != null)
                            { writerIndex.Dispose(); }
                        }
                    }
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Error saving file " + filename + ": " + ex.Message)); }

            // True only if no entry failed; otherwise this holds the error of the last failure.
            return (result, error);
        }

        #region Json data

        /// <summary>
        /// Serializes a message to JSON through the source-generated contract that matches its
        /// runtime class and writes the text as ISO-8859-1 bytes. Any class without a case throws
        /// NotSupportedException, which the catch turns into a failed save.
        /// </summary>
        private static (bool, Error) SaveToJson(Stream fileStream, IVsxMessageBase msg)
        {
            try
            {
                string str;
                // Cases test the runtime class, so a subclass is serialized with the first
                // contract whose class it matches in this order.
                switch (msg)
                {
                    case VsxDisparityDescriptorMessage disparityMessage:
                        str = JsonSerializer.Serialize(
                                 disparityMessage, VsxFactoryJsonContext.Default.VsxDisparityDescriptorMessage);
                        break;
                    case VsxTransformationMessage transformationMessage:
                        str = JsonSerializer.Serialize(
                                 transformationMessage, VsxFactoryJsonContext.Default.VsxTransformationMessage);
                        break;
                    case VsxCaptureInformationMessage captureInformationMessage:
                        str = JsonSerializer.Serialize(
                                 captureInformationMessage, VsxFactoryJsonContext.Default.VsxCaptureInformationMessage);
                        break;
                    case VsxDisparityDescriptor2Message disparityMessage2:
                        str = JsonSerializer.Serialize(
                                 disparityMessage2, VsxFactoryJsonContext.Default.VsxDisparityDescriptor2Message);
                        break;
                    case VsxOlr2ModbusDataMessage olr2ModbusDataMessage:
                        str = JsonSerializer.Serialize(
                                 olr2ModbusDataMessage, VsxFactoryJsonContext.Default.VsxOlr2ModbusDataMessage);
                        break;
                    case VsxOlr2CaptureInformationMessage olr2CaptureInformationMessage:
                        str = JsonSerializer.Serialize(
                                 olr2CaptureInformationMessage, VsxFactoryJsonContext.Default.VsxOlr2CaptureInformationMessage);
                        break;
                    // A null msg reaches this line as well, since no type pattern matches null,
                    // and msg.GetType() then throws; the catch reports that as a failed save too.
                    default:
                        throw new NotSupportedException("Serialization of type " + msg.GetType().Name + " is not supported.");
                }
                // Same encoding as Index.json, which keeps all JSON files in the archive
                // consistent.
                byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(str);
                fileStream.Write(bytes, 0, bytes.Length);
                return (true, new Error());
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
        }

        #endregion Json data

        #region Xml data

        /// <summary>
        /// Writes the XML result string of a result message by parsing it into an XmlDocument and
        /// saving that document, so malformed XML throws and is reported as a failed save. If the
        /// class does not match the message type, nothing is written and success is still returned.
        /// </summary>
        private static (bool, Error) SaveToXml(Stream fileStream, IVsxMessageBase msg)
        {
            try
            {
                if (msg.MessageType == VsxMessageType.ResultData)
                {
                    if (msg is VsxResultDataMessage resultMsg)
                    {
                        XmlDocument doc = new XmlDocument();
                        // Parsing and re-saving means the output uses the XmlDocument's own
                        // formatting rather than the exact text received.
                        doc.LoadXml(resultMsg.ResultString);
                        doc.Save(fileStream);
                    }
                }

                if (msg.MessageType == VsxMessageType.ApplicationResultData)
                {
                    if (msg is VsxApplicationResultDataMessage resultMsg)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(resultMsg.ApplicationResultString);
                        doc.Save(fileStream);
                    }
                }
            }
            catch (Exception ex)
            { return (false, new Error(ErrorId.SaveCreatingFailure, "Saving file failed: " + ex.Message)); }
            // Success is returned for both result types, and also when neither branch wrote
            // anything.
            return (true, new Error());
        }

        #endregion Xml data
    }
}
