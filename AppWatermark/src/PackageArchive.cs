/*
 * Validates a ZIP-format package held entirely in a byte array and later decompresses its members
 * on demand. Open walks the end record, each central directory record and the matching local
 * header, and checks sizes, offsets, names, flags and extra fields against ArchiveLimits before
 * filling the entries dictionary; nothing is inflated there. ReadEntry then uses the offsets and
 * sizes stored in each ArchiveEntry to copy or inflate one member, and refuses output with certain
 * leading bytes. Because the constructor is private, a reader only exists after Open has accepted
 * the whole directory, and both methods read the same file array.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Watermark;

/// <summary>
/// Opens a .cprint container. Every byte it reads comes from the outside world, so the reader
/// checks the directory before it trusts any size, offset or name and never inflates something
/// it has not accepted first.
/// </summary>
public sealed class PackageArchive
{
    /// <summary>The only names a package ever contains.</summary>
    public const string ManifestFileName = "manifest.json";
    public const string SignatureFileName = "signature.json";

    /// <summary>
    /// Accepts documents/1.pdf to documents/9999.pdf with no leading zeros, so each document number has
    /// exactly one spelling.
    /// </summary>
    private static readonly Regex DocumentName = new("^documents/[1-9][0-9]{0,3}\\.pdf$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Prefixes compared against the start of every decompressed member in RejectEmbeddedArchive.
    /// </summary>
    private static readonly byte[] GzipMagic = { 0x1F, 0x8B };
    private static readonly byte[] SevenZipMagic = { 0x37, 0x7A, 0xBC, 0xAF };
    private static readonly byte[] ElfMagic = { 0x7F, 0x45, 0x4C, 0x46 };

    /// <summary>
    /// Ordinal keys, so lookups and the duplicate check match names byte for byte as ReadName
    /// produced them.
    /// </summary>
    private readonly Dictionary<string, ArchiveEntry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// The array is stored as passed, not copied; ReadEntry slices it with the offsets Open checked
    /// against it.
    /// </summary>
    private readonly byte[] file;

    /// <summary>
    /// Private, so Open is the only way to get a reader and every stored entry has passed its
    /// checks.
    /// </summary>
    private PackageArchive(byte[] file) => this.file = file;

    /// <summary>The validated members, in no particular order.</summary>
    public IReadOnlyCollection<ArchiveEntry> Entries => this.entries.Values;

    /// <summary>Whether the container holds that member at all.</summary>
    public bool ContainsEntry(string name) => this.entries.ContainsKey(name);

    /// <summary>The validated member, or <c>null</c> when it is not there.</summary>
    public ArchiveEntry? GetEntry(string name) => this.entries.GetValueOrDefault(name);

    /// <summary>Whether the name is a well-formed package document name.</summary>
    public static bool IsDocumentPath(string name) => DocumentName.IsMatch(name);

    /// <summary>The package name for the document with that number.</summary>
    public static string DocumentPath(int number) => $"documents/{number}.pdf";

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw Corrupt(...) and the
    /// compiler sees the branch end.
    /// </summary>
    private static WatermarkException Corrupt(string detail) =>
        new($"The file is not a valid .cprint container: {detail}", null);

    /// <summary>
    /// Reads the central directory, checks every entry against the limits and the archive
    /// contract, and returns a reader that can inflate them. Nothing is decompressed here; a
    /// ZIP64 archive, an encrypted entry and an entry that decompresses far larger than its
    /// compressed data are rejected outright.
    /// </summary>
    /// <param name="zip">The complete .cprint file.</param>
    /// <param name="limits">Counts and sizes the package may not exceed.</param>
    public static PackageArchive Open(byte[] zip, ArchiveLimits limits)
    {
        // 22 bytes is the fixed size of an end-of-central-directory record with an empty comment,
        // the smallest possible archive tail.
        if (zip.Length < 22)
        {
            throw Corrupt("it is too small to be a ZIP archive.");
        }

        if (zip[0] != 'P' || zip[1] != 'K')
        {
            throw new WatermarkException("The file is not a .cprint file (it does not start with the ZIP signature).", null);
        }

        // The end record is expected exactly in the last 22 bytes, so an archive comment or any
        // trailing byte makes the signature check fail; for a 1000-byte file the record must start
        // at 978.
        int eocd = zip.Length - 22;
        if (U32(zip, eocd) != 0x06054B50L)
        {
            throw Corrupt("the end-of-central-directory record is missing or followed by extra data.");
        }

        // A ZIP64 locator is 20 bytes long and sits directly before the end record, so its
        // signature is looked for there.
        if (eocd >= 20 && U32(zip, eocd - 20) == 0x07064B50L)
        {
            throw Corrupt("ZIP64 archives are not supported.");
        }

        int disk = U16(zip, eocd + 4);
        int directoryDisk = U16(zip, eocd + 6);
        int diskEntries = U16(zip, eocd + 8);
        int totalEntries = U16(zip, eocd + 10);
        long directorySize = U32(zip, eocd + 12);
        long directoryOffset = U32(zip, eocd + 16);

        if (disk != 0 || directoryDisk != 0 || diskEntries != totalEntries)
        {
            throw Corrupt("multi-disk archives are not supported.");
        }

        // All-ones values in these fields mean the real value lives in ZIP64 records, which this
        // reader refuses.
        if (totalEntries == 0xFFFF || directorySize == 0xFFFFFFFFL || directoryOffset == 0xFFFFFFFFL)
        {
            throw Corrupt("ZIP64 archives are not supported.");
        }

        if (totalEntries == 0)
        {
            throw Corrupt("the archive is empty.");
        }

        if (totalEntries > limits.MaxEntries)
        {
            // The two subtracted members are the manifest and the signature; with MaxEntries 102
            // the message reports a limit of 100 documents.
            throw Corrupt($"it holds {totalEntries - 2} documents or more; the limit is {limits.MaxEntries - 2}.");
        }

        // Both values are unsigned 32-bit read into long, so the sum cannot overflow; the
        // directory must end exactly where the end record starts.
        if (directoryOffset + directorySize != eocd)
        {
            throw Corrupt("the central directory is not where the end record says.");
        }

        var archive = new PackageArchive(zip);
        // Each accepted member's span from local header start to data end, used after the loop to
        // reject overlapping members.
        var members = new List<(long Start, long End)>();
        long position = directoryOffset;
        // Sums the declared sizes, not inflated bytes, so the total limit is enforced before
        // anything is decompressed.
        long inflatedTotal = 0;

        for (int index = 0; index < totalEntries; index++)
        {
            // 46 is the fixed part of a central directory record; the bounds test runs first, so
            // U32 never reads past the array.
            if (position + 46 > eocd || U32(zip, (int)position) != 0x02014B50L)
            {
                throw Corrupt("a central directory entry is damaged.");
            }

            int at = (int)position;
            int flags = U16(zip, at + 8);
            int method = U16(zip, at + 10);
            long csize = U32(zip, at + 20);
            long usize = U32(zip, at + 24);
            int nameLength = U16(zip, at + 28);
            int extraLength = U16(zip, at + 30);
            int commentLength = U16(zip, at + 32);
            int diskStart = U16(zip, at + 34);
            long localOffset = U32(zip, at + 42);

            long recordEnd = position + 46 + nameLength + extraLength + commentLength;
            if (recordEnd > eocd)
            {
                throw Corrupt("a central directory entry is damaged.");
            }

            // Names of 1 to 64 bytes only; this also keeps the document pattern and the fixed
            // names within reach.
            if (nameLength is > 64 or 0)
            {
                throw Corrupt("an entry name has an unacceptable length.");
            }

            string name = ReadName(zip.AsSpan(at + 46, nameLength));

            // Bits 0, 6 and 13 of the general-purpose flags mark encryption of the data or of the
            // directory.
            if ((flags & 0x0001) != 0 || (flags & 0x0040) != 0 || (flags & 0x2000) != 0)
            {
                throw Corrupt($"entry '{name}' is encrypted. Password protected archives are not accepted.");
            }

            if (method is not (0 or 8))
            {
                throw Corrupt($"entry '{name}' uses an unsupported compression method ({method}).");
            }

            if (csize == 0xFFFFFFFFL || usize == 0xFFFFFFFFL || localOffset == 0xFFFFFFFFL || diskStart != 0)
            {
                throw Corrupt($"entry '{name}' needs ZIP64 or another disk, which is not supported.");
            }

            ScanExtra(zip.AsSpan(at + 46 + nameLength, extraLength), name);

            // A stored member is copied byte for byte, so its two sizes must be equal.
            if (method == 0 && csize != usize)
            {
                throw Corrupt($"stored entry '{name}' has inconsistent sizes.");
            }

            if (name is not (ManifestFileName or SignatureFileName) && !DocumentName.IsMatch(name))
            {
                throw Corrupt($"unexpected entry '{name}'. If the file comes from a newer version of the Business Central app, update the client.");
            }

            if (archive.entries.ContainsKey(name))
            {
                throw Corrupt($"entry '{name}' appears more than once.");
            }

            // The signature has a fixed cap, the manifest and each document take theirs from the
            // limits passed in.
            long limit = name == ManifestFileName
                ? limits.MaxManifestBytes
                : name == SignatureFileName
                    ? ArchiveLimits.SignatureEntryLimit
                    : limits.MaxPdfBytes;
            if (usize > limit)
            {
                throw Corrupt($"entry '{name}' is larger than allowed ({usize} bytes).");
            }

            inflatedTotal += usize;
            // Fails on the first entry that pushes the sum past the limit: with MaxTotalBytes 10
            // MB, entries of 6 MB and 5 MB stop at the second.
            if (inflatedTotal > limits.MaxTotalBytes)
            {
                throw Corrupt("the documents together are larger than the configured limit.");
            }

            // Only members above 1 MiB are tested; one declaring 2,000,000 bytes needs at least
            // 20,000 compressed bytes.
            if (usize > ArchiveLimits.RatioCheckThreshold && csize * ArchiveLimits.MaxCompressionRatio < usize)
            {
                throw Corrupt($"entry '{name}' has a suspicious compression ratio.");
            }

            // The local header must lie wholly before the central directory; the bounds test
            // precedes the read.
            if (localOffset + 30 > directoryOffset || U32(zip, (int)localOffset) != 0x04034B50L)
            {
                throw Corrupt($"the data of entry '{name}' is damaged.");
            }

            int local = (int)localOffset;
            int localFlags = U16(zip, local + 6);
            int localMethod = U16(zip, local + 8);
            int localNameLength = U16(zip, local + 26);
            int localExtraLength = U16(zip, local + 28);

            if ((localFlags & 0x0001) != 0)
            {
                throw Corrupt($"entry '{name}' is encrypted.");
            }

            // The local name must equal the central one byte for byte and fit before the
            // directory, so both records describe the same member.
            if (localMethod != method || localNameLength != nameLength || local + 30 + localNameLength > directoryOffset ||
                !zip.AsSpan(local + 30, localNameLength).SequenceEqual(zip.AsSpan(at + 46, nameLength)))
            {
                throw Corrupt($"the local header of entry '{name}' does not match the central directory.");
            }

            // With flag bit 3 the sizes follow the data in a descriptor and the local fields may
            // be zero, so they are compared only when that bit is clear.
            if ((localFlags & 0x0008) == 0 && (U32(zip, local + 18) != csize || U32(zip, local + 22) != usize))
            {
                throw Corrupt($"the local header of entry '{name}' has different sizes.");
            }

            // The local extra length may differ from the central one, so the data offset is
            // computed from the local header.
            long dataOffset = localOffset + 30 + localNameLength + localExtraLength;
            // Keeps the data ahead of the directory, which also keeps every stored offset and size
            // within int range for ReadEntry.
            if (dataOffset + csize > directoryOffset)
            {
                throw Corrupt($"the data of entry '{name}' extends past the archive.");
            }

            members.Add((localOffset, dataOffset + csize));
            archive.entries[name] = new ArchiveEntry(name, method, csize, usize, dataOffset);
            position = recordEnd;
        }

        // Together with the earlier offset check, every byte of the directory must belong to one
        // of the counted records.
        if (position != eocd)
        {
            throw Corrupt("the central directory has extra data.");
        }

        // After sorting by start, each span must begin at or after the previous one's end; spans
        // (0,100) and (90,200) fail.
        members.Sort((a, b) => a.Start.CompareTo(b.Start));
        for (int index = 1; index < members.Count; index++)
        {
            if (members[index].Start < members[index - 1].End)
            {
                throw Corrupt("entries overlap.");
            }
        }

        return archive;
    }

    /// <summary>
    /// Decompresses a member the directory has already vetted. Stored members are copied;
    /// deflated ones are inflated and must produce exactly the size the directory promised.
    /// </summary>
    public byte[] ReadEntry(string name)
    {
        ArchiveEntry entry = GetEntry(name) ?? throw Corrupt($"entry '{name}' is missing.");
        // The casts are in range because Open bounded the data by the directory offset inside the
        // array.
        var data = new ReadOnlyMemory<byte>(this.file, (int)entry.DataOffset, (int)entry.CompressedSize);
        // The buffer has the declared size, which Open capped by the per-member limit.
        var output = new byte[(int)entry.Size];

        if (entry.Method == 0)
        {
            data.CopyTo(output);
        }
        else
        {
            try
            {
                // A read-only stream over the same slice feeds the inflater without copying the
                // member data.
                using var source = new MemoryStream(this.file, (int)entry.DataOffset, (int)entry.CompressedSize, writable: false);
                using var inflater = new DeflateStream(source, CompressionMode.Decompress);
                // Fills the buffer completely or throws EndOfStreamException, which the catch
                // below turns into a corrupt-file error.
                inflater.ReadExactly(output);
                // Any byte left after the declared size means the directory understated the
                // member.
                if (inflater.ReadByte() != -1)
                {
                    throw Corrupt($"entry '{name}' is larger than it declares.");
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
            {
                throw Corrupt($"entry '{name}' is damaged or smaller than it declares.");
            }
        }

        // Runs on the decompressed bytes, so a stored and a deflated member are judged alike.
        RejectEmbeddedArchive(output, name);
        return output;
    }

    // A member that is itself an archive or a program is refused, whatever it would unpack to later.
    private static void RejectEmbeddedArchive(ReadOnlySpan<byte> data, string name)
    {
        if (data.StartsWith("PK"u8) ||
            data.StartsWith(GzipMagic) ||
            data.StartsWith(SevenZipMagic) ||
            data.StartsWith("Rar!"u8) ||
            data.StartsWith("MZ"u8) ||
            data.StartsWith(ElfMagic))
        {
            throw Corrupt($"entry '{name}' is itself an archive or an executable.");
        }
    }

    /// <summary>
    /// Accepts only printable ASCII without space, backslash or colon, so the name can be decoded
    /// as ASCII one byte per character.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> raw)
    {
        foreach (byte character in raw)
        {
            if (character is < 0x21 or > 0x7E || character == '\\' || character == ':')
            {
                throw Corrupt("an entry name contains characters that are not allowed (paths, drive letters, stream names).");
            }
        }

        string name = Encoding.ASCII.GetString(raw);
        // Refuses absolute paths, parent references, directory names and empty path segments.
        if (name.StartsWith('/') || name.Contains("..", StringComparison.Ordinal) || name.EndsWith('/') || name.Contains("//", StringComparison.Ordinal))
        {
            throw Corrupt($"entry name '{name}' is not allowed.");
        }

        return name;
    }

    /// <summary>
    /// Walks the extra field as records of a two-byte id and a two-byte length, rejecting a record
    /// cut off by the field's end.
    /// </summary>
    private static void ScanExtra(ReadOnlySpan<byte> extra, string name)
    {
        int cursor = 0;
        while (cursor < extra.Length)
        {
            if (cursor + 4 > extra.Length)
            {
                throw Corrupt($"entry '{name}' has a damaged extra field.");
            }

            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(extra[cursor..]);
            ushort size = BinaryPrimitives.ReadUInt16LittleEndian(extra[(cursor + 2)..]);
            if (cursor + 4 + size > extra.Length)
            {
                throw Corrupt($"entry '{name}' has a damaged extra field.");
            }

            if (id == 0x0001)
            {
                throw Corrupt($"entry '{name}' uses ZIP64, which is not supported.");
            }

            if (id == 0x9901)
            {
                throw Corrupt($"entry '{name}' is AES encrypted. Password protected archives are not accepted.");
            }

            cursor += 4 + size;
        }
    }

    /// <summary>
    /// Little-endian, as all ZIP header fields are; the span throws if fewer than two bytes remain
    /// at the offset.
    /// </summary>
    private static int U16(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));

    /// <summary>
    /// Returned as long so the full unsigned 32-bit range, including the all-ones sentinel,
    /// compares correctly.
    /// </summary>
    private static long U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
}
