/*
 * Renders text as a QR code image for WPF. QRCoder builds the matrix, System.Drawing draws it, and
 * the bitmap goes through PNG into a frozen BitmapImage. The light modules use the application's
 * Primary brush colour when it is available.
 */
using QRCoder;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;

namespace Plugin.App.Helpers
{
    public static class QrCodeHelper
    {
        public static BitmapImage GenerateQrCode(string text)
        {
            // Uses error correction level Q. GetGraphic draws 20 pixels per module with black dark
            // modules, and passing false as the last argument leaves out the quiet-zone border.
            using (var qrGenerator = new QRCodeGenerator())
            using (var qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
            using (var qrCode = new QRCode(qrCodeData))
            using (var bitmap = qrCode.GetGraphic(20, Color.Black, GetLightColorOrDefault(), false))
            {
                return ConvertBitmapToBitmapImage(bitmap);
            }
        }
        private static BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            using (var memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Png);
                // Save leaves the stream positioned at its end, so without this rewind the decoder
                // would read nothing.
                memoryStream.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // важно: делает доступным из другого потока
                return bitmapImage;
            }
        }
        private static System.Drawing.Color GetLightColorOrDefault()
        {
            try
            {
                if (System.Windows.Application.Current?.Resources["Primary"] is SolidColorBrush brush)
                {
                    var c = brush.Color;
                    return Color.FromArgb(c.A, c.R, c.G, c.B);
                }
            }
            catch (Exception) { }

            return Color.White;
        }
    }
}
