/*
 * Turns files back into messages. LoadData picks the path by the file name's ending: a single
 * image file becomes one image message, and a .zip becomes a dynamic container message. The
 * container is built from the list in the archive's Index.json, which names each entry's file and
 * message type. Each listed entry is decoded by its message type (and, for IMAGE_DATA_2, by its
 * file extension) and added under its file name without the extension. Failures come back as a
 * false result with a DataReadError instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using SkiaSharp;
using System.IO.Compression;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

internal static class ReaderFunctions
{
    /// <summary>
    /// Returns (success, message, error); on success the error is a new Error, whose Id is NoError.
    /// The ".zip" test is case-sensitive, so "scan.ZIP" takes the image path and fails there.
    /// </summary>
    internal static (bool, IVsxMessageBase, Error) LoadData(string filename, ushort packageId)
    {
        if (filename.EndsWith(".zip"))
        {
            return LoadDynamicContainerMessage(filename, packageId);
        }

        try
        {
            // SKBitmap.Decode returns null (it does not throw) for a missing file or one that is no image.
            var bitmap = SKBitmap.Decode(filename) ?? throw new InvalidDataException("no image in " + filename);
            // The decoded SkiaSharp bitmap is carried through PNG into the System.Drawing bitmap
            // that the message holds.
            return (true, new VsxImageMessage(packageId, true) { Image = bitmap?.ToBitmap() }, new Error());
        }
        catch (Exception ex)
        {
            return (false, null,
                new Error() { Id = ErrorId.DataReadError, Message = "Error loading image file: " + ex.Message });
        }
    }

    /// <summary>
    /// Entries are read in the order of Index.json, and files in the archive that the index does
    /// not name are ignored. The first missing entry ends the whole load, and no partly filled
    /// container is returned.
    /// </summary>
    private static (bool, IVsxMessageBase, Error) LoadDynamicContainerMessage(string zipFilename, ushort packageId)
    {
        VsxDynamicContainerMessage returnValue = new VsxDynamicContainerMessage(packageId);
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFilename))
            {
                // GetEntry matches the full entry path, so Index.json must sit at the archive's
                // root.
                var indexEntry = archive.GetEntry("Index.json");
                if (indexEntry == null)
                {
                    return (false, null,
                        new Error() { Id = ErrorId.DataReadError, Message = "No Index.json file found." });
                }

                List<MessageSerializer> messageContainer;
                using (var reader = new StreamReader(indexEntry.Open()))
                {
                    var jsonString = reader.ReadToEnd();
                    messageContainer = JsonSerializer.Deserialize(jsonString,
                        VsxFactoryJsonContext.Default.ListMessageSerializer);
                }

                // Deserialize returns null when the JSON is the literal null; malformed JSON
                // throws instead and ends in the catch below.
                if (messageContainer == null)
                {
                    return (false, null,
                        new Error()
                            { Id = ErrorId.DataReadError, Message = "Error deserializing Index.json." });
                }

                foreach (var item in messageContainer)
                {
                    var entry = archive.GetEntry(item.FileName);
                    // Existence is checked before the Generic test, so generic items must also be
                    // present in the archive even though they are not loaded.
                    if (entry == null)
                    {
                        return (false, null,
                            new Error()
                            {
                                Id = ErrorId.DataReadError, Message = "File " + item.FileName + " not found in zip file."
                            });
                    }

                    // Generic items get no message in the container.
                    if (item.Generic)
                    {
                        continue;
                    }

                    using (var fstream = entry.Open())
                    {
                        var fext = Path.GetExtension(item.FileName);
                        // Replace removes every occurrence of the extension text and keeps any
                        // folder part: "imgs/a.png" gives "imgs/a", and "x.bin.bin" gives "x".
                        var fname = item.FileName.Replace(fext, string.Empty);

                        switch (item.MessageType)
                        {
                            case VsxMessageType.ImageData:
                                // Decode returns null for bytes that are no image; the message is
                                // then added with a null Image.
                                var bitmap = SKBitmap.Decode(fstream);
                                returnValue.AddMessage(fname, new VsxImageMessage(packageId, true) { Image = bitmap?.ToBitmap() });
                                break;
                            case VsxMessageType.ImageDataRegion:
                                var dataRegionBitmap = SKBitmap.Decode(fstream);
                                returnValue.AddMessage(fname,
                                    new VsxImageDataRegionMessage(packageId, true) { Image = dataRegionBitmap?.ToBitmap() });
                                break;
                            case VsxMessageType.ImageData2:
                                // Extensions are matched case-sensitively; any other extension,
                                // such as ".PNG" or ".tif", adds nothing for that entry.
                                switch (fext)
                                {
                                    case ".bmp":
                                    case ".jpg":
                                    case ".jpeg":
                                    case ".png":
                                        returnValue.AddMessage(fname, WriteDefaultToImageData2(fstream, packageId));
                                        break;
                                    case ".pgm":
                                        var imageData = WritePgmToImageData2(fstream, packageId);
                                        // This continue applies to the foreach, so a PGM whose
                                        // magic line is not P5 is left out and the load goes on.
                                        if (imageData == null)
                                            continue;

                                        returnValue.AddMessage(fname, imageData);
                                        break;
                                    case ".bin":
                                        returnValue.AddMessage(fname, WriteBinToImageData2(fstream, packageId));
                                        break;
                                }

                                break;
                            // The JSON cases share one pattern: a null result is skipped, while
                            // malformed JSON throws and fails the whole load. Message types
                            // without a case add nothing.
                            case VsxMessageType.DisparityDescriptor:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var descriptor = ReadSingleJson<VsxDisparityDescriptorMessage>(
                                        sr.ReadToEnd(), VsxFactoryJsonContext.Default.VsxDisparityDescriptorMessage);
                                    if (descriptor != null)
                                    {
                                        returnValue.AddMessage(fname, descriptor);
                                    }

                                    break;
                                }
                            case VsxMessageType.CaptureInformation:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var captureInformation = ReadSingleJson<VsxCaptureInformationMessage>(
                                        sr.ReadToEnd(),
                                        VsxFactoryJsonContext.Default.VsxCaptureInformationMessage);
                                    if (captureInformation != null)
                                    {
                                        returnValue.AddMessage(fname, captureInformation);
                                    }

                                    break;
                                }
                            case VsxMessageType.DisparityDescriptor2:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var descriptor2 = ReadSingleJson<VsxDisparityDescriptor2Message>(
                                        sr.ReadToEnd(),
                                        VsxFactoryJsonContext.Default.VsxDisparityDescriptor2Message);
                                    if (descriptor2 != null)
                                    {
                                        returnValue.AddMessage(fname, descriptor2);
                                    }

                                    break;
                                }
                            case VsxMessageType.Transformation:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var transformation = ReadSingleJson<VsxTransformationMessage>(
                                        sr.ReadToEnd(),
                                        VsxFactoryJsonContext.Default.VsxTransformationMessage);
                                    if (transformation != null)
                                    {
                                        returnValue.AddMessage(fname, transformation);
                                    }

                                    break;
                                }
                            case VsxMessageType.Olr2ModbusData:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var olr2ModbusData = ReadSingleJson<VsxOlr2ModbusDataMessage>(
                                        sr.ReadToEnd(),
                                        VsxFactoryJsonContext.Default.VsxOlr2ModbusDataMessage);
                                    if (olr2ModbusData != null)
                                    {
                                        returnValue.AddMessage(fname, olr2ModbusData);
                                    }

                                    break;
                                }
                            case VsxMessageType.Olr2CaptureInformation:
                                using (var sr = new StreamReader(fstream))
                                {
                                    var olr2CaptureInformation = ReadSingleJson<VsxOlr2CaptureInformationMessage>(
                                        sr.ReadToEnd(),
                                        VsxFactoryJsonContext.Default.VsxOlr2CaptureInformationMessage);
                                    if (olr2CaptureInformation != null)
                                    {
                                        returnValue.AddMessage(fname, olr2CaptureInformation);
                                    }

                                    break;
                                }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return (false, null,
                new Error() { Id = ErrorId.DataReadError, Message = ex.Message ?? "" });
        }

        // Reached only after every listed entry was found.
        return (true, returnValue, new Error());
    }

    /// <summary>
    /// Uses the source-generated type info, so deserialization does not need reflection over T.
    /// </summary>
    private static T ReadSingleJson<T>(string text, JsonTypeInfo<T> jsonTypeInfo)
    {
        return JsonSerializer.Deserialize(text, jsonTypeInfo);
    }

    /// <summary>
    /// SKBitmap.Decode returns null for a non-image stream; reading Width then throws, and the
    /// caller's catch turns this into a failed load. ImageData gets the decoded pixel buffer in
    /// whatever colour type SkiaSharp chose, and Format is not set here.
    /// </summary>
    private static VsxImageData2Message WriteDefaultToImageData2(Stream stream, ushort packageId)
    {
        var bitmap = SKBitmap.Decode(stream);

        return new VsxImageData2Message(packageId, false)
        {
            Width = bitmap.Width,
            Height = bitmap.Height,
            ImageData = bitmap.Bytes
        };
    }

    /// <summary>
    /// The whole rest of the entry becomes ImageData as raw bytes, and Width, Height and Format
    /// keep their defaults.
    /// </summary>
    private static VsxImageData2Message WriteBinToImageData2(Stream stream, ushort packageId)
    {
        VsxImageData2Message returnValue = new VsxImageData2Message(packageId, false);
        using (BinaryReader reader = new BinaryReader(stream))
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                // Copies in 4096-byte chunks until Read returns 0 at the end of the entry.
                while ((read = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    ms.Write(buffer, 0, read);
                }

                // The result is a copy of every byte read, so an empty entry yields an empty
                // array, not null.
                returnValue.ImageData = new byte[ms.ToArray().Length];
                Array.Copy(ms.ToArray(), returnValue.ImageData, returnValue.ImageData.Length);
                return returnValue;
            }
        }
    }

    /// <summary>
    /// Reads a binary PGM header of the magic line, a "width height" line and a maximum value, then
    /// the samples. For "P5", "640 480" and "65535" it reads 640*480*2 = 614400 bytes.
    /// </summary>
    private static VsxImageData2Message WritePgmToImageData2(Stream stream, ushort packageId)
    {
        VsxImageData2Message returnValue = new VsxImageData2Message(packageId, false);
        using (BinaryReader reader = new BinaryReader(stream))
        {
            if (NextNonCommentLine(reader) != "P5")
            {
                return null;
            }

            // Width and height must share one line and be separated by a single space. Otherwise
            // parsing throws, or line[1] is out of range, and the caller's catch fails the load.
            var line = NextNonCommentLine(reader).Split(' ');
            int w = int.Parse(line[0]);
            int h = int.Parse(line[1]);
            int imax = int.Parse(NextNonCommentLine(reader));

            // Two bytes per sample when the maximum value exceeds 255 (as WriterFunctions writes it).
            returnValue.ImageData = reader.ReadBytes(w * h * (imax > 255 ? 2 : 1));
            returnValue.Width = w;
            returnValue.Height = h;
            returnValue.AxisMax = imax;
            return returnValue;
        }
    }

    /// <summary>
    /// Skips lines starting with '#' and lines that are empty after trimming, so the next header
    /// field is returned.
    /// </summary>
    private static string NextNonCommentLine(BinaryReader br)
    {
        var str = NextAnyLine(br);
        while (str.StartsWith("#") || str == "")
        {
            str = NextAnyLine(br);
        }

        return str;
    }

    /// <summary>
    /// Reads byte by byte up to and including LF (10), casting each byte to a char. Trim then
    /// removes the LF, any CR and surrounding spaces. If the stream ends before an LF, ReadByte
    /// throws EndOfStreamException, which fails the load.
    /// </summary>
    private static string NextAnyLine(BinaryReader br)
    {
        var res = "";
        byte b = 0;
        while (b != 10)
        {
            b = br.ReadByte();
            char c = (char)b;
            res += c;
        }

        return res.Trim();
    }
}
