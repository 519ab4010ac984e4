using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace JalnoBex.Pdf;

/// <summary>
/// Thrown when pdfium cannot open or render the document.
/// </summary>
public sealed class PdfRejectedException : Exception
{
    public PdfRejectedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A rendered page held in zeroed native memory, 4 bytes per pixel in BGRA order.
/// </summary>
public sealed class PixelBuffer : IDisposable
{
    private unsafe byte* _pixels;

    private unsafe PixelBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        // Four bytes per pixel; checked so a huge width throws instead of wrapping to a small
        // stride.
        Stride = checked(width * 4);
        // Computed as long, since stride times height can exceed int range for large pages at high
        // dpi.
        Length = (long)Stride * height;
        _pixels = (byte*)NativeMemory.AllocZeroed((nuint)Length);
        // Tells the GC about the native block so large pages trigger collections; Free removes the
        // same amount.
        GC.AddMemoryPressure(Length);
    }

    public static PixelBuffer Create(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        return new PixelBuffer(width, height);
    }

    // Frees the native memory if Dispose is never called.
    ~PixelBuffer() => Free();

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public long Length { get; }
    public Size Size => new(Width, Height);
    /// <summary>The draw target's scan0 — pass straight to a FPDFBitmap_CreateEx-style wrap.</summary>
    public unsafe IntPtr Scan0
    {
        get
        {
            ObjectDisposedException.ThrowIf(_pixels == null, this);
            return (IntPtr)_pixels;
        }
    }
    public unsafe Span<byte> AsSpan()
    {
        ObjectDisposedException.ThrowIf(_pixels == null, this);
        // Spans are int-sized, so a buffer over 2 GB throws here rather than yielding a truncated
        // span.
        return new Span<byte>((void*)_pixels, checked((int)Length));
    }

    public Color GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        // For example, x = 2, y = 1 on a 10-pixel-wide buffer reads bytes 48 to 51.
        var p = AsSpan().Slice(y * Stride + x * 4, 4);
        // Bytes are stored B, G, R, A, so they are reversed into ARGB order.
        return Color.FromArgb(p[3], p[2], p[1], p[0]);
    }

    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    private unsafe void Free()
    {
        // The pointer is cleared before freeing, so a second Dispose or the finalizer returns
        // early instead of freeing twice.
        var pixels = _pixels;
        if (pixels == null) return;
        _pixels = null;
        NativeMemory.Free(pixels);
        GC.RemoveMemoryPressure(Length);
    }
}

/// <summary>
/// Wraps the drawn buffer for GDI. `Bitmap` is Windows-only in .NET, so this lives
/// apart from the portable renderer.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PixelBufferGdi
{
    // Points at the same pixels, no copy.
    public static Bitmap AsBitmap(this PixelBuffer buffer) =>
        new(buffer.Width, buffer.Height, buffer.Stride,
            PixelFormat.Format32bppPArgb, buffer.Scan0);
}
