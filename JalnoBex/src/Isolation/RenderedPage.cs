namespace JalnoBex.Isolation;

using System;

/// <summary>
/// One rasterized page: its size and the memory that holds its pixels.
/// </summary>
/// <remarks>
/// Disposing it disposes whatever owns the pixel memory; do not touch <see cref="Pixels"/> after.
/// </remarks>
internal sealed class RenderedPage : IDisposable
{
    /// <summary>
    /// Set once by the constructor and never replaced, so every Dispose reaches the same owner;
    /// disposing more than once repeats whatever that owner does on a second Dispose.
    /// </summary>
    private IDisposable _owner;

    /// <param name="owner">Whatever frees the memory behind <paramref name="pixels"/>.</param>
    public RenderedPage(int width, int height, int stride, nint pixels, IDisposable owner)
    {
        _owner = owner;
        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
    }

    /// <summary>Page width in pixels.</summary>
    public int Width { get; }

    /// <summary>Page height in pixels.</summary>
    public int Height { get; }

    /// <summary>Bytes per row.</summary>
    public int Stride { get; }

    /// <summary>The memory containing the pixels.</summary>
    public nint Pixels { get; }

    /// <summary>
    /// Only the owner is released; Width, Height, Stride and the Pixels address keep their values,
    /// but the memory behind Pixels must not be read afterwards.
    /// </summary>
    public void Dispose() => _owner.Dispose();
}
