namespace App.Watermark;

/// <summary>
/// One validated member of a .cprint container.
/// </summary>
/// <param name="Name">The member path inside the ZIP.</param>
/// <param name="Method">Zero for stored entries, 8 for deflate.</param>
/// <param name="CompressedSize">Size of the member data in the file.</param>
/// <param name="Size">Size after decompression, as declared in the directory.</param>
/// <param name="DataOffset">Position of the member data inside the file bytes.</param>
public sealed record ArchiveEntry(string Name, int Method, long CompressedSize, long Size, long DataOffset);
