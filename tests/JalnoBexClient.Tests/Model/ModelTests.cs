/*
 * Builds .cprint packages with DocumentWriter, either signed under key id bc-key-1 or unsigned,
 * and runs them through parsing, signature checking and reading. Verification depends on a trusted
 * source added through the --add-source command. Each test instance gets a TrustedSourceStore in
 * its own temporary folder, so each test starts with no sources. The retry test also saves a local
 * retry copy and reads it back along the same path.
 */
using JalnoBex.Client.Core;
using JalnoBex.Core;
using JalnoBex.Protocol;
using JalnoBex.Server.Tools;

namespace JalnoBex.Client.Tests.Model;

/// <summary>The client's path through the shared .cprint model: CprintJob.Parse → SignatureChecker.Check → JobView.FromCprint.</summary>
public class ModelTests
{
    private const string Tenant = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Taken once, so package creation times and the times passed to the checks agree.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Same bytes as the trusted source's secret, so a package signed with this key verifies.
    /// </summary>
    private static readonly byte[] Secret = Enumerable.Repeat((byte)7, 32).ToArray();
    private static readonly ClientSettings Settings = new();

    private readonly TrustedSourceStore _store;

    public ModelTests()
    {
        string dir = Path.Combine(Path.GetTempPath(), "jalnobex-model-" + Guid.NewGuid().ToString("N"));
        _store = new TrustedSourceStore(dir, new DpapiProtector());
    }

    /// <summary>
    /// A null key gives an unsigned package with no key id; the two documents differ in printer,
    /// copies and confirmation flag, and are created five minutes before Now.
    /// </summary>
    private static byte[] Package(byte[]? key, string? watermark = "COPY") => DocumentWriter.Write(
        key is null ? null : "bc-key-1", key, "6f9619ff-8b86-d011-b42d-00c04fc964ff", Now.AddMinutes(-5), Tenant, "Production", "", "Invoices",
        [
            new CprintDocument("Invoice 1.pdf", new PrintHints("Office", 1, false), TestPdf.Create(1, "Invoice 1")),
            new CprintDocument("Invoice 2.pdf", new PrintHints("Lab", 2, true), TestPdf.Create(2, "Invoice 2")),
        ], watermark, JobView.FormatVersion, "CRONUS");

    private void Trust()
    {
        // Registers bc-key-1 with Secret for this tenant and environment, valid for seven days;
        // exit code 0 means it was accepted.
        var source = new Provisioning { Version = 2, TenantId = Tenant, Environment = "Production", UserName = "alice", UserId = "alice-id", KeyId = "bc-key-1", Secret = Secret, Expires = Now.AddDays(7) };
        Assert.Equal(0, SourceCommands.Run(["--add-source", source.ToText()], _store, new StringWriter(), new StringWriter(), Now));
    }

    [Fact]
    public void SignedTwoDocumentPackage_VerifiesAndReads()
    {
        Trust();
        var raw = CprintJob.Parse(Package(Secret), Settings.Limits);
        Assert.Equal(SignatureStatus.Verified, SignatureChecker.Check(raw, Settings, _store).Status);

        var job = JobView.FromCprint(raw, Settings.Limits, Now, TimeSpan.FromHours(24));
        Assert.Equal((Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), "Invoices", Tenant, "CRONUS", "COPY"), (job.Id, job.Name, job.Tenant, job.Company, job.Watermark));
        // Per-document hints come through in order: printer, copies and whether confirmation is
        // required.
        Assert.Equal(["Office|1|False", "Lab|2|True"], job.Documents.Select(d => $"{d.Printing.Printer()}|{d.Printing.Copies}|{d.Printing.RequiresConfirmation}"));
        // Compares the bytes with a freshly generated copy of the same test PDF.
        Assert.Equal(TestPdf.Create(2, "Invoice 2"), job.Documents[1].Pdf);
    }

    [Fact]
    public void PackageSignedWithAnotherKey_IsRejectedAsInvalid()
    {
        Trust();
        // The key id still matches the trusted source, but a different key signed the package, so
        // the signature fails.
        var raw = CprintJob.Parse(Package(Enumerable.Repeat((byte)8, 32).ToArray()), Settings.Limits);
        var result = SignatureChecker.Check(raw, Settings, _store);
        Assert.Equal(SignatureStatus.Rejected, result.Status);
        Assert.StartsWith("The signature is invalid", result.Message);
    }

    [Fact]
    public void UnsignedPackage_ReportsNoSignature()
    {
        // Trust is not called: for an unsigned package the AllowUnsigned setting alone decides the
        // status.
        var raw = CprintJob.Parse(Package(null), Settings.Limits);
        Assert.Null(raw.Signer);
        Assert.Equal(SignatureStatus.UnsignedAllowed, SignatureChecker.Check(raw, new ClientSettings { AllowUnsigned = true }, _store).Status);
        Assert.Equal(2, JobView.FromCprint(raw, Settings.Limits, Now, TimeSpan.FromHours(24)).Documents.Count);
    }

    [Fact]
    public void RetryCopy_ReadsBackAndVerifies()
    {
        var job = JobView.FromCprint(CprintJob.Parse(Package(null), Settings.Limits), Settings.Limits, Now, TimeSpan.Zero);
        // The retry store shares the trusted-source folder; saving with index 1 keeps only the
        // second document.
        string path = new RetryStore(Path.GetDirectoryName(_store.FilePath)!, _store).Save(job, [1], Now)!;

        var raw = CprintJob.Parse(File.ReadAllBytes(path), Settings.Limits);
        // The retry copy carries a local-retry signer, and the same store verifies it.
        Assert.Equal(Signer.LocalRetry, raw.Signer!.Kind);
        Assert.Equal(SignatureStatus.Verified, SignatureChecker.Check(raw, Settings, _store).Status);
        var copy = JobView.FromCprint(raw, Settings.Limits, Now, TimeSpan.Zero);
        // Only Invoice 2.pdf remains, with its Lab printer, two copies and the job's watermark.
        Assert.Equal(("Invoice 2.pdf", "Lab", 2, "COPY"), (copy.Documents.Single().Name, copy.Documents[0].Printing.Printer(), copy.Documents[0].Printing.Copies, copy.Watermark));
    }
}
