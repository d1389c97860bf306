/*
 * Writes sensor messages to files or streams, choosing the file format from the message type and,
 * for ImageData2, from the pixel format. SaveData creates the target directory, adjusts the
 * extension, opens the file and hands the stream to one format writer; when that writer reports
 * failure the file is deleted again. The writers share no state: each takes an open stream and a
 * message and returns a (success, Error) pair, turning caught exceptions into Error values instead
 * of throwing. Dynamic containers become a zip archive with one entry per included message and an
 * Index.json of records, plus a combined PointCloud.pcd when three calibrated coordinate images
 * are present.
 */
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    /// <summary>
    /// Stateless helpers. Every save method returns a tuple whose first item is the success flag
    /// and whose second is an Error, a freshly constructed Error on success, so callers test Item1
    /// rather than catching exceptions.
    /// </summary>
    internal static class WriterFunctions
    {
        #region Save data to files

        /// <summary>
        /// Save sensor data to file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        internal static (bool, Error) SaveData(string filename, IVsxMessageBase message)
        {
            // Creates any missing parent directory before the file is opened.
            // Path.GetDirectoryName yields an empty string for a bare name such as "scan.png" and
            // null for a root path, and both skip creation. A failure here returns early without
            // creating the file.
            try
            {
                string dir = Path.GetDirectoryName(filename);
                if (dir != null && dir != string.Empty && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                var err = new Error() { Id = ErrorId.Other, Message = "Creating directory failed: " + ex.Message };
                return (false, err);
            }

            // Containers are checked before the null test. A null message is not an
            // IVsxDynamicContainer, so it still reaches the check below. SaveData has already
            // created the directory when the container path is taken.
            if (message is IVsxDynamicContainer dync)
            {
                return SaveDynamicContainerData(filename, dync);
            }

            if (message == null)
            {
                var err = new Error() { Id = ErrorId.ArgumentInvalid, Message = "Message is null." };
                return (false, err);
            }

            // Exceptions from File.Create, or any that escape a writer, are caught at the end of
            // this block and reported as ErrorId.Other.
            try
            {
                // check extension and adapt name if necessary
                string extension = Path.GetExtension(filename);

                // The extension tests in this switch are case-sensitive, so "scan.PNG" does not
                // match ".png" and gets a suffix wherever a branch requires an exact extension.
                switch (message.MessageType)
                {
                    case VsxMessageType.Image:           // .png, .bmp, .jpg, .jpeg, .pgm, bin, .pcd
                    case VsxMessageType.ImageData:       // .png, .bmp, .jpg, .jpeg, .pgm, bin, .pcd
                    case VsxMessageType.ImageData2:      // .png, .bmp, .jpg, .jpeg, .pgm, .bin, .pcd
                        // For ImageData2 the pixel format forces the extension and appends a
                        // suffix when the given one does not fit. 8-bit images keep .png or .bmp
                        // and otherwise get .png, 16-bit and 16-bit point formats get .pgm, 32-bit
                        // point formats get .pcd, and Coord3DC16 gets .bin. Example: "frame.jpg"
                        // with U16C1 becomes "frame.jpg.pgm".
                        if (message.MessageType == VsxMessageType.ImageData2)
                        {
                            switch (((VsxImageData2Message)message).Format)
                            {
                                case ImageData2Format.U8C1:
                                case ImageData2Format.U8C3:
                                    if (extension == ".png" || extension == ".bmp") { break; }
                                    filename += ".png";
                                    extension = ".png";
                                    break;
                                case ImageData2Format.U16C1:
                                case ImageData2Format.U16C3:
                                case ImageData2Format.PointXYZC16X:
                                case ImageData2Format.PointXYZC16Y:
                                case ImageData2Format.PointXYZC16Z:
                                    if (extension != ".pgm") { filename += ".pgm"; }
                                    extension = ".pgm";
                                    break;
                                case ImageData2Format.Point32CX:
                                case ImageData2Format.Point32CY:
                                case ImageData2Format.Point32CZ:
                                    if (extension != ".pcd") { filename += ".pcd"; }
                                    extension = ".pcd";
                                    break;
                                case ImageData2Format.Coord3DC16:
                                    if (extension != ".bin") { filename += ".bin"; }
                                    extension = ".bin";
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Image and ImageData keep whatever extension the caller gave, and only a
                        // missing one defaults to .png. An unsupported extension such as ".tif"
                        // still gets a file created, which is deleted when Save2DImageData reports
                        // failure.
                        if (extension == string.Empty) { filename += ".png"; extension = ".png"; }
                        {
                            (bool, Error) res;
                            // The using block closes the stream before File.Delete runs, so the
                            // file is no longer held open when it is removed after a failed write.
                            using (Stream fileStream = File.Create(filename))
                            {
                                res = Save2DImageData(fileStream, message, extension);
                            }
                            if (!res.Item1) { File.Delete(filename); }
                            return res;
                        }

                    case VsxMessageType.LineData:      // .VsxLine and .pcd
                        // Line data accepts only .VsxLine (XML) or .pcd, compared
                        // case-sensitively. Any other extension, including an empty one, gets
                        // .VsxLine appended. Example: "run1.xml" becomes "run1.xml.VsxLine".
                        if (extension == string.Empty || (extension != ".VsxLine" && extension != ".pcd"))
                        {
                            filename += ".VsxLine";
                            extension = ".VsxLine";
                        }

                        {
                            (bool, Error) res;
                            using (Stream fileStream = File.Create(filename))
                            {
                                // The `as` cast gives null if the object is not a VsxLineMessage.
                                // Both line writers treat null as success, which leaves an empty
                                // file.
                                if (extension == ".pcd")
                                {
                                    res = SaveLineDataPcd(fileStream, message as VsxLineMessage);
                                }
                                else
                                {
                                    res = SaveLineDataXml(fileStream, message as VsxLineMessage);
                                }
                            }
                            if (!res.Item1) { File.Delete(filename); }
                            return res;
                        }

                    case VsxMessageType.ResultData:    // .xml
                        // Only the name is adjusted here, because SaveToXml does not look at the
                        // extension.
                        if (extension != ".xml") { filename += ".xml"; }
                        {
                            (bool, Error) res;
                            using (Stream fileStream = File.Create(filename))
                            {
                                res = SaveToXml(fileStream, message);
                            }
                            if (!res.Item1) { File.Delete(filename); }
                            return res;
                        }

                    // These types share one JSON path. Text is saved here, but it is not handled
                    // when it sits inside a dynamic container.
                    case VsxMessageType.Text:
                    case VsxMessageType.Info:
                    case VsxMessageType.Statistics:
                    case VsxMessageType.Message:
                    case VsxMessageType.Status:
                    case VsxMessageType.ImageDataPreview:
                    case VsxMessageType.GroundSpeed:
                        // All of these types, Text included, are serialized to JSON by
                        // SaveToJson.
                        if (extension != ".json") { filename += ".json"; }
                        {
                            (bool, Error) res;
                            using (Stream fileStream = File.Create(filename))
                            {
                                res = SaveToJson(fileStream, message);
                            }
                            if (!res.Item1) { File.Delete(filename); }
                            return res;
                        }
                    // Any other message type leaves the switch and reaches the NotSupported result
                    // below.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                var err = new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message };
                return (false, err);
            }

            // Reached only for message types that have no case above. Null and container messages
            // have already returned.
            return (false, new Error() { Id = ErrorId.NotSupported, Message = $"{message.MessageType} is currently not supported." });
        }

        /// <summary>
        /// Saves a 2D image. Supported file types: .bmp, .jpeg, .jpg, .png, .pgm, .bin and .pcd
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="imageMessage"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        private static (bool, Error) Save2DImageData(Stream fileStream, IVsxMessageBase imageMessage, string extension)
        {
            // The extension is lower-cased with the invariant culture, so ".PNG" and ".png" select
            // the same writer here even though SaveData compares case-sensitively.
            switch (extension.ToLower(CultureInfo.InvariantCulture))
            {
                case ".bmp":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Bmp);
                case ".jpg":
                case ".jpeg":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Jpeg);
                case ".png":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Png);
                case ".pgm":
                    return SaveImageDataPgmFormat(fileStream, imageMessage);
                case ".bin":
                    return SaveImageDataBinFormat(fileStream, imageMessage);
                case ".pcd":
                    // A .pcd file is possible only for ImageData2. Image or ImageData messages
                    // with a .pcd name fall through to the extension error. A single message gives
                    // a PCD file with one field.
                    if (imageMessage is VsxImageData2Message imageMessage2)
                    {
                        return SaveImageDataPcdFormat(fileStream, imageMessage2);
                    }
                    break;
                default:
                    break;
            }

            // Reached for unknown extensions and for .pcd with a message that is not ImageData2.
            // SaveData then deletes the created file.
            return (false, new Error() { Id = ErrorId.Other, Message = "Filename has no valid file type extension." });
        }

        /// <summary>
        /// Saves a 2D image to a .bmp, .jpeg, .jpg or .png file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="imageMessage"></param>
        /// <param name="imageFormat">ImageFormat.Bmp or ImageFormat.Png or ImageFormat.Jpeg</param>
        /// <returns></returns>
        private static (bool, Error) SaveImageDataDefaultFormat(Stream fileStream, IVsxMessageBase imageMessage, ImageFormat imageFormat)
        {
            // Each branch casts with `as` and `?.`. If the object's class does not match its
            // MessageType, or an ImageData2 message has no Image, nothing is encoded and the
            // method still returns success. Image.Save encodes the bitmap into the given stream in
            // the chosen format.
            if (imageMessage.MessageType == VsxMessageType.Image)
            {
                try
                {
                    using var ms = new MemoryStream();
                    (imageMessage as VsxImageMessage)?.Image.Save(fileStream, imageFormat);
                    var data = ms.ToArray();
                    fileStream.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData)
            {
                try
                {
                    using var ms = new MemoryStream();
                    (imageMessage as VsxImageDataRegionMessage)?.Image.Save(fileStream, imageFormat);
                    var data = ms.ToArray();
                    fileStream.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                try
                {
                    using var ms = new MemoryStream();
                    (imageMessage as VsxImageData2Message)?.Image?.Save(fileStream, imageFormat);
                    var data = ms.ToArray();
                    fileStream.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else
            {
                // Other message types, such as line or result data, are rejected without writing.
                return (false, new Error() { Id = ErrorId.ArgumentInvalid, Message = $"Invalid message type: {imageMessage.MessageType}" });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Saves a 2D image to a .pgm
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="imageMessage"></param>
        /// <returns></returns>
        private static (bool, Error) SaveImageDataPgmFormat(Stream fileStream, IVsxMessageBase imageMessage)
        {
            // Only ImageData2 carries the Format, AxisMax and LinePitch the PGM header and row
            // copy need. Image and ImageData messages are refused with the extension error, so a
            // ".pgm" name on them ends in deletion.
            if (imageMessage.MessageType != VsxMessageType.ImageData2)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Filename has no valid file type extension." });
            }

            VsxImageData2Message image = imageMessage as VsxImageData2Message;

            int bpp;
            // The format sets the bytes per sample and the allowed maxval. One-byte formats need
            // AxisMax 1..255 and two-byte formats need 256..65535, matching the PGM rule that a
            // maxval above 255 means two bytes per sample. Example: U16C1 with AxisMax 4095 passes
            // with bpp 2, while U16C1 with AxisMax 255 is refused.
            switch (image.Format)
            {
                case ImageData2Format.U8C1:
                case ImageData2Format.U8C3:
                case ImageData2Format.Coord3DC16:
                    bpp = 1;
                    if (image.AxisMax < 1 || image.AxisMax > 255) { return (false, new Error() { Id = ErrorId.Other, Message = "Wrong AxisMax for pgm file." }); }
                    break;
                case ImageData2Format.U16C1:
                case ImageData2Format.U16C3:
                case ImageData2Format.PointXYZC16X:
                case ImageData2Format.PointXYZC16Y:
                case ImageData2Format.PointXYZC16Z:
                    bpp = 2;
                    if (image.AxisMax <= 255 || image.AxisMax > 65535) { return (false, new Error() { Id = ErrorId.Other, Message = "Wrong AxisMax for pgm file." }); }
                    break;
                default:
                    return (false, new Error() { Id = ErrorId.Other, Message = "Unknown file format for pgm file." });
            }

            // The BinaryWriter is disposed at the end of the try, which by default also closes
            // fileStream. The caller's using then disposes an already closed stream.
            try
            {
                // The header is "P5", then a comment line holding the image message serialized to
                // JSON, then "width height", then maxval, each ended by a newline, and the binary
                // raster follows directly. Example for 640x480 at AxisMax 4095: "P5\n# {...}\n640
                // 480\n4095\n". ASCII encoding turns any non-ASCII character in the JSON into '?'.
                var magicNumber = "P5" + "\n";
                var headerinfo = $"{image.Width} {image.Height}\n{image.AxisMax}" + "\n";

                using BinaryWriter sw = new BinaryWriter(fileStream);
                {
                    sw.Write(Encoding.ASCII.GetBytes(magicNumber));
                    sw.Write(Encoding.ASCII.GetBytes("# " + Newtonsoft.Json.JsonConvert.SerializeObject(image) + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes(headerinfo));
                    // Rows are read LinePitch bytes apart, so padding at the end of each source
                    // row is skipped. Example: width 640, pitch 648, bpp 1: row 2 copies bytes
                    // 1296 to 1935.
                    for (int line = 0; line < image.Height; line++)
                    {
                        if (bpp == 1)
                        {
                            sw.Write(image.ImageData, line * image.LinePitch, image.Width * bpp);
                        }
                        else
                        {
                            // Two-byte samples are read low byte first and written with the bytes
                            // swapped, because 16-bit PGM stores the most significant byte first.
                            // Example: source bytes 0xA0 0x0F (4000) are written as 0x0F 0xA0.
                            int pix = line * image.LinePitch;
                            for (int cnt = 0; cnt < image.Width; cnt++)
                            {
                                byte t1 = image.ImageData[pix]; pix++;
                                byte t2 = image.ImageData[pix]; pix++;
                                sw.Write(t2);
                                sw.Write(t1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
            }
            return (true, new Error());
        }

        /// <summary>
        /// Saves a 2D image to a .bin
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="imageMessage"></param>
        /// <returns></returns>
        private static (bool, Error) SaveImageDataBinFormat(Stream fileStream, IVsxMessageBase imageMessage)
        {
            // Writes the raw ImageData bytes with no header and no length prefix, so the file size
            // equals the array length, and a reader must know width, height and format from
            // elsewhere. A class that does not match MessageType makes the cast null, and the
            // resulting exception is reported as a failure.
            if (imageMessage.MessageType == VsxMessageType.Image)
            {
                try
                {
                    using BinaryWriter sw = new BinaryWriter(fileStream);
                    {
                        sw.Write((imageMessage as VsxImageMessage).ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData)
            {
                try
                {
                    using BinaryWriter sw = new BinaryWriter(fileStream);
                    {
                        sw.Write((imageMessage as VsxImageDataRegionMessage).ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                try
                {
                    using BinaryWriter sw = new BinaryWriter(fileStream);
                    {
                        sw.Write((imageMessage as VsxImageData2Message).ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            else
            {
                // Same message-type rule as SaveImageDataDefaultFormat: only the three image types
                // are written.
                return (false, new Error() { Id = ErrorId.ArgumentInvalid, Message = $"Invalid message type: {imageMessage.MessageType}" });
            }
            return (true, new Error());
        }

        /// <summary>
        /// Saves points 3d coordinates x, y & z to a .pcd file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="imageMessage"></param>
        /// <returns></returns>
        internal static (bool, Error) SaveImageDataPcdFormat(string filename, params VsxImageData2Message[] imageMessage)
        {
            // Writes a point cloud straight to a file from any number of ImageData2 messages. It
            // creates the parent directory the same way SaveData does, then opens the file and
            // passes the stream to the stream overload. Example: "cloud" with X, Y and Z images
            // writes "cloud.pcd" with fields x y z.
            try
            {
                string dir = Path.GetDirectoryName(filename);
                if (dir != null && dir != string.Empty && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Creating directory failed: " + ex.Message });
            }

            // The suffix check is case-sensitive: "cloud.PCD" becomes "cloud.PCD.pcd".
            if (!filename.EndsWith(".pcd"))
            {
                filename += ".pcd";
            }

            (bool, Error) res;
            try
            {
                using Stream fileStream = File.Create(filename);
                {
                    // Passing a Stream selects the private overload of the same name. With an
                    // empty params array, the file is created, left empty, and success is
                    // returned.
                    res = SaveImageDataPcdFormat(fileStream, imageMessage);
                }
            }
            catch (Exception ex)
            {
                res = (false, new Error() { Id = ErrorId.Other, Message = "Error saving file " + filename + ": " + ex.Message });
            }
            return res;
        }

        /// <summary>
        /// Saves points 3d coordinates x, y & z to a .pcd file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="imageMessage"></param>
        /// <returns></returns>
        private static (bool, Error) SaveImageDataPcdFormat(Stream fileStream, params VsxImageData2Message[] imageMessage)
        {
            // An empty or null list counts as success with nothing written. A null entry fails
            // with its index, for example "Message no 2 is null", before any header is built.
            if (imageMessage == null || imageMessage.Length == 0)
            {
                return (true, new Error());
            }

            for (int i = 0; i < imageMessage.Length; i++)
            {
                if (imageMessage[i] == null)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = $"Message no {i} is null" });
                }
            }

            var fields = string.Empty;
            var sizes = string.Empty;
            var types = string.Empty;
            var counts = string.Empty;

            // Each message adds one column, named after its axis and declared as a 4-byte float
            // with count 1, in the order the messages were passed. Example: X, Y, Z messages give
            // "FIELDS x y z", "SIZE 4 4 4", "TYPE F F F", "COUNT 1 1 1". A message in a non-point
            // format ends the call with an error and nothing written.
            for (int i = 0; i < imageMessage.Length; i++)
            {
                switch (imageMessage[i].Format)
                {
                    case ImageData2Format.Point32CX:
                        fields += "x ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    case ImageData2Format.Point32CY:
                        fields += "y ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    case ImageData2Format.Point32CZ:
                        fields += "z ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    case ImageData2Format.PointXYZC16X:
                        fields += "x ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    case ImageData2Format.PointXYZC16Y:
                        fields += "y ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    case ImageData2Format.PointXYZC16Z:
                        fields += "z ";
                        sizes += "4 ";
                        types += "F ";
                        counts += "1 ";
                        break;
                    default:
                        return (false, new Error() { Id = ErrorId.Other, Message = "Filename has no valid file type extension." });
                }
            }

            // Trailing spaces are removed so that each header line ends directly with its last
            // token.
            fields = fields.TrimEnd();
            sizes = sizes.TrimEnd();
            types = types.TrimEnd();
            counts = counts.TrimEnd();

            // Dimensions and line pitch are taken from the first message. The others must match
            // its width and height, otherwise an error is returned before anything is written. The
            // first message's line pitch is used to read every message.
            var width = imageMessage[0].Width;
            var height = imageMessage[0].Height;
            var linepitch = imageMessage[0].LinePitch;

            for (int i = 1; i < imageMessage.Length; i++)
            {
                if (imageMessage[i].Width != width || imageMessage[i].Height != height)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Not all images have same width and height" });
                }
            }

            try
            {
                using BinaryWriter sw = new BinaryWriter(fileStream);
                {
                    // PCD header in the order the format expects. WIDTH and HEIGHT describe an
                    // organized cloud, and VIEWPOINT is the identity pose (zero translation, unit
                    // quaternion). POINTS is width*height, so 640x480 gives 307200. "DATA binary"
                    // means packed records follow immediately, and BinaryWriter writes each float
                    // as 4 little-endian bytes.
                    sw.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    sw.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    sw.Write(Encoding.ASCII.GetBytes("FIELDS " + fields + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes("SIZE " + sizes + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes("TYPE " + types + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes("COUNT " + counts + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes($"WIDTH {width}\n"));
                    sw.Write(Encoding.ASCII.GetBytes($"HEIGHT {height}\n"));
                    sw.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    sw.Write(Encoding.ASCII.GetBytes($"POINTS {width * height}\n"));
                    sw.Write(Encoding.ASCII.GetBytes("DATA binary\n"));

                    // The first message's format decides how every message's bytes are read, so
                    // all messages are expected to share one storage layout.
                    switch (imageMessage[0].Format)
                    {
                        case ImageData2Format.PointXYZC16X:
                        case ImageData2Format.PointXYZC16Y:
                        case ImageData2Format.PointXYZC16Z:
                            {
                                // For 16-bit point formats, each sample is two bytes, low byte
                                // first, at h*linepitch + 2*p. It is read as a signed short and
                                // written as a float. Example: bytes 0x18 0xFC give 0xFC18, short
                                // -1000, written as -1000.0f. For each pixel the inner loop writes
                                // one value per message, so a record is x, y, z in field order.
                                for (int h = 0; h < height; h++)
                                {
                                    var w = 0;
                                    var start = h * linepitch;
                                    for (int p = 0; p < width; p++)
                                    {
                                        var index = start + w;
                                        for (int i = 0; i < imageMessage.Length; i++)
                                        {
                                            var shortVal = (short)((imageMessage[i].ImageData[index]) | (imageMessage[i].ImageData[index + 1] << 8));
                                            sw.Write((float)shortVal);
                                        }
                                        w += 2;
                                    }
                                }
                            }
                            break;
                        case ImageData2Format.Point32CX:
                        case ImageData2Format.Point32CY:
                        case ImageData2Format.Point32CZ:
                            {
                                // For 32-bit point formats, ImageDataFloats is read as a dense
                                // array of width*height values without line pitch, interleaving
                                // one value per message for each point.
                                for (int p = 0; p < height * width; p++)
                                {
                                    for (int i = 0; i < imageMessage.Length; i++)
                                    {
                                        sw.Write(imageMessage[i].ImageDataFloats[p]);
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
            }
            return (true, new Error());
        }

        /// <summary>
        /// Saves line data to .pcd file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="lineMessage"></param>
        /// <returns></returns>
        private static (bool, Error) SaveLineDataPcd(Stream fileStream, VsxLineMessage lineMessage)
        {
            // A null message gives success and no output. Through SaveData, that leaves an empty
            // .pcd file in place.
            if (lineMessage == null)
            {
                return (true, new Error());
            }

            // The whole message is serialized to JSON and placed in the header as a comment line.
            // ASCII encoding turns its non-ASCII characters into '?'.
            string info = "# " + Newtonsoft.Json.JsonConvert.SerializeObject(lineMessage) + "\n";
            int width = lineMessage.Width;
            int height = lineMessage.CountLines;

            try
            {
                using BinaryWriter sw = new BinaryWriter(fileStream);
                {
                    // Declares seven fields per point: five 8-byte floats and two 4-byte floats.
                    // BinaryWriter picks the byte count from each written property's type, so
                    // those types must match the SIZE line for the records to line up.
                    sw.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    sw.Write(Encoding.ASCII.GetBytes(info + "\n"));
                    sw.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    sw.Write(Encoding.ASCII.GetBytes("FIELDS ImgX ImgY WorldX WorldY WorldZ Qual Int\n"));
                    sw.Write(Encoding.ASCII.GetBytes("SIZE 8 8 8 8 8 4 4\n"));
                    sw.Write(Encoding.ASCII.GetBytes("TYPE F F F F F F F\n"));
                    sw.Write(Encoding.ASCII.GetBytes("COUNT 1 1 1 1 1 1 1\n"));
                    // WIDTH and HEIGHT come from Width and CountLines, while the loop below walks
                    // the actual Lines and Points lists. The two must agree for POINTS to equal
                    // the number of records written. Example: 3 lines of 1280 points give POINTS
                    // 3840 and 3840 records.
                    sw.Write(Encoding.ASCII.GetBytes($"WIDTH {width}\n"));
                    sw.Write(Encoding.ASCII.GetBytes($"HEIGHT {height}\n"));
                    sw.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    sw.Write(Encoding.ASCII.GetBytes($"POINTS {width * height}\n"));
                    sw.Write(Encoding.ASCII.GetBytes("DATA binary\n"));

                    // Points are written line by line in list order, without regard to each
                    // coordinate's Valid flag.
                    for (int l = 0; l < lineMessage.Lines.Lines.Count; l++)
                    {
                        for (int p = 0; p < lineMessage.Lines.Lines[l].Points.Count; p++)
                        {
                            var c = lineMessage.Lines.Lines[l].Points[p];
                            // Each record follows the FIELDS order: image X and Y, world X, Y and
                            // Z, quality, intensity.
                            sw.Write(c.ImageCoordinate.X);
                            sw.Write(c.ImageCoordinate.Y);
                            sw.Write(c.WorldCoordinate.X);
                            sw.Write(c.WorldCoordinate.Y);
                            sw.Write(c.WorldCoordinate.Z);
                            sw.Write(c.Quality);
                            sw.Write(c.Intensity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save line data to .xml file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="lineMessage"></param>
        /// <returns></returns>
        private static (bool, Error) SaveLineDataXml(Stream fileStream, VsxLineMessage lineMessage)
        {
            // A null message gives success and no output, leaving an empty .VsxLine file when
            // called from SaveData.
            if (lineMessage == null)
            {
                return (true, new Error());
            }

            // CountLines and Width serve as loop bounds and as the Count attributes. A Lines or
            // Points list shorter than these makes the indexer throw, which the catch reports as a
            // failure.
            int width = lineMessage.Width;
            int height = lineMessage.CountLines;

            try
            {
                // Indented output puts each element on its own line.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true
                };
                using (XmlWriter writer = XmlWriter.Create(fileStream, settings))
                {
                    // Produces a VsxLine root holding one Line per line, each with a Data element
                    // containing the Coordinate elements. Example: one line of two points gives
                    // Count="1" on the root, Count="2" on Data, and Coordinates with N="0" and
                    // N="1".
                    writer.WriteStartElement("VsxLine");
                    writer.WriteAttributeString("Count", height.ToString());
                    for (int h = 0; h < height; h++)
                    {
                        writer.WriteStartElement("Line");
                        // N is the zero-based line index.
                        writer.WriteAttributeString("N", h.ToString());
                        writer.WriteStartElement("Data");
                        writer.WriteAttributeString("Count", width.ToString());
                        for (int w = 0; w < width; w++)
                        {
                            writer.WriteStartElement("Coordinate");
                            ICoordinate c = lineMessage.Lines.Lines[h].Points[w];
                            // A fixed "." decimal separator keeps the numbers independent of the
                            // current culture, so 1.5 is written "1.5" even where the culture
                            // would give "1,5".
                            var numberFormatInfo = new NumberFormatInfo() { NumberDecimalSeparator = "." };
                            writer.WriteAttributeString("N", w.ToString());
                            if (c.ImageCoordinate != null)
                            {
                                writer.WriteAttributeString("C", c.ImageCoordinate.X.ToString(numberFormatInfo));
                                writer.WriteAttributeString("R", c.ImageCoordinate.Y.ToString(numberFormatInfo));
                            }
                            writer.WriteAttributeString("X", c.WorldCoordinate.X.ToString(numberFormatInfo));
                            writer.WriteAttributeString("Y", c.WorldCoordinate.Y.ToString(numberFormatInfo));
                            writer.WriteAttributeString("Z", c.WorldCoordinate.Z.ToString(numberFormatInfo));
                            writer.WriteAttributeString("Q", c.Quality.ToString(numberFormatInfo));
                            writer.WriteAttributeString("I", c.Intensity.ToString(numberFormatInfo));
                            writer.WriteAttributeString("V", c.Valid ? "1" : "0");
                            writer.WriteEndElement();
                        }
                        // Closes Data and then Line, the reverse of the order they were opened.
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save all messages in a dynamic container to file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        private static (bool, Error) SaveDynamicContainerData(string filename, IVsxDynamicContainer container)
        {
            // Appends .zip unless the name already ends with it, case-sensitively: "run" becomes
            // "run.zip" and "run.ZIP" becomes "run.ZIP.zip".
            if (!filename.EndsWith(".zip"))
            {
                filename += ".zip";
            }

            // res and err hold the most recent failure. A failed entry does not stop the loop, so
            // the returned error is the one from the last message that failed.
            var res = true;
            var err = new Error();

            // Only VsxDynamicContainerMessage is handled. Any other IVsxDynamicContainer returns
            // success without creating a file.
            if (container is VsxDynamicContainerMessage vdc)
            {
                try
                {
                    // The three calibrated messages are looked up by name before the archive is
                    // opened and are used only at the end for PointCloud.pcd.
                    var calibratedA = container.GetMessage("CalibratedA");
                    var calibratedB = container.GetMessage("CalibratedB");
                    var calibratedC = container.GetMessage("CalibratedC");

                    // Declared in this order so they are disposed in reverse. The archive is
                    // disposed first, writing its entries and central directory, and then the file
                    // stream is closed. FileMode.Create overwrites an existing archive.
                    using var stream = new FileStream(filename, FileMode.Create);
                    // Update mode lets Index.json stay open while the other entries are created
                    // and written. Create mode allows only one open entry at a time.
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Update);

                    using (Stream l = archive.CreateEntry("Index.json").Open())
                    {
                        // Each value is a tuple. Item1 says whether the message is saved, Item2 is
                        // the message, and Item3 is stored as Generic in the index record.
                        // Disabled messages get neither an entry nor an index record.
                        foreach (var m in vdc.IncludedMessages)
                        {
                            if (m.Value.Item1)
                            {
                                string fn = string.Empty;

                                switch (m.Value.Item2.MessageType)
                                {
                                    case VsxMessageType.Image:
                                    case VsxMessageType.ImageData:
                                        {
                                            // Image and ImageData are always stored as PNG, named
                                            // after the dictionary key, so key "Left" gives
                                            // "Left.png".
                                            fn = m.Key + ".png";
                                            ZipArchiveEntry imageEntry = archive.CreateEntry(fn);
                                            (bool, Error) r;
                                            using (Stream fileStream = imageEntry.Open())
                                            {
                                                r = SaveImageDataDefaultFormat(fileStream, m.Value.Item2, ImageFormat.Png);
                                            }
                                            // On failure the entry is removed and its error kept.
                                            // The entry's stream is already closed by the using
                                            // block at this point.
                                            if (!r.Item1)
                                            {
                                                res = r.Item1;
                                                err = r.Item2;
                                                imageEntry.Delete();
                                            }
                                            break;
                                        }
                                    case VsxMessageType.LineData:
                                        {
                                            fn = m.Key + ".VsxLine";
                                            ZipArchiveEntry lineEntry = archive.CreateEntry(fn);
                                            (bool, Error) r;
                                            using (Stream fileStream = lineEntry.Open())
                                            {
                                                r = SaveLineDataXml(fileStream, m.Value.Item2 as VsxLineMessage);
                                            }
                                            if (!r.Item1)
                                            {
                                                res = r.Item1;
                                                err = r.Item2;
                                                lineEntry.Delete();
                                            }
                                            break;
                                        }
                                    case VsxMessageType.ImageData2:
                                        {
                                            // Uses the same format-to-extension table as SaveData.
                                            // An unknown format leaves ext empty, which
                                            // Save2DImageData rejects, so the entry is deleted.
                                            // Example: key "DepthZ" with Point32CZ gives
                                            // "DepthZ.pcd".
                                            var ext = string.Empty;
                                            switch ((m.Value.Item2 as VsxImageData2Message).Format)
                                            {
                                                case ImageData2Format.U8C1:
                                                case ImageData2Format.U8C3:
                                                    ext = ".png";
                                                    break;
                                                case ImageData2Format.U16C1:
                                                case ImageData2Format.U16C3:
                                                case ImageData2Format.PointXYZC16X:
                                                case ImageData2Format.PointXYZC16Y:
                                                case ImageData2Format.PointXYZC16Z:
                                                    ext = ".pgm";
                                                    break;
                                                case ImageData2Format.Point32CX:
                                                case ImageData2Format.Point32CY:
                                                case ImageData2Format.Point32CZ:
                                                    ext = ".pcd";
                                                    break;
                                                case ImageData2Format.Coord3DC16:
                                                    ext = ".bin";
                                                    break;
                                                default:
                                                    break;
                                            }
                                            fn = m.Key + ext;
                                            ZipArchiveEntry image2Entry = archive.CreateEntry(fn);
                                            (bool, Error) r;
                                            using (Stream fileStream = image2Entry.Open())
                                            {
                                                r = Save2DImageData(fileStream, m.Value.Item2, ext);
                                            }
                                            if (!r.Item1)
                                            {
                                                res = r.Item1;
                                                err = r.Item2;
                                                image2Entry.Delete();
                                            }
                                            break;
                                        }
                                    case VsxMessageType.ResultData:
                                        {
                                            fn = m.Key + ".xml";
                                            ZipArchiveEntry resultEntry = archive.CreateEntry(fn);
                                            (bool, Error) r;
                                            using (Stream fileStream = resultEntry.Open())
                                            {
                                                r = SaveToXml(fileStream, m.Value.Item2);
                                            }
                                            if (!r.Item1)
                                            {
                                                res = r.Item1;
                                                err = r.Item2;
                                                resultEntry.Delete();
                                            }
                                            break;
                                        }
                                    // Text is not listed, so a Text message in a container falls
                                    // to the default case and is neither saved nor indexed.
                                    case VsxMessageType.Info:
                                    case VsxMessageType.Statistics:
                                    case VsxMessageType.Message:
                                    case VsxMessageType.Status:
                                    case VsxMessageType.ImageDataPreview:
                                    case VsxMessageType.GroundSpeed:
                                        {
                                            fn = m.Key + ".json";
                                            ZipArchiveEntry jsonEntry = archive.CreateEntry(fn);
                                            (bool, Error) r;
                                            using (Stream fileStream = jsonEntry.Open())
                                            {
                                                r = SaveToJson(fileStream, m.Value.Item2);
                                            }
                                            if (!r.Item1)
                                            {
                                                res = r.Item1;
                                                err = r.Item2;
                                                jsonEntry.Delete();
                                            }
                                            break;
                                        }
                                    default:
                                        break;
                                }

                                // fn is set before the save, so a message whose entry failed and
                                // was deleted is still listed in the index. Only message types
                                // handled above get a record.
                                if (fn != string.Empty)
                                {
                                    // ImageData2 records use MessageSerializerFormat, which also
                                    // carries the pixel format; all other types use the plain
                                    // MessageSerializer.
                                    MessageSerializer ser;
                                    if (m.Value.Item2.MessageType == VsxMessageType.ImageData2)
                                    {
                                        ser = new MessageSerializerFormat()
                                        {
                                            FileName = fn,
                                            MessageType = m.Value.Item2.MessageType,
                                            ImageDataFormat = (m.Value.Item2 as VsxImageData2Message).Format,
                                            Generic = m.Value.Item3
                                        };
                                    }
                                    else
                                    {
                                        ser = new MessageSerializer()
                                        {
                                            FileName = fn,
                                            MessageType = m.Value.Item2.MessageType,
                                            Generic = m.Value.Item3
                                        };
                                    }

                                    // Each record is written straight after the previous one, so
                                    // Index.json holds a sequence of indented JSON objects with no
                                    // enclosing array or separator. ISO-8859-1 gives one byte per
                                    // character, and characters outside it become '?'.
                                    var s = Newtonsoft.Json.JsonConvert.SerializeObject(ser, Newtonsoft.Json.Formatting.Indented);
                                    var b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
                                    l.Write(b, 0, b.Length);
                                }
                            }
                        }
                    }

                    // The combined cloud is written only when all three named messages exist. They
                    // are passed in A, B, C order, which fixes the field order. One that is not a
                    // VsxImageData2Message arrives as null and yields a "Message no N is null"
                    // error.
                    if (calibratedA != null && calibratedB != null && calibratedC != null)
                    {
                        ZipArchiveEntry pointCloudEntry = archive.CreateEntry("PointCloud.pcd");
                        using Stream fileStream = pointCloudEntry.Open();
                        var r = SaveImageDataPcdFormat(fileStream, calibratedA as VsxImageData2Message, calibratedB as VsxImageData2Message, calibratedC as VsxImageData2Message);
                        if (!r.Item1)
                        {
                            res = r.Item1;
                            err = r.Item2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as failing to create the zip file, replaces whatever res
                    // and err held, and the file name is included in the message.
                    return (false, new Error() { Id = ErrorId.Other, Message = "Error saving file " + filename + ": " + ex.Message });
                }
            }

            // Also reached with success when the container is not a VsxDynamicContainerMessage.
            return (res, err);
        }

        /// <summary>
        /// Converts message fields to Json and saves it to file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static (bool, Error) SaveToJson(Stream fileStream, IVsxMessageBase msg)
        {
            // Only these types are serialized. Anything else writes nothing and still returns
            // success.
            if (msg.MessageType == VsxMessageType.Text ||
                msg.MessageType == VsxMessageType.Info ||
                msg.MessageType == VsxMessageType.Statistics ||
                msg.MessageType == VsxMessageType.Message ||
                msg.MessageType == VsxMessageType.Status ||
                msg.MessageType == VsxMessageType.ImageDataPreview ||
                msg.MessageType == VsxMessageType.GroundSpeed)
            {
                try
                {
                    // The whole message object is serialized with indentation, and properties
                    // whose value is null are left out.
                    var s = Newtonsoft.Json.JsonConvert.SerializeObject(msg, Newtonsoft.Json.Formatting.Indented,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                        });
                    // ISO-8859-1 writes one byte per character, and characters outside that range
                    // become '?'.
                    var b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
                    fileStream.Write(b, 0, b.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
                }
            }
            return (true, new Error());
        }

        /// <summary>
        /// Saves the result xml string to file.
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static (bool, Error) SaveToXml(Stream fileStream, IVsxMessageBase msg)
        {
            try
            {
                // Only ResultData is written. Any other type writes nothing and reports success.
                if (msg.MessageType == VsxMessageType.ResultData)
                {
                    // The result string is parsed as XML and saved again, so a string that is not
                    // well-formed throws and is reported as a failure, after which SaveData
                    // deletes the file.
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml((msg as VsxResultDataMessage).ResultString);
                    xdoc.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                return (false, new Error() { Id = ErrorId.Other, Message = "Saving file failed: " + ex.Message });
            }
            return (true, new Error());
        }

        #endregion
    }
}
