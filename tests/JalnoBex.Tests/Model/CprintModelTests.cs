/*
 * Tests the .cprint model on packages written with DocumentWriter and read back with
 * CprintJob.Parse and JobView.FromCprint. The reads use fixed limits, a fixed clock and a reader
 * named "server" at version 1.2.0. Write builds a signed two-document package by default. Replace
 * swaps one zip member while leaving the stored signature, to imitate a changed package. The tests
 * cover a faithful round trip, a MAC that fails after the manifest changes, the refusal message
 * for each bad package, turning off the age check, version gating and the archive limits derived
 * from JobLimits.
 */
using System.IO.Compression;
using System.Text;
using App.Watermark;
using JalnoBex.Core;
using JalnoBex.Protocol;

namespace JalnoBex.Tests.Model;

/// <summary>The shared .cprint model as the server reads it (CprintJob.Parse, then JobView.FromCprint).</summary>
public class CprintModelTests
{
    /// <summary>
    /// A 32-byte HMAC key, used both to sign in Write and to check the MAC in the tests.
    /// </summary>
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
    /// <summary>
    /// Packages are created one hour before Now by default, inside the 24-hour maximum age. The
    /// "expired" case uses 25 hours.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The third value is the document limit: the refusal case with six documents reports "the
    /// limit is 5".
    /// </summary>
    private static readonly JobLimits Limits = new(1024 * 1024, 256, 5, 4 * 1024 * 1024);
    /// <summary>
    /// The gate tests show which message is used where. A format that is too new ends with the
    /// first message. An unmet "server" requirement ends with the second.
    /// </summary>
    private static readonly ReaderProgram Server = new("server", new Version(1, 2, 0), "Update the JalnoBex Server.", "Update the server to that version.");

    /// <summary>
    /// Each n gives different bytes, so swapping one document for another is detectable.
    /// </summary>
    private static byte[] Pdf(int n) => Encoding.ASCII.GetBytes($"%PDF-1.4\n% document {n}\n%%EOF\n");

    private static CprintDocument Doc(int n, string? printer = "Office", int copies = 1) =>
        new($"Invoice {n}.pdf", new PrintHints(printer, copies, false), Pdf(n));

    /// <summary>
    /// A null keyId writes an unsigned package with no key. With no documents given, the job holds
    /// Invoice 1 (Office, 1 copy) and Invoice 2 (Lab, 3 copies).
    /// </summary>
    private static byte[] Write(string? keyId = "bc-key-1", byte[]? key = null, DateTimeOffset? created = null, int format = JobView.FormatVersion,
        string? watermark = "COPY", IReadOnlyDictionary<string, string>? requires = null, params CprintDocument[] documents) =>
        DocumentWriter.Write(keyId, keyId is null ? null : key ?? Key, "6f9619ff-8b86-d011-b42d-00c04fc964ff", created ?? Now.AddHours(-1),
            "tenant-1", "PROD", "", "Invoices", documents.Length == 0 ? [Doc(1), Doc(2, "Lab", 3)] : documents, watermark, format, "CRONUS", requires);

    private static JobView Read(byte[] package, TimeSpan? maxAge = null) =>
        JobView.FromCprint(CprintJob.Parse(package, Limits), Limits, Now, maxAge ?? TimeSpan.FromHours(24), Server);

    /// <summary>Replaces one member of a package, leaving the rest (and the signature) as written.</summary>
    private static byte[] Replace(byte[] package, string name, byte[] content)
    {
        using var stream = new MemoryStream();
        stream.Write(package);
        // leaveOpen keeps the stream usable after the archive is disposed. The archive must be
        // disposed at the end of this block, before ToArray, so that the updated zip is written
        // into the stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, leaveOpen: true))
        {
            // The null-forgiving GetEntry assumes the member exists; a wrong name throws here.
            zip.GetEntry(name)!.Delete();
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(content);
        }
        return stream.ToArray();
    }

