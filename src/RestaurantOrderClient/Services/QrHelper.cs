using QRCoder;

namespace RestaurantOrderClient.Services;

public static class QrHelper
{
    /// <summary>Render a QR code PNG for the given content, ECC level M.</summary>
    public static byte[] RenderPng(string content, int pixelsPerModule = 12)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        // pixelsPerModule scales the image; at 12, every QR module becomes a 12×12 pixel square.
        return qr.GetGraphic(pixelsPerModule);
    }
}
