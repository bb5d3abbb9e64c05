/*
 * Draws a QR code for the pairing link as a frozen WPF image, through QRCoder's PNG writer.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace AirTouch.App;

public static class QrRenderer
{
    /// <summary>
    /// Encodes text (error correction M) at pixelsPerModule pixels per module; the image is frozen
    /// so any thread may use it.
    /// </summary>
    public static BitmapImage RenderToBitmapImage(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule);

        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
