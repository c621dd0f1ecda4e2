/*
 * Shrinks an image file to fit within a width-by-height box while keeping its aspect ratio, paints
 * it onto white and saves it as a JPEG at the given quality; any exception from reading, drawing
 * or saving is printed to the console and turned into a false result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Thu nhỏ ảnh sản phẩm cho vừa khung maxWidth x maxHeight (giữ tỉ lệ, không phóng to) và lưu
    /// JPEG với chất lượng quality. Trả về false khi không đọc/ghi được ảnh.
    /// </summary>
    public static class ImageOptimizer
    {
        public static bool OptimizeImage(string sourcePath, string destinationPath, int maxWidth, int maxHeight, long quality)
        {
            try
            {
                using (var source = Image.FromFile(sourcePath))
                {
                    // Takes the smaller of the two scale factors and caps it at 1.0, so small
                    // images are never enlarged: 4000x3000 into 800x800 gives min(0.2, 0.267) =
                    // 0.2, which yields 800x600.
                    double ratio = Math.Min(1.0, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
                    // The cast truncates, and Math.Max keeps each side at least 1 pixel: 5000x10
                    // into 800x800 gives ratio 0.16, so the height is 1.6, truncated to 1.
                    int width = Math.Max(1, (int)(source.Width * ratio));
                    int height = Math.Max(1, (int)(source.Height * ratio));

                    using (var bitmap = new Bitmap(width, height))
                    {
                        using (var g = Graphics.FromImage(bitmap))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // The new bitmap starts transparent and JPEG keeps no alpha, so
                            // clearing to white makes transparent parts of the source come out
                            // white.
                            g.Clear(Color.White);
                            g.DrawImage(source, 0, 0, width, height);
                        }

                        // First throws if no JPEG encoder is installed; the catch below turns that
                        // into false.
                        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using (var parameters = new EncoderParameters(1))
                        {
                            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                            bitmap.Save(destinationPath, jpeg, parameters);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ImageOptimizer] " + ex.Message);
                return false;
            }
        }
    }
}
