/*
 * Demosaics a raw single-channel Bayer image into a 24-bit RGB bitmap, and can also scale the
 * colour channels of the result. CalculateBayerImage reads the bytes of an existing bitmap through
 * ImageToByteArray, removes the row padding and passes the packed samples to CreateBayerImage.
 * CreateBayerImage and CreateColorWeightedBayerImage both walk the image in two-by-two blocks
 * through InterpolateBayerPixelBlock. They then fill the outer one-pixel frame with
 * emulateBayerPixelBorder. The weighted variant then rescales every pixel in place through
 * WeightBayerPixel, and all output is written with GetPixel and SetPixel on a new bitmap while the
 * sample array is only read.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LORVINOR.Types
{
    public class ImageFormats
    {
        /// <summary>
        /// Returns the original bitmap unchanged when any step throws, so the result alone does not
        /// show whether a conversion happened.
        /// </summary>
        public static Bitmap CalculateBayerImage(Bitmap originalBitmap)
        {
            byte[] imageData = ImageToByteArray(originalBitmap);
            try
            {
                // The locked buffer holds Stride bytes per row, so dividing its length by the
                // height gives back the stride.
                int stride = imageData.Length / originalBitmap.Height;
                // Only the first Width bytes of each row are kept, which treats the source as one
                // byte per pixel and drops the padding. With width 10, stride 12 and height 4, 48
                // bytes come in and 40 packed bytes go out.
                byte[] packedData = new byte[originalBitmap.Width * originalBitmap.Height];
                for (int row = 0; row < originalBitmap.Height; row++)
                {
                    Array.Copy(imageData, row * stride, packedData, row * originalBitmap.Width, originalBitmap.Width);
                }
                return ImageFormats.CreateBayerImage(packedData, originalBitmap.Width, originalBitmap.Height);
            }
            catch
            {
                // Suppress any exception
            }

            return originalBitmap;
        }


        /// <summary>
        /// Copies the raw pixel buffer into a new array of Stride × Height bytes, in the bitmap's
        /// own pixel format and including any row padding.
        /// </summary>
        public static byte[] ImageToByteArray(Bitmap bmp)
        {
            // Lock the bitmap's bits.
            BitmapData bmpData = bmp.LockBits(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), bmp.Size), ImageLockMode.ReadOnly, bmp.PixelFormat);
            int bmpStride = bmpData.Stride;
            int bmpHeight = bmp.Height;
            int numbytes = bmpStride * bmpHeight;
            byte[] byteBmpData = new byte[numbytes];

            // The finally block unlocks the bits even when the copy throws, so the bitmap is not
            // left locked.
            try
            {
                // Copy the buffer onto the client aread.
                Marshal.Copy(bmpData.Scan0, byteBmpData, 0, numbytes);
            }
            finally
            {
                // Release the bitmap data buffer.
                bmp.UnlockBits(bmpData);
            }
            return byteBmpData;
        }


        public static Bitmap CreateBayerImage(byte[] data, int width, int height)
        {
            return ImageFormats.CreateBayerImage(data, 0, width, height);
        }

        /// <summary>
        /// Samples are read at offset + x + width·y, so width is also the row pitch of the raw data
        /// and offset skips any bytes before the first sample.
        /// </summary>
        public static Bitmap CreateBayerImage(byte[] data, int offset, int width, int height)
        {
            PixelFormat pixelFormat = PixelFormat.Format24bppRgb;
            Bitmap bmpOut = new Bitmap(width, height, pixelFormat);

            // Main loop, process a block of two by two pixel in each run
            for (int y = 1; y < height - 2; y += 2)
            {
                // Blocks start on odd coordinates. For a 6 × 6 image, x and y take the values 1
                // and 3, and the four blocks cover columns and rows 1 to 4. Row 0, row 5, column 0
                // and column 5 stay black until emulateBayerPixelBorder copies into them.
                for (int x = 1; x < width - 1; x += 2)
                {
                    InterpolateBayerPixelBlock(data, offset, bmpOut, width, x, y);
                }
            }

            // Fix border pixel to avoid beeing black
            emulateBayerPixelBorder(bmpOut, width, height);

            return bmpOut;
        }


        public static Bitmap CreateColorWeightedBayerImage(byte[] data, int width, int height, int rWeight, int gWeight, int bWeight)
        {
            return ImageFormats.CreateColorWeightedBayerImage(data, 0, width, height, rWeight, gWeight, bWeight);
        }


        /// <summary>
        /// The demosaic is the same as in CreateBayerImage, and flipRedBlue only swaps the red and
        /// blue outputs during weighting.
        /// </summary>
        public static Bitmap CreateColorWeightedBayerImage(byte[] data, int offset, int width, int height, int rWeight, int gWeight, int bWeight, bool flipRedBlue = false)
        {
            PixelFormat pixelFormat = PixelFormat.Format24bppRgb;
            Bitmap bmpOut = new Bitmap(width, height, pixelFormat);

            // Main loop, process a block of two by two pixel in each run
            for (int y = 1; y < height - 2; y += 2)
            {
                for (int x = 1; x < width - 1; x += 2)
                {
                    InterpolateBayerPixelBlock(data, offset, bmpOut, width, x, y);
                }
            }

            // Fix border pixel to avoid beeing black
            emulateBayerPixelBorder(bmpOut, width, height);

            // Color weighting
            WeightBayerPixel(bmpOut, rWeight, gWeight, bWeight, flipRedBlue); // inplace conversion

            return bmpOut;
        }


        /// <summary>
        /// Copies each border pixel from its inner neighbour. The edge rows and columns are filled
        /// first and the corners last, each corner from its already filled horizontal neighbour in
        /// row 0 or row height-1. Reversing that order would copy black pixels into the corners.
        /// </summary>
        private static void emulateBayerPixelBorder(Bitmap imageOut, int width, int height)
        {
            // Upper and lower border
            for (int x = 1; x < width-1; x++)
            {
                imageOut.SetPixel(x, 0, imageOut.GetPixel(x, 1));
                imageOut.SetPixel(x, height-1, imageOut.GetPixel(x, height - 2));
            }
            // left and right border
            for (int y = 1; y < height - 1; y++)
            {
                imageOut.SetPixel(0, y, imageOut.GetPixel(1, y));
                imageOut.SetPixel(width-1, y, imageOut.GetPixel(width - 2, y));
            }
            // corner pixel
            imageOut.SetPixel(0, 0, imageOut.GetPixel(1, 0));
            imageOut.SetPixel(width-1, 0, imageOut.GetPixel(width - 2, 0));
            imageOut.SetPixel(0, height-1, imageOut.GetPixel(1, height - 1));
            imageOut.SetPixel(width-1, height-1, imageOut.GetPixel(width - 2, height - 1));
        }


        /// <summary>
        /// Scales each channel by weight / 256, so 256 leaves a channel unchanged and 128 halves
        /// it: R = 200 with weight 128 gives 100. In an unchecked context the byte cast keeps only
        /// the low eight bits, so weight 512 turns 200 into 400 and then into 144.
        /// </summary>
        private static void WeightBayerPixel(Bitmap imageOut, int rWeight, int gWeight, int bWeight, bool flipRedBlue)
        {
            for (int x = 0; x < imageOut.Width; x++)
            {
                for (int y = 0; y < imageOut.Height; y++)
                {
                    Color color = imageOut.GetPixel(x, y);
                    if (flipRedBlue)
                    {
                        // The red output takes the weighted blue channel and the blue output takes
                        // the weighted red one; alpha is always 255.
                        Color newColor = Color.FromArgb((byte)((color.B * bWeight) / 256), (byte)((color.G * gWeight) / 256), (byte)((color.R * rWeight) / 256));
                        imageOut.SetPixel(x, y, newColor);
                    }
                    else
                    {
                        Color newColor = Color.FromArgb((byte)((color.R * rWeight) / 256), (byte)((color.G * gWeight) / 256), (byte)((color.B * bWeight) / 256));
                        imageOut.SetPixel(x, y, newColor);
                    }
                }
            }
        }


        // See: http://www.ibaicv.cat/AnalisiImatges/pdf/Chap07.pdf
        private static void InterpolateBayerPixelBlock(byte[] imageIn, int offset, Bitmap imageOut, int pitch, int xPos, int yPos)
        {
            // Treats (xPos, yPos) as a red sample, (xPos+1, yPos) and (xPos, yPos+1) as green, and
            // (xPos+1, yPos+1) as blue. Each missing colour is the mean of the nearest samples of
            // that colour, so here green averages the four direct neighbours and blue the four
            // diagonals.
            byte red = imageIn[offset + xPos + pitch * yPos];
            // The sums are int, so four samples of 255 total 1020 and divide back to 255 without
            // overflowing the byte.
            byte green = (byte)((imageIn[offset + xPos + pitch*(yPos-1)] + imageIn[offset + xPos-1 + pitch*yPos] + imageIn[offset + xPos+1 + pitch*yPos] + imageIn[offset + xPos + pitch * (yPos + 1)]) / 4);
            byte blue = (byte)((imageIn[offset + xPos - 1 + pitch * (yPos - 1)] + imageIn[offset + xPos + 1 + pitch * (yPos - 1)] + imageIn[offset + xPos - 1 + pitch * (yPos+1)] + imageIn[offset + xPos + 1 + pitch * (yPos + 1)]) / 4);
            imageOut.SetPixel(xPos, yPos, Color.FromArgb(red, green, blue));

            // Green site in the red row: red comes from the left and right neighbours, blue from
            // above and below.
            red = (byte)((imageIn[offset + xPos + 0 + pitch * yPos] + imageIn[offset + xPos + 2 + pitch * yPos]) / 2);
            green = imageIn[offset + xPos + 1 + pitch * yPos];
            blue = (byte)((imageIn[offset + xPos + 1 + pitch * (yPos-1)] + imageIn[offset + xPos + 1 + pitch * (yPos+1)]) / 2);
            imageOut.SetPixel(xPos + 1, yPos, Color.FromArgb(red, green, blue));

            // Green site in the blue row: red comes from above and below, blue from left and
            // right.
            red = (byte)((imageIn[offset + xPos + pitch * yPos] + imageIn[offset + xPos + pitch * (yPos+2)]) / 2);
            green = imageIn[offset + xPos + pitch * (yPos + 1)];
            blue = (byte)((imageIn[offset + xPos - 1 + pitch * (yPos + 1)] + imageIn[offset + xPos + 1 + pitch * (yPos + 1)]) / 2);
            imageOut.SetPixel(xPos, yPos + 1, Color.FromArgb(red, green, blue));


            // Blue site: red comes from the four diagonals, green from the four direct neighbours.
            red = (byte)((imageIn[offset + xPos + pitch * yPos] + imageIn[offset + xPos + 2 + pitch * yPos] + imageIn[offset + xPos + pitch * (yPos+2)] + imageIn[offset + xPos + 2 + pitch * (yPos+2)]) / 4);
            green = (byte)((imageIn[offset + xPos + 1 + pitch * yPos] + imageIn[offset + xPos + pitch * (yPos + 1)] + imageIn[offset + xPos + 2 + pitch * (yPos+1)] + imageIn[offset + xPos + 1 + pitch * (yPos+2)]) / 4);
            blue = imageIn[offset + xPos + 1 + pitch * (yPos + 1)];

            imageOut.SetPixel(xPos + 1, yPos + 1, Color.FromArgb(red, green, blue));
        }

    }
}
