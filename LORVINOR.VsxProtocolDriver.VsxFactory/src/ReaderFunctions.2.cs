/*
 * Turns a file on disk into a VSX message. A name ending in ".zip" is read as an archive, and
 * anything else is loaded as a Bitmap into an image message. In an archive, Index.json lists the
 * entries. Each listed file must exist in the archive; non-generic ones are decoded by message
 * type into image messages, image-data messages (from bmp, jpg, jpeg, png, pgm or bin files) or
 * JSON-deserialised descriptor messages. Each message is added to one container under its file
 * name without extension. Failures are returned as a tuple carrying an Error rather than thrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    internal static class ReaderFunctions
    {
        internal static (bool Successful, IVsxMessageBase Message, Error Error) LoadData(string filename, ushort packageId)
        {
            // The ".zip" test is case-sensitive, so "capture.ZIP" goes to the Bitmap path below.
            if (filename.EndsWith(".zip"))
            {
                return LoadDynamicContainerMessage(filename, packageId);
            }
            try
            {
                // Any file the Bitmap constructor cannot read, such as a missing file or non-image
                // data, returns a failed result with the exception message.
                Bitmap bitmap = new Bitmap(filename);
                return (true, new VsxImageMessage(packageId, true) {Image = bitmap}, new Error());
            }
            catch (Exception ex)
            {
                return (false, null, new Error
                {
                    Id = ErrorId.VsxDriverError,
                    Message = "Error loading image file: "+ex.Message
                });
            }
        }

        private static (bool Successful, IVsxMessageBase Message, Error Error) LoadDynamicContainerMessage(string zipFilename, ushort packageId)
        {
            VsxDynamicContainerMessage container = new VsxDynamicContainerMessage(packageId);
            try
            {
                using var zip = ZipFile.OpenRead(zipFilename);
                // The index must be named exactly "Index.json"; GetEntry matches the full entry
                // path.
                var indexEntry = zip.GetEntry("Index.json");

                if (indexEntry == null)
                {
                    return (false, null, new Error
                    {
                        Id = ErrorId.VsxDriverError,
                        Message = "No Index.json file found."
                    });
                }

                IEnumerable<MessageSerializerFormat> indexContent;

                using (StreamReader indexReader = new StreamReader(indexEntry.Open()))
                {
                    // The index text is copied into a string first because ReadJsonList is lazy:
                    // the StringReader keeps feeding the enumeration after the entry stream is
                    // closed.
                    indexContent = ReadJsonList<MessageSerializerFormat>(new StringReader( indexReader.ReadToEnd()));
                }

                // Index objects are deserialised one by one as this loop advances, so malformed
                // JSON throws here and ends in the catch below.
                foreach (MessageSerializerFormat index in indexContent)
                {
                    ZipArchiveEntry entry = zip.GetEntry(index.FileName);
                    // The existence check comes before the Generic test, so a missing generic file
                    // also aborts the whole load.
                    if (entry == null)
                    {
                        return (false, null, new Error
                        {
                            Id = ErrorId.VsxDriverError,
                            Message = "File " + index.FileName + " not found in zip file."
                        });
                    }

                    if (index.Generic) continue;

                    using var entryStream = entry.Open();
                    string extension = Path.GetExtension(index.FileName);
                    // Replace removes every occurrence of the extension text, not only the end:
                    // "left.png" becomes "left", and "a.png.png" becomes "a".
                    string filenameWithoutExtension = index.FileName.Replace(extension, string.Empty);
                    // Message types without a case below add nothing and raise no error.
                    switch (index.MessageType)
                    {
                        case VsxMessageType.IMAGE:
                            Bitmap image = new Bitmap(entryStream);
                            container.AddMessage(filenameWithoutExtension,new VsxImageMessage(packageId, true)
                            {
                                Image = image
                            });
                            break;
                        case VsxMessageType.IMAGE_DATA_REGION:
                            Bitmap imageDataRegion = new Bitmap(entryStream);
                            container.AddMessage(filenameWithoutExtension,new VsxImageDataRegionMessage(packageId, true)
                            {
                                Image = imageDataRegion
                            });
                            break;
                        case VsxMessageType.IMAGE_DATA2:
                            // Extensions are matched case-sensitively; any other extension adds
                            // nothing. A PGM file whose header is not P5 makes the reader return
                            // null.
                            switch (extension)
                            {
                                case ".bmp":
                                case ".jpg":
                                case ".jpeg":
                                case ".png":
                                    container.AddMessage(filenameWithoutExtension, ReadDefaultToImageData2(entryStream, packageId));
                                    break;
                                case ".pgm":
                                    container.AddMessage(filenameWithoutExtension, ReadPgmToImageData2(entryStream, packageId));
                                    break;
                                case ".bin":
                                    container.AddMessage(filenameWithoutExtension, ReadBinToImageData2(entryStream, packageId));
                                    break;
                            }
                            
                            break;
                        case VsxMessageType.DISPARITY_DESCRIPTOR:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxDisparityDescriptorMessage>(value));
                            }
                            break;
                        case VsxMessageType.CAPTURE_INFORMATION:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxCaptureInformationMessage>(value));
                            }
                            break;
                        case VsxMessageType.DISPARITY_DESCRIPTOR2:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxDisparityDescriptor2Message>(value));
                            }
                            break;
                        case VsxMessageType.TRANSFORMATION_DESCRIPTOR:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxTransformationMessage>(value));
                            }
                            break;
                        case VsxMessageType.OLR_MODBUS_DATA:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxOlr2ModbusDataMessage>(value));
                            }
                            break;
                        case VsxMessageType.OLR_CAPTURE_INFORMATION:
                            using (StreamReader reader = new StreamReader(entryStream))
                            {
                                string value = reader.ReadToEnd();
                                container.AddMessage(filenameWithoutExtension,ReadSingleJson<VsxOlr2CaptureInformationMessage>(value));
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from the lazy index enumeration or a bad image,
                // discards the partly filled container.
                return (false, null, new Error
                {
                    Id = ErrorId.VsxDriverError,
                    Message = ex.Message ?? ""
                });
            }
            return (true, container, new Error());
        }

        /// @brief Reads JSON lists from a TextReader (e.g., file).
        /// @param[in] reader Where the input comes from (e.g., StreamReader).
        /// @param[in] settings Optional settings for reading the JSON.
        /// @returns It returns an IEnumerable type that contains the data of the entry.
        ///
        private static IEnumerable<T> ReadJsonList<T>(TextReader reader, JsonSerializerSettings settings = null)
        {
            using JsonTextReader jsonReader = new JsonTextReader(reader) {SupportMultipleContent = true};
            // Null settings give a serializer with default settings.
            JsonSerializer serializer = JsonSerializer.CreateDefault(settings);

            // With SupportMultipleContent, the text may hold several top-level JSON values in a
            // row. Each Read moves to the start of the next value, and Deserialize consumes that
            // value. Comment tokens between values are skipped.
            while (jsonReader.Read())
            {
                if (jsonReader.TokenType != JsonToken.Comment)
                {
                    yield return serializer.Deserialize<T>(jsonReader);
                }
            }
        }
        
        
        /// @brief Reads a single JSON object.
        /// @param[in] text JSON text to be read.
        /// @returns It returns the object described by the JSON
        private static T ReadSingleJson<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }

        private static VsxImageData2Message ReadDefaultToImageData2(Stream stream, ushort packageId)
        {
            // Any format GDI+ can decode is accepted and re-encoded below as a BMP file, header
            // included. AxisMax is not set here.
            Bitmap bitmap = new Bitmap(stream);

            VsxImageData2Message message = new VsxImageData2Message
            (packageId, false);

            using MemoryStream ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            message.Width = bitmap.Width;
            message.Height = bitmap.Height;
            // ImageData gets its own copy of the encoded BMP bytes, whose length includes the file
            // headers.
            message.ImageData = new byte[ms.ToArray().Length];
            Array.Copy(ms.ToArray(), message.ImageData, message.ImageData.Length);

            return message;
        }

        private static VsxImageData2Message ReadBinToImageData2(Stream stream, ushort packageId)
        {
            VsxImageData2Message message = new VsxImageData2Message
                (packageId, false);

            using BinaryReader br = new BinaryReader(stream);
            const int bytesToRead = 4096;
            byte[] buffer = new byte[bytesToRead];
            int read;
            using MemoryStream ms = new MemoryStream();
            // Copies the whole stream in 4096-byte chunks; the bytes are stored raw, and Width and
            // Height stay unset.
            while ((read = br.Read(buffer, 0, buffer.Length)) != 0)
            {
                ms.Write(buffer, 0, read);
            }
            message.ImageData = new byte[ms.ToArray().Length];
            Array.Copy(ms.ToArray(), message.ImageData, message.ImageData.Length);


            return message;
        }

        private static VsxImageData2Message ReadPgmToImageData2(Stream stream, ushort packageId)
        {
            VsxImageData2Message message = new VsxImageData2Message
                (packageId, false);
            using BinaryReader br = new BinaryReader(stream);

            // Each header field is read as its own non-comment line: the magic number, then width
            // and height separated by one space, then the maximum value. Header values split
            // differently fail to parse, and int.Parse errors propagate to the caller's catch.
            if (NextNonCommentLine(br) != "P5")
            {
                return null;
            }
                    
            string[] strDim = NextNonCommentLine(br).Split(' ');
            int x = int.Parse(strDim[0]);
            int y = int.Parse(strDim[1]);
            int maxValue = int.Parse(NextNonCommentLine(br));
            // A maximum value above 255 means two bytes per sample: 640x480 with maximum 1023
            // needs 614400 bytes, and with maximum 255 it needs 307200.
            int bytesPerPixel = maxValue > 255 ? 2 : 1;
            // The product is computed as long so that large sizes cannot overflow int: 50000x50000
            // at two bytes is 5e9, which exceeds Array.MaxLength and throws.
            if (x < 0 || y < 0 || (long)x * y * bytesPerPixel > Array.MaxLength)
            {
                throw new InvalidDataException("Invalid PGM image dimensions.");
            }

            int length = x * y * bytesPerPixel;
            using MemoryStream pixels = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (pixels.Length < length)
            {
                // Math.Min stops reading at the end of the pixel data, so trailing bytes in the
                // entry are ignored; a stream that ends early throws EndOfStreamException.
                int read = br.Read(buffer, 0, (int)Math.Min(buffer.Length, length - pixels.Length));
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                pixels.Write(buffer, 0, read);
            }
            message.ImageData = pixels.ToArray();

            message.Width = x;
            message.Height = y;
            message.AxisMax = maxValue;
            return message;
        }

        private static string NextNonCommentLine(BinaryReader br)
        {
            string str = NextAnyLine(br);
            // Skips lines that start with '#' and lines that are empty after trimming.
            while (str.StartsWith("#") || str == "")
            {
                str = NextAnyLine(br);
            }
            return str;
        }

        private static string NextAnyLine(BinaryReader br)
        {
            string str = "";

            byte b = 0;
            // Reads one byte at a time up to and including '\n' and casts each byte straight to a
            // char. ReadByte throws at end of stream if no newline comes. Trim then drops the
            // newline, any '\r' and surrounding spaces.
            while (b != '\n')
            {
                b = br.ReadByte();
                char ch = (char)b;
                str += ch;
            }

            return str.Trim();
        }
    }
}
