namespace JalnoBex.Client.Core;

/// <summary>A file's size and last write time; two equal stamps count as the same contents.</summary>
public readonly record struct FileStamp(long Length, DateTime TimeUtc);
