using QRCoder;

namespace ServiceLib.Common;

/// <summary>QR codes for links shown to the user (PNG bytes).</summary>
public static class QRCodeUtils
{
    public static byte[] GenQRCode(string text, int pixelsPerModule = 8)
    {
        using var data = new QRCodeGenerator().CreateQrCode(text ?? string.Empty, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
