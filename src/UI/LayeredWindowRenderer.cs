/*
 * Pushes a 32-bit ARGB bitmap onto a layered window with per-pixel alpha. The bitmap is turned
 * into a GDI bitmap and selected into a memory DC compatible with the screen DC, and
 * UpdateLayeredWindow copies it to the window. The finally block releases every GDI handle in
 * reverse order of acquisition, even when a step throws.
 */
using System.Drawing;
using System.Drawing.Imaging;
using NetMo.Native;

namespace NetMo.UI;

internal static class LayeredWindowRenderer
{
    public static void Present(IntPtr hwnd, Bitmap bitmap)
    {
        var screenDc = NativeMethods.GetDC(IntPtr.Zero);
        var memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
        var hBitmap = IntPtr.Zero;
        var oldBitmap = IntPtr.Zero;

        try
        {
            hBitmap = bitmap.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
            oldBitmap = NativeMethods.SelectObject(memoryDc, hBitmap);

            var size = new NativeMethods.SIZE { cx = bitmap.Width, cy = bitmap.Height };
            var source = new NativeMethods.POINT { X = 0, Y = 0 };
            var blend = new NativeMethods.BLENDFUNCTION
            {
                BlendOp = NativeMethods.AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = NativeMethods.AC_SRC_ALPHA
            };

            // A null destination point keeps the window where it is, and ULW_ALPHA together with
            // AC_SRC_ALPHA makes the bitmap's own alpha channel decide transparency.
            NativeMethods.UpdateLayeredWindow(
                hwnd,
                screenDc,
                IntPtr.Zero,
                ref size,
                memoryDc,
                ref source,
                0,
                ref blend,
                NativeMethods.ULW_ALPHA);
        }
        finally
        {
            // The original bitmap is put back before DeleteObject, because GDI cannot delete a
            // bitmap that is still selected into a DC.
            if (oldBitmap != IntPtr.Zero)
            {
                NativeMethods.SelectObject(memoryDc, oldBitmap);
            }

            if (hBitmap != IntPtr.Zero)
            {
                NativeMethods.DeleteObject(hBitmap);
            }

            NativeMethods.DeleteDC(memoryDc);
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    public static Bitmap CreateTransparentBitmap(int width, int height)
    {
        return new Bitmap(width, height, PixelFormat.Format32bppArgb);
    }
}