    [Fact]
    public void SignedTwoDocumentPackage_ReadsBackWhatWasWritten()
    {
        var raw = CprintJob.Parse(Write(), Limits);
        // The signer's key id joins tenant, environment and key id, so the same key id under
        // another tenant names a different signer.
        Assert.Equal(new Signer("source", "tenant-1/PROD/bc-key-1", null), raw.Signer);

        var job = JobView.FromCprint(raw, Limits, Now, TimeSpan.FromHours(24), Server);
        Assert.Equal(Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), job.Id);
        Assert.Equal(("Invoices", "tenant-1", "PROD", "CRONUS", "COPY"), (job.Name, job.Tenant, job.Environment, job.Company, job.Watermark));
        Assert.Equal(["Invoice 1.pdf", "Invoice 2.pdf"], job.Documents.Select(d => d.Name));
        Assert.Equal(["Office", "Lab"], job.Documents.Select(d => d.Printing.Printer()));
        Assert.Equal([1, 3], job.Documents.Select(d => d.Printing.Copies));
        Assert.Equal(Pdf(2), job.Documents[1].Pdf);
    }

    [Fact]
    public void ChangedManifest_FailsTheMac()
    {
        byte[] package = Write();
        var raw = CprintJob.Parse(package, Limits);
        // Changes document 2's copies from 3 to 9 in the manifest bytes, leaving the signature as
        // written.
        string manifest = Encoding.UTF8.GetString(raw.Body().Span).Replace("\"copies\":3", "\"copies\":9");
        var tampered = CprintJob.Parse(Replace(package, PackageArchive.ManifestFileName, Encoding.UTF8.GetBytes(manifest)), Limits);

        // Parse still accepts the edited package. The mismatch appears only when the MAC is
        // recomputed over the new body with the same key.
        Assert.False(MessageAuthentication.Matches(Key, tampered.Body().Span, tampered.Signature()!.Value));
    }

    /// <summary>
    /// Each row gives a label, a factory for the package and a fragment the refusal message must
    /// contain. The two rows that replace the manifest start from unsigned packages.
    /// </summary>
    public static TheoryData<string, Func<byte[]>, string> Refusals => new()
    {
        { "changed document", () => Replace(Write(), "documents/2.pdf", Pdf(9)), "Document 2 (Invoice 2.pdf) does not match the file's manifest" },
        { "expired", () => Write(created: Now.AddHours(-25)), "The print job is too old" },
        { "over the document limit", () => Write(documents: [Doc(1), Doc(2), Doc(3), Doc(4), Doc(5), Doc(6)]), "it holds 6 documents or more; the limit is 5" },
        { "corrupt zip", () => [.. "PK\u0003\u0004 not really a zip file at all"u8], "The file is not a valid .cprint container" },
        { "no documents", () => Replace(Write(keyId: null), PackageArchive.ManifestFileName, "{\"format\":1,\"jobId\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\",\"created\":\"2025-03-01T11:00:00Z\",\"documents\":[]}"u8.ToArray()), "it lists no documents" },
        { "damaged manifest", () => Replace(Write(keyId: null), PackageArchive.ManifestFileName, "{\"format\":\"one\"}"u8.ToArray()), "manifest.json is damaged (at $.format)" },
        { "too many copies", () => Write(documents: [Doc(1, copies: 100)]), "document 1 asks for 100 copies" },
        { "bad watermark", () => Write(watermark: "<script>"), "The file's watermark is not accepted: 'watermark' contains characters" },
        { "signature names another tenant", () => Replace(Write(), PackageArchive.SignatureFileName,
            "{\"algorithm\":\"HMAC-SHA256\",\"keyId\":\"bc-key-1\",\"tenantId\":\"tenant-2\",\"environment\":\"PROD\",\"value\":\"AAAA\"}"u8.ToArray()), "signature is for tenant 'tenant-2'" },
        { "unknown algorithm", () => Replace(Write(), PackageArchive.SignatureFileName,
            "{\"algorithm\":\"ED25519\",\"keyId\":\"bc-key-1\",\"tenantId\":\"tenant-1\",\"environment\":\"PROD\",\"value\":\"AAAA\"}"u8.ToArray()), "signed with 'ED25519'" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void RefusedPackages_SayWhy(string _, Func<byte[]> package, string message)
    {
        // Read runs both Parse and FromCprint, so a refusal from either step passes this test.
        var ex = Assert.Throws<JobRejectedException>(() => Read(package()));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void AgeCheck_IsOffAtZero()
    {
        // A year-old package would be far past 24 hours, yet with a zero maximum age both
        // documents are read.
        Assert.Equal(2, Read(Write(created: Now.AddYears(-1)), TimeSpan.Zero).Documents.Count);
    }

    [Theory]
    [InlineData(2, null, "reads format 1. Update the JalnoBex Server.")]
    [InlineData(1, "9.0", "needs JalnoBex server 9.0 or later; this is 1.2.0. Update the server to that version.")]
    public void VersionGate_RefusesWhatNeedsANewerReader_AndKeepsTheFile(int format, string? server, string message)
    {
        var requires = server is null ? null : new Dictionary<string, string> { ["server"] = server, ["client"] = "1.0" };
        var ex = Assert.Throws<JobRejectedException>(() => Read(Write(format: format, requires: requires)));
        Assert.Contains(message, ex.Message);
        // Both refusals ask to keep the file rather than drop it.
        Assert.True(ex.KeepFile);
    }

    [Fact]
    public void VersionGate_ReadsRequirementsForItsOwnName()
    {
        // Only the "server" entry is checked: 1.2 is met by 1.2.0, and client 9.0 is ignored.
        var requires = new Dictionary<string, string> { ["server"] = "1.2", ["client"] = "9.0" };
        Assert.Equal("Invoices", Read(Write(requires: requires)).Name);
    }

    [Fact]
    public void Limits_MapOntoTheContainerReader()
    {
        // Pins the exact ArchiveLimits derived from the test's JobLimits, so any change in that
        // mapping shows up here.
        Assert.Equal(new ArchiveLimits(7, 4 * 1024 * 1024, 256 * 1024, 1024 * 1024), Limits.Archive);
    }
}
