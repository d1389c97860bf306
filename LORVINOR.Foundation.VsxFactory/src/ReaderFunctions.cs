/*
 * Turns a file into a Vsx message: a plain path is decoded as one image, while a path ending in
 * ".zip" is read as an archive whose Index.json lists entries, each of which is decoded by message
 * type and extension and added to a dynamic container under its name without extension. Results
 * come back as a (success, message, Error) tuple, with exceptions caught and turned into
 * FileOperationFailure errors. PGM entries are parsed by reading header lines byte by byte through
 * the line helpers, then copying the raw samples.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Types;
using Bitmap = System.Drawing.Bitmap;

namespace LORVINOR.Foundation.VsxFactory
{
    internal class ReaderFunctions
    {
        /// <summary>
        /// The ".zip" test is case-sensitive, so "DATA.ZIP" goes down the image path and is handed
        /// to Bitmap. On success the Error is a default-constructed instance.
        /// </summary>
        internal static (bool, IVsxMessage, Error) LoadData(string filename)
        {
            if (filename.EndsWith(".zip"))
            {
                return LoadDynamicContainerMessage(filename);
            }
            try
            {
                var bitmap = new Bitmap(filename);
                return (true, new VsxImageMessage(bitmap), new Error());
            }
            catch (Exception exception)
            {
                return (false, null, new Error
                                     {
                                         Id = ErrorId.FileOperationFailure,
                                         Message = "Error loading image file: " + exception.Message
                                     });
            }
        }

        /// <summary>
        /// Any failure returns a null message, so entries already added to the container are
        /// dropped along with it.
        /// </summary>
        private static (bool, IVsxMessage, Error err) LoadDynamicContainerMessage(string zipFilename)
        {
            var msg = new VsxDynamicContainerMessage();
            try
            {
                // The archive stays open until the method returns, including through the early
                // returns below.
                using var zip = ZipFile.OpenRead(zipFilename);
                var index = zip.GetEntry("Index.json");
                if (index == null)
                {
                    return (false, null, new Error
                                         {
                                             Id = ErrorId.FileOperationFailure,
                                             Message = "No Index.json file found."
                                         });
                }

                IEnumerable<MessageSerializerFormat> messages;
                using (var rdr = new StreamReader(index.Open()))
                {
                    // The index is first read fully into a string, so parsing does not depend on
                    // the entry stream. ReadJsonList yields lazily, so deserialization actually
                    // happens during the foreach below, still inside the try.
                    messages = ReadJsonList<MessageSerializerFormat>(new StringReader(rdr.ReadToEnd()));
                }
                
                foreach (var message in messages)
                {
                    // Each listed file must exist in the archive, generic ones included; the first
                    // missing name aborts the whole load.
                    var entry = zip.GetEntry(message.FileName);
                    if (entry == null)
                    {
                        return (false, null, new Error
                                             {
                                                 Id = ErrorId.FileOperationFailure,
                                                 Message = $"File {message.FileName} not found in zip file."
                                             });
                    }

                    // Generic entries are only checked for existence and are not decoded or added.
                    if (!message.Generic)
                    {
                        // The entry stream is disposed at the end of this block, after the
                        // matching case has consumed it.
                        using var stream = entry.Open();
                        var ext = Path.GetExtension(message.FileName);
                        // Every occurrence of the extension text is removed, e.g. "left.png" gives
                        // the object name "left".
                        var objectName = message.FileName.Replace(ext, string.Empty);
                        // Message types not listed here are skipped without an error.
                        switch (message.MessageType)
                        {
                            case VsxMessageType.Image:
                                var img = new Bitmap(stream);
                                msg.AddMessage(objectName, new VsxImageMessage(img));
                                break;
                            case VsxMessageType.ImageDataRegion:
                                var idr = new Bitmap(stream);
                                msg.AddMessage(objectName, new VsxImageDataRegionMessage(idr));
                                break;
                            case VsxMessageType.ImageData2:
                                // Extensions are matched case-sensitively; any other extension,
                                // such as ".PNG", adds nothing for this entry.
                                switch (ext)
                                {
                                    case ".bmp":
                                    case ".jpg":
                                    case ".jpeg":
                                    case ".png":
                                        msg.AddMessage(objectName, WriteDefaultToImageData2(stream));
                                        break;
                                    case ".pgm":
                                        msg.AddMessage(objectName, WritePgmToImageData2(stream));
                                        break;
                                    case ".bin":
                                        msg.AddMessage(objectName, WriteBinToImageData2(stream));
                                        break;
                                }
                                break;
                            // The JSON-backed types below each read the whole entry as text and
                            // deserialize one object with default settings.
                            case VsxMessageType.DisparityDescriptor:
                                using (var rdr = new StreamReader(stream))
                                {
                                    var text = rdr.ReadToEnd();
                                    msg.AddMessage(objectName, ReadSingleJson<VsxDisparityDescriptorMessage>(text));
                                }
                                break;
                            case VsxMessageType.CaptureInformation:
                                using (var rdr = new StreamReader(stream))
                                {
                                    var text = rdr.ReadToEnd();
                                    msg.AddMessage(objectName, ReadSingleJson<VsxCaptureInformationMessage>(text));
                                }
                                break;
                            case VsxMessageType.DisparityDescriptor2:
                                using (var rdr = new StreamReader(stream))
                                {
                                    var text = rdr.ReadToEnd();
                                    msg.AddMessage(objectName, ReadSingleJson<VsxDisparityDescriptor2Message>(text));
                                }
                                break;
                            case VsxMessageType.Transformation:
                                using (var rdr = new StreamReader(stream))
                                {
                                    var text = rdr.ReadToEnd();
                                    msg.AddMessage(objectName, ReadSingleJson<VsxTransformationMessage>(text));
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A null exception message is replaced with an empty string.
                return (false, null, new Error
                                     {
                                         Id = ErrorId.FileOperationFailure,
                                         Message = exception.Message ?? ""
                                     });
            }

            return (true, msg, new Error());
        }

        /// <summary>
        /// With SupportMultipleContent the text may hold several top-level JSON values one after
        /// another. Each Read moves to the next value's first token, and Deserialize then consumes
        /// that whole value. For example, two concatenated objects
        /// {"FileName":"a.png"}{"FileName":"b.json"} yield two items, and top-level comments are
        /// skipped.
        /// </summary>
        private static IEnumerable<T> ReadJsonList<T>(TextReader reader, JsonSerializerSettings settings = null)
        {
            using (var jsonReader = new JsonTextReader(reader) { SupportMultipleContent = true })
            {
                var serializer = JsonSerializer.CreateDefault(settings);
                while (jsonReader.Read())
                    if (jsonReader.TokenType != JsonToken.Comment)
                        yield return serializer.Deserialize<T>(jsonReader);
            }
        }

        private static T ReadSingleJson<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Decodes any format Bitmap accepts and re-encodes it as BMP, so ImageData holds the
        /// complete BMP file bytes, header included, rather than bare pixels. Width and Height come
        /// from the decoded bitmap.
        /// </summary>
        private static VsxImageData2Message WriteDefaultToImageData2(Stream stream)
        {
            var bitmap = new Bitmap(stream);
            var result = new VsxImageData2Message(false);
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Bmp);
                result.Width = bitmap.Width;
                result.Height = bitmap.Height;
                result.ImageData = new byte[ms.ToArray().Length];
                Array.Copy(ms.ToArray(), result.ImageData, result.ImageData.Length);
            }
            return result;
        }

        /// <summary>
        /// Copies the entry's bytes unchanged into ImageData in 4096-byte chunks. Width, Height and
        /// AxisMax are not set, because the format carries no header to read them from.
        /// </summary>
        private static VsxImageData2Message WriteBinToImageData2(Stream stream)
        {
            var result = new VsxImageData2Message(false);
            using (var br = new BinaryReader(stream))
            {
                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[4096]; //4k
                    int count;
                    while ((count = br.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        ms.Write(buffer, 0, count);
                    }
                    result.ImageData = new byte[ms.ToArray().Length];
                    Array.Copy(ms.ToArray(), result.ImageData, result.ImageData.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts only binary PGM ("P5"); any other magic line returns null, and that null is what
        /// the caller adds to the container. The header must give the magic, the "width height"
        /// pair and the maximum value on separate lines, with the pair split on single spaces. For
        /// example, "P5\n640 480\n65535\n" allocates 640*480*2 = 614400 bytes, whereas a maximum of
        /// 255 allocates 307200 bytes. Samples are copied in stored order with no byte reordering.
        /// </summary>
        private static VsxImageData2Message WritePgmToImageData2(Stream stream)
        {
            var result = new VsxImageData2Message(false);
            using (var br = new BinaryReader(stream))
            {
                var pgm = NextNonCommentLine(br);
                if (pgm != "P5")
                {
                    return null;
                }
                // A malformed width or height line makes int.Parse throw, and the caller reports
                // that as an error.
                var cols = NextNonCommentLine(br).Split(' ');
                var width = int.Parse(cols[0]);
                var height = int.Parse(cols[1]);
                var axisMax = int.Parse(NextNonCommentLine(br));
                result.ImageData = new byte[width * height * (axisMax > 255 ? 2 : 1)];
                // Reads width*height samples, two bytes each when the maximum value exceeds 255;
                // running out of data throws EndOfStreamException, which becomes an error result.
                for (var y = 0; y < result.ImageData.Length; y++)
                {
                    result.ImageData[y] = br.ReadByte();
                }

                result.Width = width;
                result.Height = height;
                result.AxisMax = axisMax;
            }

            return result;
        }

        /// <summary>
        /// Skips blank lines and lines starting with "#" until a content line appears. Reaching the
        /// end of the stream first throws EndOfStreamException.
        /// </summary>
        private static string NextNonCommentLine(BinaryReader br)
        {
            var next = NextAnyLine(br);
            while (next.StartsWith("#") || next == "")
                next = NextAnyLine(br);
            return next;
        }

        /// <summary>
        /// Collects bytes up to and including '\n', turning each byte into one char. Trim then
        /// strips the newline, a preceding '\r' and any surrounding spaces, so "640 480\r\n"
        /// becomes "640 480".
        /// </summary>
        private static string NextAnyLine(BinaryReader br)
        {
            var resultString = "";
            var read = (byte) 0;
            while (read != '\n')
            {
                read = br.ReadByte();
                resultString += ((char) read).ToString();
            }

            return resultString.Trim();
        }
    }
}
