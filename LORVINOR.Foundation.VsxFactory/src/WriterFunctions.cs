/*
 * Serializes a VSX message to disk, choosing the output format from the message type and, for
 * ImageData2, from its pixel format. SaveData is the entry point: it adjusts the file extension,
 * creates the file, hands the open stream to one format writer and deletes the file if that writer
 * reports failure. Dynamic containers go to SaveDynamicContainerData instead. It writes a zip
 * archive with one entry per included message, an Index.json recording each entry's name and type,
 * and optionally a combined PointCloud.pcd. Writers report through a (success, Error) tuple, and
 * every success carries a default Error.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Types;

namespace LORVINOR.Foundation.VsxFactory
{
    #region Writer functions

    /// <summary>
    /// The save data routines are used to serialize a VSX Message to disk. 2D images are written as png, bmp, jpeg, pgm, pcd
    /// or raw binary data, 3D line data as pcd, result data as xml or json and dynamic containers as a zip archive
    /// with an index file.
    /// </summary>
    internal static class WriterFunctions
    {
        #region  Internal functions
        /// <summary>
        /// Save data to file.
        /// </summary>
        /// <param name="filename">File name of the output file.</param>
        /// <param name="message">Message containing the data.</param>
        /// <returns>True if success</returns>
        internal static (bool, Error) SaveData(string filename, IVsxMessage message)
        {
            // A null message is rejected before any file is created, so no empty file is left
            // behind.
            if (message == null)
            {
                return (false, new Error() { Id = ErrorId.InvalidArgument, Message = "Message is null." });
            }

            // Containers are checked before the type switch because they produce a zip archive
            // instead of a single file. The container path does its own name handling and error
            // catching.
            if (message is IVsxDynamicContainer container)
            {
                return SaveDynamicContainerData(filename, container);
            }
            try
            {
                // Path.GetExtension keeps the leading dot and returns an empty string when the
                // name has none, so the comparisons below use forms like ".png". These comparisons
                // are case-sensitive, while Save2DImageData lowercases the extension before
                // dispatching.
                string extension = Path.GetExtension(filename);
                switch (message.MessageType)
                {
                    case VsxMessageType.ImageData:
                    case VsxMessageType.ImageDataRegion:
                    case VsxMessageType.ImageData2:
                        ImageFormat imageFormat = ImageFormat.Png;
                        if (message.MessageType == VsxMessageType.ImageData2)
                        {
                            // For ImageData2 the pixel format decides the file type, and a
                            // mismatching extension is appended to, not replaced. Example:
                            // "scan.png" with Monochrome16 gives extension ".png" != ".pgm", so
                            // the file becomes "scan.png.pgm" and the PGM writer is chosen.
                            switch ((message as VsxImageData2Message).Format)
                            {
                                // Eight-bit formats are encoded as PNG through System.Drawing.
                                case VsxImageData2Message.ImageData2Format.Monochrome8:
                                case VsxImageData2Message.ImageData2Format.BayerRG8:
                                    if (extension != ".png")
                                    {
                                        filename += ".png";
                                    }

                                    extension = ".png";
                                    break;
                                // These formats are stored as two-byte PGM; SaveImageDataPgmFormat
                                // requires AxisMax between 256 and 65535 for them.
                                case VsxImageData2Message.ImageData2Format.Monochrome12:
                                case VsxImageData2Message.ImageData2Format.Monochrome16:
                                case VsxImageData2Message.ImageData2Format.SSHT:
                                case VsxImageData2Message.ImageData2Format.SSXZ:
                                case VsxImageData2Message.ImageData2Format.SSZY:
                                    if (extension != ".pgm")
                                    {
                                        filename += ".pgm";
                                    }

                                    extension = ".pgm";
                                    break;
                                // Float formats become a single-field PCD point cloud written by
                                // SaveImageDataPcdFormat.
                                case VsxImageData2Message.ImageData2Format.Float32:
                                case VsxImageData2Message.ImageData2Format.Float32X3:
                                case VsxImageData2Message.ImageData2Format.Float322X3:
                                    if (extension != ".pcd")
                                    {
                                        filename += ".pcd";
                                    }

                                    extension = ".pcd";
                                    break;
                                // MixedFormat is written as its raw byte buffer, unchanged.
                                case VsxImageData2Message.ImageData2Format.MixedFormat:
                                    if (extension != ".bin")
                                    {
                                        filename += ".bin";
                                    }

                                    extension = ".bin";
                                    break;
                                default:
                                    // Unknown format, keep the given extension
                                    break;
                            }
                        }

                        // Reached by ImageData and ImageDataRegion, and by ImageData2 in an
                        // unlisted format; an empty extension falls back to PNG. For the first two
                        // types any other given extension is used as is: "a.jpg" selects JPEG,
                        // while "a.tif" fails in Save2DImageData and the file is removed.
                        if (extension == string.Empty)
                        {
                            filename += ".png";
                            extension = ".png";
                        }

                        (bool, Error) retVal2DImage;
                        // The stream is disposed before the failure check, so the file is closed
                        // when File.Delete runs.
                        using (Stream writeStream = File.Create(filename))
                        {
                            retVal2DImage = Save2DImageData(writeStream, message, extension);
                        }

                        // On writer failure the partial file is removed, and the writer's Error is
                        // passed back unchanged.
                        if (!retVal2DImage.Item1)
                        {
                            File.Delete(filename);
                        }

                        return retVal2DImage;

                    // Line data always ends up as .pcd; any other extension gets ".pcd" appended.
                    case VsxMessageType.LineData:  // 3D lines
                        if (extension != ".pcd")
                        {
                            filename += ".pcd";
                        }

                        (bool, Error) retValLine;
                        using (Stream writeStream = File.Create(filename))
                        {
                            // A message that is not a VsxLineMessage arrives as null through the
                            // cast. SaveLineData then reports success, so the created file is kept
                            // and stays empty.
                            retValLine = SaveLineData(writeStream, message as VsxLineMessage);
                        }

                        if (!retValLine.Item1)
                        {
                            File.Delete(filename);
                        }

                        return retValLine;

                    // The XML text carried by a result message is parsed and re-serialized by
                    // SaveToXml.
                    case VsxMessageType.ResultData:
                        if (extension != ".xml")
                        {
                            filename += ".xml";
                        }

                        (bool, Error) retValXml;
                        using (Stream writeStream = File.Create(filename))
                        {
                            retValXml = SaveToXml(writeStream, message);
                        }

                        if (!retValXml.Item1)
                        {
                            File.Delete(filename);
                        }

                        return retValXml;

                    // All code-result variants share one JSON writer, and SaveToJson repeats this
                    // type filter itself.
                    case VsxMessageType.CodeResult:
                    case VsxMessageType.CodeResultContainer:
                    case VsxMessageType.CodeResultContainer2:
                    // CodeResult2 is written as JSON like the other code result types.
                    case VsxMessageType.CodeResult2:
                    case VsxMessageType.CodeResultWithDetails:
                        if (extension != ".json")
                        {
                            filename += ".json";
                        }

                        (bool, Error) retValJson;
                        using (Stream writeStream = File.Create(filename))
                        {
                            retValJson = SaveToJson(writeStream, message);
                        }

                        if (!retValJson.Item1)
                        {
                            File.Delete(filename);
                        }

                        return retValJson;
                }
            }
            catch (Exception ex)
            {
                // Exceptions escaping the branches above, such as from File.Create or File.Delete,
                // are reported as FileNotOpened with the exception text.
                return ((false, new Error()
                    { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message }));
            }

            // Only message types without a case above get here, and no file has been created for
            // them.
            return ((false, new Error()
                { Id = ErrorId.Unsupported, Message = string.Format("{0} is currently not supported.", message.MessageType) }));

        }
        #endregion

        #region private functions
        /// <summary>
        /// Save 2D image data to File.
        /// </summary>
        /// <param name="fileStream">Stream to write the data to</param>
        /// <param name="imageMessage">Message containing image data</param>
        /// <param name="extension">File extension</param>
        /// <returns>True on success</returns>
        private static (bool, Error) Save2DImageData(Stream fileStream, IVsxMessage imageMessage, string extension)
        {
            // Dispatch uses the lowercased extension with invariant culture, so ".PNG" and ".png"
            // select the same writer.
            switch (extension.ToLower(CultureInfo.InvariantCulture))
            {
                case ".bmp":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Bmp);
                case ".jpg":
                case ".jpeg":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Jpeg);
                case ".png":
                    return SaveImageDataDefaultFormat(fileStream, imageMessage, ImageFormat.Png);
                // PGM is produced only from ImageData2; the writer checks this itself and returns
                // the extension error otherwise.
                case ".pgm":
                    return SaveImageDataPgmFormat(fileStream, imageMessage);
                case ".bin":
                    return SaveImageDataBinFormat(fileStream, imageMessage);
                case ".pcd":
                    // PCD is produced only from ImageData2. Other messages break out and get the
                    // extension error below, as do empty or unknown extensions.
                    if (imageMessage is VsxImageData2Message imageData2Message)
                    {
                        return SaveImageDataPcdFormat(fileStream, imageData2Message);
                    }

                    break;
            }

            return (false, new Error()
                { Id = ErrorId.FileNotOpened, Message = "Filename has no valid file type extension." });
        }

        /// <summary>
        /// Save 2D Image data to file.
        /// </summary>
        /// <param name="fileStream">File stream object to write image data.</param>
        /// <param name="imageMessage">Container with image data</param>
        /// <param name="imageFormat">Image type</param>
        /// <returns>True on success</returns>
        private static (bool, Error) SaveImageDataDefaultFormat(Stream fileStream, IVsxMessage imageMessage, ImageFormat imageFormat)
        {
            // Each supported type exposes a System.Drawing image, which encodes itself into the
            // caller's stream in the requested format; the three branches differ only in the cast.
            if (imageMessage.MessageType == VsxMessageType.ImageData)
            {
                try
                {
                    using var memoryStream = new MemoryStream();
                    Image img = (imageMessage as VsxImageMessage).Image;
                    img.Save(fileStream, imageFormat);
                    byte[] imageData = memoryStream.ToArray();
                    fileStream.Write(imageData, 0, imageData.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error()
                        { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageDataRegion)
            {
                try
                {
                    using var memoryStream = new MemoryStream();
                    ((System.Drawing.Image)(imageMessage as VsxImageDataRegionMessage).Image).Save(fileStream, imageFormat);
                    byte[] imageData = memoryStream.ToArray();
                    fileStream.Write(imageData, 0, imageData.Length);
                }
                catch (Exception ex)
                {
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                // For ImageData2 the Image property may be null. The null-conditional call then
                // writes no image data, and the method still reports success.
                try
                {
                    using var memoryStream = new MemoryStream();
                    (imageMessage as VsxImageData2Message).Image?.Save(fileStream, imageFormat);
                    byte[] imageData = memoryStream.ToArray();
                    fileStream.Write(imageData, 0, imageData.Length);
                }
                catch (Exception ex)
                {
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else
            {
                // Other message types are rejected as InvalidArgument without writing.
                return (false, new Error()
                { Id = ErrorId.InvalidArgument, Message = string.Format("Invalid message type: {0}", imageMessage.MessageType) });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save 2D Image data as pgm file.
        /// </summary>
        /// <param name="fileStream">File stream to write data to.</param>
        /// <param name="imageMessage">Container with data to save</param>
        /// <returns>True on success</returns>
        private static (bool, Error) SaveImageDataPgmFormat(Stream fileStream, IVsxMessage imageMessage)
        {

            // PGM needs Width, Height, LinePitch and AxisMax from ImageData2. Other types get the
            // same error as an unknown extension.
            if (imageMessage.MessageType != VsxMessageType.ImageData2)
            {
                return (false, new Error(){Id = ErrorId.FileNotOpened, Message = "Filename has no valid file type extension."});
            }

            VsxImageData2Message imageData2Message = imageMessage as VsxImageData2Message;
            int nBytesPerPixel;
            // The pixel format fixes the sample width. Under the Netpbm rule, a maxval below 256
            // means one byte per sample and 256 or more means two, so AxisMax is checked against
            // the width chosen here.
            switch (imageData2Message.Format)
            {
                case VsxImageData2Message.ImageData2Format.Monochrome8:
                case VsxImageData2Message.ImageData2Format.BayerRG8:
                case VsxImageData2Message.ImageData2Format.MixedFormat:
                    // One-byte formats need AxisMax in 1..255, for example 255 for full 8-bit
                    // data; 0 or 256 is rejected.
                    if (imageData2Message.AxisMax < 1 || imageData2Message.AxisMax > 255)
                    {
                        return (false, new Error()
                        {
                            Id = ErrorId.FileNotOpened, Message = "Wrong AxisMax for pgm file."
                        });
                    }

                    nBytesPerPixel = 1;
                    break;
                case VsxImageData2Message.ImageData2Format.Monochrome12:
                case VsxImageData2Message.ImageData2Format.Monochrome16:
                case VsxImageData2Message.ImageData2Format.SSHT:
                case VsxImageData2Message.ImageData2Format.SSXZ:
                case VsxImageData2Message.ImageData2Format.SSZY:
                    // Two-byte formats need AxisMax in 256..65535, for example 4095 for 12-bit
                    // data. A value of 255 would make a reader expect one byte per sample.
                    if (imageData2Message.AxisMax <= 255 || imageData2Message.AxisMax > 65535)
                    {
                        return (false, new Error()
                        {
                            Id = ErrorId.FileNotOpened, Message = "Wrong AxisMax for pgm file."
                        });
                    }
                    nBytesPerPixel = 2;
                    break;
                // Formats without a listed sample width, such as the float ones, are rejected
                // before anything is written.
                default:
                    return (false,
                        new Error()
                            { Id = ErrorId.FileNotOpened, Message = "Unknown file format for pgm file." });

            }
            
            try
            {
                // The header is the magic "P5", a comment line holding the message as JSON, then
                // "width height" and the maxval, each ending in a newline. For a 640 x 480 image
                // with AxisMax 4095 the header ends "640 480\n4095\n", and binary samples follow
                // at once.
                string header1 = "P5\n";
                string header2 = string.Format(@"{0} {1}{2}{3}{2}", imageData2Message.Width, imageData2Message.Height, '\n', imageData2Message.AxisMax);
                // Disposing this BinaryWriter also closes the passed stream, since it was created
                // without leaveOpen.
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes(header1));
                    // The JSON is serialized unindented, so it stays on the single comment line
                    // that a PGM reader skips.
                    writer.Write(Encoding.ASCII.GetBytes("# " + JsonConvert.SerializeObject(imageData2Message) + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes(header2));
                    // Rows are copied one by one because LinePitch may exceed the row length, and
                    // only Width samples per row are written. Example: Width 640 and LinePitch 656
                    // at one byte per pixel write bytes 0..639, then 656..1295.
                    for (int line = 0; line < imageData2Message.Height; line++)
                    {
                        if (nBytesPerPixel == 1)
                        {
                            writer.Write(imageData2Message.ImageData, line * imageData2Message.LinePitch, imageData2Message.Width * nBytesPerPixel);
                        }
                        else
                        {
                            // The two bytes of each sample are written in swapped order. Reading
                            // the first source byte as the low byte, as the PCD writer also does,
                            // this gives the most-significant-first order PGM requires: bytes 0xFF
                            // 0x0F (4095) become 0x0F 0xFF.
                            int imageDataIndex = line * imageData2Message.LinePitch;
                            for (int pixIdx = 0; pixIdx < imageData2Message.Width; pixIdx++)
                            {
                                byte lowByte = imageData2Message.ImageData[imageDataIndex];
                                imageDataIndex++;
                                byte highByte = imageData2Message.ImageData[imageDataIndex];
                                imageDataIndex++;
                                writer.Write(highByte);
                                writer.Write(lowByte);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error()
                    { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save 2D Image Data to file.
        /// </summary>
        /// <param name="fileStream">File stream to write the data to.</param>
        /// <param name="imageMessage">Message containing the data</param>
        /// <returns>True if success</returns>
        private static (bool, Error) SaveImageDataBinFormat(Stream fileStream, IVsxMessage imageMessage)
        {
            // Each branch writes the message's whole ImageData buffer, row padding included, with
            // no header and no length prefix, so the file size equals the buffer length.
            if (imageMessage.MessageType == VsxMessageType.ImageData)
            {
                try
                {
                    using (BinaryWriter writer = new BinaryWriter(fileStream))
                    {
                        // A failed cast or a null buffer makes Write throw ArgumentNullException,
                        // which the catch turns into a FileNotOpened error.
                        writer.Write((imageMessage as VsxImageMessage)?.ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageDataRegion)
            {
                try
                {
                    using (BinaryWriter writer = new BinaryWriter(fileStream))
                    {
                        writer.Write((imageMessage as VsxImageDataRegionMessage)?.ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else if (imageMessage.MessageType == VsxMessageType.ImageData2)
            {
                try
                {
                    using (BinaryWriter writer = new BinaryWriter(fileStream))
                    {
                        writer.Write((imageMessage as VsxImageData2Message)?.ImageData);
                    }
                }
                catch (Exception ex)
                {
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }
            else
            {
                return (false, new Error()
                { Id = ErrorId.InvalidArgument, Message = string.Format("Invalid message type: {0}", imageMessage.MessageType) });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save 2D Image data as pcd file.
        /// </summary>
        /// <param name="fileStream">File stream to save the data to.</param>
        /// <param name="imageMessage">Containing the data to save.</param>
        /// <returns>True on success</returns>
        internal static (bool, Error) SaveImageDataPcdFormat(Stream fileStream, params VsxImageData2Message[] imageMessage)
        {
            // Several messages can be combined into one cloud, one field per message. With none
            // given there is nothing to write, so success is returned.
            if (imageMessage == null || imageMessage.Length == 0)
            {
                return (true, new Error());
            }

            // All entries are checked before any output, and callers passing the result of an
            // as-cast get this error when the cast failed. Example: in the container path, a
            // CalibratedB message of another type arrives here as null and is reported as message
            // no 1.
            for (int i = 0; i < imageMessage.Length; i++)
            {
                if (imageMessage[i] == null)
                {
                    return (false, new Error(){Id = ErrorId.FileNotOpened, Message = string.Format("Message no {0} is null", i)});
                }
            }

            // First create the PCD headers
            string fields = string.Empty;
            string size = string.Empty;
            string type = string.Empty;
            string count = string.Empty;

            // Each message adds one 4-byte float field whose name comes from its format: Float32
            // and SSHT give x, Float32X3 and SSXZ give y, and Float322X3 and SSZY give z. Example:
            // formats SSHT, SSXZ and SSZY give FIELDS x y z, SIZE 4 4 4, TYPE F F F and COUNT 1 1
            // 1.
            for (int i = 0; i < imageMessage.Length; i++)
            {
                switch (imageMessage[i].Format)
                {
                    case VsxImageData2Message.ImageData2Format.Float32:
                        fields += "x ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case VsxImageData2Message.ImageData2Format.Float32X3:
                        fields += "y ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case VsxImageData2Message.ImageData2Format.Float322X3:
                        fields += "z ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case VsxImageData2Message.ImageData2Format.SSHT:
                        fields += "x ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case VsxImageData2Message.ImageData2Format.SSXZ:
                        fields += "y ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    case VsxImageData2Message.ImageData2Format.SSZY:
                        fields += "z ";
                        size += "4 ";
                        type += "F ";
                        count += "1 ";
                        break;
                    // Any other format aborts before anything is written to the stream.
                    default:
                        return (false, new Error()
                            { Id = ErrorId.FileNotOpened, Message = "Filename has no valid file type extension." });
                }
            }
            // Each header part was built with a trailing space per field, which is trimmed off
            // here.
            fields = fields.TrimEnd();
            size = size.TrimEnd();
            type = type.TrimEnd();
            count = count.TrimEnd();
            // The first message fixes the geometry. Only width and height of the others are
            // compared with it, and its LinePitch addresses the rows of all messages.
            int width = imageMessage[0].Width;
            int height = imageMessage[0].Height;
            int linePitch = imageMessage[0].LinePitch;
            for (int i = 1; i < imageMessage.Length; i++)
            {
                if (imageMessage[i].Width != width || imageMessage[i].Height != height)
                {
                    return (false, new Error()
                    {
                        Id = ErrorId.FileNotOpened, Message = "Not all images have same width and height"
                    });
                }
            }

            try
            {

                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    writer.Write(Encoding.ASCII.GetBytes("FIELDS " + fields + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes("SIZE " + size + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes("TYPE " + type + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes("COUNT " + count + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("WIDTH {0}\n", width)));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("HEIGHT {0}\n", height)));
                    writer.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("POINTS {0}\n", width * height)));
                    writer.Write(Encoding.ASCII.GetBytes("DATA binary\n"));
                    // The data layout follows only the first message's format: SS formats are read
                    // as two-byte integers, float formats through ImageDataFloats. Points are
                    // interleaved, one value per message for each pixel, in the same order as
                    // FIELDS.
                    if (imageMessage[0].Format == VsxImageData2Message.ImageData2Format.SSHT ||
                        imageMessage[0].Format == VsxImageData2Message.ImageData2Format.SSXZ ||
                        imageMessage[0].Format == VsxImageData2Message.ImageData2Format.SSZY)
                    {
                        for (int lineIdx = 0; lineIdx < height; lineIdx++)
                        {
                            int dataIdx = 0;
                            // Rows start at lineIdx * linePitch and each pixel takes 2 bytes, so
                            // pixel p of a row sits at offset 2p from the row start.
                            int imgDataStartIdx = lineIdx * linePitch;
                            for (int pixIdx = 0; pixIdx < width; pixIdx++)
                            {
                                int imgDataIdx = imgDataStartIdx + dataIdx;
                                for (int containerIdx = 0; containerIdx < imageMessage.Length; containerIdx++)
                                {
                                    // The two bytes form a little-endian signed 16-bit value,
                                    // written as a 4-byte float. Example: bytes 0x10 and 0xFF give
                                    // 0xFF10 = -240, written as -240.0f.
                                    short temp = (short)(imageMessage[containerIdx].ImageData[imgDataIdx] | imageMessage[containerIdx].ImageData[imgDataIdx + 1] << 8);
                                    writer.Write((float)temp);
                                }
                                dataIdx += 2;
                            }
                        }
                    }
                    else if (imageMessage[0].Format == VsxImageData2Message.ImageData2Format.Float32 ||
                        imageMessage[0].Format == VsxImageData2Message.ImageData2Format.Float32X3 ||
                        imageMessage[0].Format == VsxImageData2Message.ImageData2Format.Float322X3)
                    {
                        // Float data is indexed as one continuous array of width * height values,
                        // row after row, with no line pitch.
                        for (int pixIdx = 0; pixIdx < width * height; pixIdx++)
                        {
                            for (int containerIdx = 0; containerIdx < imageMessage.Length; containerIdx++)
                            {
                                writer.Write(imageMessage[containerIdx].ImageDataFloats[pixIdx]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error()
                    { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Save 3D line data to file.
        /// </summary>
        /// <param name="fileStream">Stream to write the data to.</param>
        /// <param name="lineMessage">Vs message element with line and header data.</param>
        /// <returns>True on success</returns>
        private static (bool, Error) SaveLineData(Stream fileStream, VsxLineMessage lineMessage)
        {
            // A null line message writes nothing and still counts as success, so the caller keeps
            // the created, empty file or archive entry.
            if (lineMessage == null)
            {
                return (true, new Error());
            }


            // The whole message is embedded as an unindented JSON comment line in the PCD header.
            string header = "# " + JsonConvert.SerializeObject(lineMessage) + "\n";
            // WIDTH comes from the message's Width and HEIGHT from CountLines, so POINTS is their
            // product: 1024 points by 200 lines gives POINTS 204800.
            int numberPoints = lineMessage.Width;
            int numberLines = lineMessage.CountLines;

            try
            {
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    writer.Write(Encoding.ASCII.GetBytes("# .PCD v.7 - Point Cloud Data file format\n"));
                    writer.Write(Encoding.ASCII.GetBytes(header + "\n"));
                    writer.Write(Encoding.ASCII.GetBytes("VERSION .7\n"));
                    // Each point has seven fields, and the loop below writes its values in this
                    // field order.
                    writer.Write(Encoding.ASCII.GetBytes("FIELDS ImgX ImgY WorldX WorldY WorldZ Qual Int\n"));
                    writer.Write(Encoding.ASCII.GetBytes("SIZE 8 8 8 8 8 4 4\n"));
                    writer.Write(Encoding.ASCII.GetBytes("TYPE F F F F F F F\n"));
                    writer.Write(Encoding.ASCII.GetBytes("COUNT 1 1 1 1 1 1 1\n"));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("WIDTH {0}\n", numberPoints)));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("HEIGHT {0}\n", numberLines)));
                    writer.Write(Encoding.ASCII.GetBytes("VIEWPOINT 0 0 0 1 0 0 0\n"));
                    writer.Write(Encoding.ASCII.GetBytes(string.Format("POINTS {0}\n", numberPoints * numberLines)));
                    writer.Write(Encoding.ASCII.GetBytes("DATA binary\n"));


                    // Every point of every line is written, line by line, as seven values in
                    // FIELDS order. BinaryWriter writes each value with the size of its C# type.
                    for (int j = 0; j < lineMessage.Lines.Lines.Count; ++j)
                    {
                        for (int i = 0; i < lineMessage.Lines.Lines[j].Points.Count; ++i)
                        {
                            Coordinate coordinate = lineMessage.Lines.Lines[j].Points[i];
                            writer.Write(coordinate.ImageCoordinate.X);
                            writer.Write(coordinate.ImageCoordinate.Y);
                            writer.Write(coordinate.WorldCoordinate.X);
                            writer.Write(coordinate.WorldCoordinate.Y);
                            writer.Write(coordinate.WorldCoordinate.Z);
                            writer.Write(coordinate.Quality);
                            writer.Write(coordinate.Intensity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, new Error()
                    { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
            }

            return (true, new Error());
        }

        /// <summary>
        /// Writes a dynamic container as a zip archive; ".zip" is appended unless the name already
        /// ends with it, compared case-sensitively. Only VsxDynamicContainerMessage instances are
        /// written, and any other container returns success without creating a file. A failed entry
        /// does not stop the loop: the entry is deleted, the failure is kept in retVal and error,
        /// and the archive is still completed.
        /// </summary>
        private static (bool, Error) SaveDynamicContainerData(string filename, IVsxDynamicContainer container)
        {
            if (!filename.EndsWith(".zip"))
            {
                filename += ".zip";
            }

            bool retVal = true;
            Error error = new Error();

            if (container is VsxDynamicContainerMessage holoGenericMessage)
            {
                try
                {
                    // Special handling for potential point cloud
                    IVsxMessage calibratedX = container.GetMessage("CalibratedA");
                    IVsxMessage calibratedY = container.GetMessage("CalibratedB");
                    IVsxMessage calibratedZ = container.GetMessage("CalibratedC");
                    // FileMode.Create truncates an existing archive. Update mode is what allows
                    // entry.Delete after a failed write, which other zip modes do not support.
                    using (FileStream fileStream = new FileStream(filename, FileMode.Create))
                    {
                        using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
                        {
                            // Create index first
                            
                            var entry = archive.CreateEntry("Index.json");
                            // The index stream stays open for the whole loop. Each written message
                            // appends one indented JSON object to Index.json, while its data goes
                            // into a separate entry created meanwhile.
                            using (Stream writeStream = entry.Open())
                            {
                                foreach (var kvp in holoGenericMessage.IncludedMessages)
                                {
                                    // Only tuples whose Item1 is true are written. Item2 is the
                                    // message itself, and Item3 goes into the index record as
                                    // Generic.
                                    if (kvp.Value.Item1)
                                    {
                                        string saveFilename = string.Empty;

                                        // The entry name is the dictionary key plus an extension
                                        // chosen by message type. Types without a case leave
                                        // saveFilename empty and get neither an entry nor an index
                                        // record.
                                        switch (kvp.Value.Item2.MessageType)
                                        {
                                            // ImageData and ImageDataRegion are always stored as
                                            // PNG inside the archive.
                                            case VsxMessageType.ImageData:
                                            case VsxMessageType.ImageDataRegion:
                                                saveFilename = kvp.Key + ".png";
                                                entry = archive.CreateEntry(saveFilename);
                                                (bool, Error) retValImage;
                                                using (Stream stream = entry.Open())
                                                {
                                                    retValImage = SaveImageDataDefaultFormat(stream, kvp.Value.Item2, ImageFormat.Png);
                                                }

                                                // A failed write deletes its entry, keeps this error
                                                // as the overall result and continues with the next
                                                // message; a later failure overwrites it.
                                                if (!retValImage.Item1)
                                                {
                                                    retVal = retValImage.Item1;
                                                    error = retValImage.Item2;
                                                    entry.Delete();
                                                }
                                                break;

                                            case VsxMessageType.LineData:  // 3D lines
                                                saveFilename = kvp.Key + ".pcd";
                                                entry = archive.CreateEntry(saveFilename);
                                                (bool, Error) retValLine;
                                                using (Stream stream = entry.Open())
                                                {
                                                    retValLine = SaveLineData(stream, kvp.Value.Item2 as VsxLineMessage);
                                                }

                                                if (!retValLine.Item1)
                                                {
                                                    retVal = retValLine.Item1;
                                                    error = retValLine.Item2;
                                                    entry.Delete();
                                                }

                                                break;
                                            // The extension follows the ImageData2 pixel format as
                                            // in SaveData. An unlisted format leaves it empty, so
                                            // the entry is named by the key alone, and
                                            // Save2DImageData rejects the empty extension.
                                            case VsxMessageType.ImageData2:
                                                string extension = string.Empty;
                                                switch ((kvp.Value.Item2 as VsxImageData2Message).Format)
                                                {
                                                    case VsxImageData2Message.ImageData2Format.Monochrome8:
                                                    case VsxImageData2Message.ImageData2Format.BayerRG8:
                                                        extension = ".png";
                                                        break;
                                                    case VsxImageData2Message.ImageData2Format.Monochrome12:
                                                    case VsxImageData2Message.ImageData2Format.Monochrome16:
                                                    case VsxImageData2Message.ImageData2Format.SSHT:
                                                    case VsxImageData2Message.ImageData2Format.SSXZ:
                                                    case VsxImageData2Message.ImageData2Format.SSZY:
                                                        extension = ".pgm";
                                                        break;
                                                    case VsxImageData2Message.ImageData2Format.Float32:
                                                    case VsxImageData2Message.ImageData2Format.Float32X3:
                                                    case VsxImageData2Message.ImageData2Format.Float322X3:
                                                        extension = ".pcd";
                                                        break;
                                                    case VsxImageData2Message.ImageData2Format.MixedFormat:
                                                        extension = ".bin";
                                                        break;
                                                }

                                                saveFilename = kvp.Key + extension;
                                                entry = archive.CreateEntry(saveFilename);
                                                (bool, Error) retValImage2;
                                                using (Stream stream = entry.Open())
                                                {
                                                    retValImage2 =
                                                        Save2DImageData(stream, kvp.Value.Item2, extension);
                                                }

                                                if (!retValImage2.Item1)
                                                {
                                                    retVal = retValImage2.Item1;
                                                    error = retValImage2.Item2;
                                                    entry.Delete();
                                                }
                                                break;

                                            case VsxMessageType.ResultData:
                                                saveFilename = kvp.Key + ".xml";
                                                entry = archive.CreateEntry(saveFilename);
                                                (bool, Error) retValXml;
                                                using (Stream stream = entry.Open())
                                                {
                                                    retValXml = SaveToXml(stream, kvp.Value.Item2);
                                                }

                                                if (!retValXml.Item1)
                                                {
                                                    retVal = retValXml.Item1;
                                                    error = retValXml.Item2;
                                                    entry.Delete();
                                                }
                                                break;

                                            case VsxMessageType.CodeResult:
                                            case VsxMessageType.CodeResultContainer:
                                            case VsxMessageType.CodeResultContainer2:
                                            case VsxMessageType.CodeResultWithDetails:
                                                saveFilename = kvp.Key + ".json";
                                                entry = archive.CreateEntry(saveFilename);
                                                (bool, Error) retValJson;
                                                using (Stream stream = entry.Open())
                                                {
                                                    retValJson = SaveToJson(stream, kvp.Value.Item2);
                                                }

                                                if (!retValJson.Item1)
                                                {
                                                    retVal = retValJson.Item1;
                                                    error = retValJson.Item2;
                                                    entry.Delete();
                                                }
                                                break;

                                        }

                                        // saveFilename is set for every handled type before
                                        // writing, so the record is added whether or not the entry
                                        // write succeeded.
                                        if (saveFilename != string.Empty)
                                        {
                                            MessageSerializer indexer;
                                            // ImageData2 records use MessageSerializerFormat,
                                            // which adds the pixel format to the file name,
                                            // message type and Generic value.
                                            if (kvp.Value.Item2.MessageType == VsxMessageType.ImageData2)
                                            {
                                                indexer = new MessageSerializerFormat()
                                                {
                                                    FileName = saveFilename,
                                                    MessageType = kvp.Value.Item2.MessageType,
                                                    ImageDataFormat =
                                                        (kvp.Value.Item2 as VsxImageData2Message).Format,
                                                    Generic = kvp.Value.Item3
                                                };
                                            }
                                            else
                                            {
                                                indexer = new MessageSerializer()
                                                {
                                                    FileName = saveFilename,
                                                    MessageType = kvp.Value.Item2.MessageType,
                                                    Generic = kvp.Value.Item3
                                                };
                                            }

                                            string json = JsonConvert.SerializeObject(indexer, Newtonsoft.Json.Formatting.Indented);
                                            // The index text is encoded as ISO-8859-1, one byte
                                            // per character, like the JSON entries from
                                            // SaveToJson.
                                            byte[] fileData = Encoding.GetEncoding("ISO-8859-1").GetBytes(json);
                                            writeStream.Write(fileData, 0, fileData.Length);
                                        }
                                    }
                                }
                            }

                            // A combined cloud is written only when messages named CalibratedA,
                            // CalibratedB and CalibratedC all exist. Their values are interleaved
                            // in that argument order, while each field name comes from the
                            // message's own format.
                            if (calibratedX != null && calibratedY != null && calibratedZ != null)
                            {
                                using (Stream stream = archive.CreateEntry("PointCloud.pcd").Open())
                                {
                                    (bool, Error) retVal2DImage = SaveImageDataPcdFormat(stream, calibratedX as VsxImageData2Message, calibratedY as VsxImageData2Message, calibratedZ as VsxImageData2Message);
                                    // A failed cloud write is recorded like any entry failure, but
                                    // the PointCloud.pcd entry itself is kept.
                                    if (!retVal2DImage.Item1)
                                    {
                                        retVal = retVal2DImage.Item1;
                                        error = retVal2DImage.Item2;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception, such as a failed file create or a zip error, aborts the
                    // archive and replaces any earlier entry error.
                    return (false,
                        new Error() { Id = ErrorId.FileNotOpened, Message = $"Error saving file {filename}: " + ex.Message });
                }
            }

            // Returns true with a default Error when every entry succeeded, otherwise false with
            // the last recorded error.
            return (retVal, error);
        }

        /// <summary>
        /// Writes the message as indented JSON with null properties omitted, so absent optional
        /// values do not appear as null in the file.
        /// </summary>
        private static (bool, Error) SaveToJson(Stream fileStream, IVsxMessage msg)
        {
            // Only these five types are written. Any other type returns success without writing
            // anything.
            if (msg.MessageType == VsxMessageType.CodeResult
                || msg.MessageType == VsxMessageType.CodeResult2
                || msg.MessageType == VsxMessageType.CodeResultContainer
                || msg.MessageType == VsxMessageType.CodeResultContainer2
                || msg.MessageType == VsxMessageType.CodeResultWithDetails)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(msg, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    // ISO-8859-1 stores one byte per character, so characters outside that range
                    // cannot be kept as they are.
                    byte[] fileData = Encoding.GetEncoding("ISO-8859-1").GetBytes(json);
                    fileStream.Write(fileData, 0, fileData.Length);
                }
                catch (Exception ex)
                {
                    return (false, new Error()
                        { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
                }
            }

            return (true, new Error());
        }

        /// <summary>
        /// Parses the result string as XML and saves the parsed document to the stream, so the
        /// output is re-serialized by XmlDocument rather than copied byte for byte. Other message
        /// types return success without writing.
        /// </summary>
        private static (bool, Error) SaveToXml(Stream fileStream, IVsxMessage msg)
        {
            try
            {
                if (msg.MessageType == VsxMessageType.ResultData)
                {
                    var xmlDoc = new XmlDocument();
                    // With no resolver, external references such as a DTD named in the result
                    // string are not fetched during loading.
                    xmlDoc.XmlResolver = null;
                    // Text that is not well-formed XML throws here and is reported as
                    // FileNotOpened. A message that is not a VsxResultDataMessage throws when its
                    // ResultString is read and is caught the same way.
                    xmlDoc.LoadXml(((msg as VsxResultDataMessage).ResultString));
                    xmlDoc.Save(fileStream);
                }

                return (true, new Error() );
            }
            catch (Exception ex)
            {
                return (false, new Error()
                    { Id = ErrorId.FileNotOpened, Message = "Saving file failed: " + ex.Message });
            }
        }
        #endregion

    }
    #endregion
}
