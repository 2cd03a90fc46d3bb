using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace PackagerInternal
{
    /// <summary>
    /// Each method opens its file with Image.FromFile and disposes the image before returning,
    /// because GDI+ keeps the file locked while the image is alive.
    /// </summary>
    public class ImageUtility
    {
        /// <summary>
        /// Returns true only for BMP, GIF, PNG or JPEG. GDI+ reports an unreadable or non-image
        /// file as OutOfMemoryException, which maps to false; other exceptions, such as a missing
        /// file, reach the caller.
        /// </summary>
        public static bool IsImageFile(string filePath)
        {
            try
            {
                Image i = Image.FromFile(filePath);
                if (i.RawFormat.Equals(ImageFormat.Bmp) || i.RawFormat.Equals(ImageFormat.Gif) ||
                    i.RawFormat.Equals(ImageFormat.Png) || i.RawFormat.Equals(ImageFormat.Jpeg))
                {
                    i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                    return true;
                }
                else
                {
                    i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                    return false;
                }
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
           
        }

        /// <summary>
        /// Same rules as IsImageFile, but true only for TIFF.
        /// </summary>
        public static bool IsTiffFile(string imageFilePath)
        {
            try
            {
                Image i = Image.FromFile(imageFilePath);
                if (i.RawFormat.Equals(ImageFormat.Tiff))
                {
                    i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                    return true;
                }
                else
                {
                    i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                    return false;
                }
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// True only when property id 338 appears in the image's property list; files that can't be
        /// decoded give false.
        /// </summary>
        public static bool HasAlpha(string imageFilePath)
        {
            try
            {
                int alpha_indexed = 338;
                Image i = Image.FromFile(imageFilePath);
                int[] props = i.PropertyIdList;
                foreach (int prop in props)
                {
                    // indexed color format => alpha
                    if (prop == alpha_indexed)
                    {
                        i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                        return true;
                    }
                }
                i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                return false;
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
           
        }
        /// <summary>
        /// compressionLevel goes to the encoder as the JPEG Quality parameter. Any exception,
        /// including a failed load or save, yields false, and the image is disposed if it had been
        /// loaded.
        /// </summary>
        public static bool ConvertTiffToJpeg(string tiffFilePath, string newJpegFilePath, long compressionLevel)
        {
            Image i = null;
            try
            {
                // The true argument applies the file's embedded color management on load.
                i = Image.FromFile(tiffFilePath, true);
                ImageCodecInfo jpgEncoder = GetEncoderInfo("image/jpeg");

                // Create an Encoder object based on the GUID

                // for the Quality parameter category.
                System.Drawing.Imaging.Encoder myEncoder =
                    System.Drawing.Imaging.Encoder.Quality;

                // Create an EncoderParameters object.
                // An EncoderParameters object has an array of EncoderParameter
                // objects. In this case, there is only one
                // EncoderParameter object in the array.
                EncoderParameters myEncoderParameters = new EncoderParameters(1);

                EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, compressionLevel);

                myEncoderParameters.Param[0] = myEncoderParameter;
                i.Save(newJpegFilePath, jpgEncoder, myEncoderParameters);
                i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                return true;
            }
            catch (Exception)
            {
                if (i != null)
                {
                    i.Dispose();
                }
                return false;
            }
        }


        public static bool ConvertTiffToPng(string tiffFilePath, string newPngFilePath)
        {
            Image i = null;
            try
            {
                i = Image.FromFile(tiffFilePath, true);
                i.Save(newPngFilePath, ImageFormat.Png);
                i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                return true;
            }
            catch (Exception)
            {
                if (i != null)
                {
                    i.Dispose();
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null when no installed encoder matches; the MIME comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
        public static double GetImageWidth(string imageFilePath)
        {
            try
            {
                Image i = Image.FromFile(imageFilePath);
                Console.WriteLine("Height: " + i.Height + ", width: " + i.Width);
                GraphicsUnit unit = GraphicsUnit.Pixel;
                RectangleF r = i.GetBounds(ref unit);
                Console.WriteLine("Inch Height: " + r.Height + ", inch width: " + r.Width);

                // Physical width in inches is pixel width over horizontal DPI, e.g. 1200 px at 300
                // dpi gives 4.0.
                double width = i.Width / i.HorizontalResolution;
                i.Dispose();    // always dispose this, else you'll get an 'Out of memory' exception
                return width;
            }
            catch (OutOfMemoryException)
            {
                // An undecodable file yields a width of 1.0 instead of failing.
                return 1.0;
            }
        }

        
        /// <summary>
        /// Does nothing when no JPEG encoder is installed. The caller still owns img, which is not
        /// disposed here.
        /// </summary>
        public static void saveJpeg(string path, Bitmap img, long quality)
        {
            EncoderParameter qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

            ImageCodecInfo jpegCodec = getEncoderInfo("image/jpeg");

            if (jpegCodec == null)
                return;

            EncoderParameters encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;

            img.Save(path, jpegCodec, encoderParams);
        }

        /// <summary>
        /// Returns the image codec with the given mime type
        /// </summary>
        public static ImageCodecInfo getEncoderInfo(string mimeType)
        {
            // Get image codecs for all image formats
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

            // Find the correct image codec
            for (int i = 0; i < codecs.Length; i++)
                if (codecs[i].MimeType == mimeType)
                    return codecs[i];
            return null;
        }
    }
}
