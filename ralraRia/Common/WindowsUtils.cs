/*
 * These are small helpers for the views. The clipboard wrappers log failures instead of throwing,
 * and the dialog wrappers return the dialog result together with the chosen name. The screen
 * scanner copies the screen area into a GDI bitmap and turns it into a Bgr32 pixel buffer for
 * ZXing to decode, restricted to QR codes. Every GDI handle it takes is released in a finally
 * block, whether or not a code is found.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ralraRia.Common;

/// <summary>The clipboard for the views.</summary>
public static class WindowsUtils
{
    public static string? GetClipboardData()
    {
        try
        {
            // Null when the clipboard holds no text or cannot be read.
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("GetClipboardData", ex);
            return null;
        }
    }

    public static void SetClipboardData(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SetClipboardData", ex);
        }
    }
}

/// <summary>File dialogs for the views.</summary>
public static class UI
{
    public static bool? SaveFileDialog(out string fileName, string filter)
    {
        // The suggested name is backup_ followed by the local time to the second, as fourteen
        // digits.
        var dialog = new SaveFileDialog { Filter = filter, FileName = $"backup_{DateTime.Now:yyyyMMddHHmmss}" };
        var result = dialog.ShowDialog();
        // fileName is set even when the dialog is cancelled, so callers should check that the
        // result is true first.
        fileName = dialog.FileName;
        return result;
    }

    public static bool? OpenFileDialog(out string fileName, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        var result = dialog.ShowDialog();
        fileName = dialog.FileName;
        return result;
    }
}

/// <summary>Reads a QR code off the screens (virtual desktop capture through GDI, ZXing decode).</summary>
public static class QrScreenScanner
{
    public static string? ScanScreens()
    {
        // x and y give the source origin of the capture, and w and h give its size; all four feed
        // both the bitmap size and the BitBlt offset.
        int x = GetSystemMetrics(76), y = GetSystemMetrics(77), w = GetSystemMetrics(78), h = GetSystemMetrics(79);
        var screenDc = GetDC(IntPtr.Zero);
        var memDc = CreateCompatibleDC(screenDc);
        var bmp = CreateCompatibleBitmap(screenDc, w, h);
        // The previously selected object is kept so it can be selected back before the bitmap is
        // deleted.
        var old = SelectObject(memDc, bmp);
        try
        {
            BitBlt(memDc, 0, 0, w, h, screenDc, x, y, 0x00CC0020);
            // Converting to Bgr32 fixes four bytes per pixel, so the buffer and stride below
            // match. For example, a 1920 by 1080 capture has rows of 7680 bytes and a buffer of
            // 8,294,400 bytes.
            var source = new FormatConvertedBitmap(Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), PixelFormats.Bgr32, null, 0);
            var pixels = new byte[w * h * 4];
            source.CopyPixels(pixels, w * 4, 0);
            // AutoRotate and TryHarder spend more time so that small or turned codes are still
            // found.
            var reader = new ZXing.BarcodeReaderGeneric { AutoRotate = true, Options = { TryHarder = true, PossibleFormats = [ZXing.BarcodeFormat.QR_CODE] } };
            // Null when no QR code is found.
            return reader.Decode(new ZXing.RGBLuminanceSource(pixels, w, h, ZXing.RGBLuminanceSource.BitmapFormat.BGR32))?.Text;
        }
        finally
        {
            // GDI does not delete a bitmap while a DC has it selected, so the old object goes back
            // in first, and the memory DC is deleted while the GetDC handle is released.
            SelectObject(memDc, old);
            DeleteObject(bmp);
            DeleteDC(memDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
}
