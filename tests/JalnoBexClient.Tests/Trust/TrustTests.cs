/*
 * Checks how signing sources enter and leave a TrustedSourceStore that lives in a per-test temp
 * folder behind DpapiProtector. Provisioning records from Source go in either as text or files
 * through SourceCommands.Run (the command-line path) or through SourceImport.Decide and Confirm
 * (the window path). Packages signed by DocumentWriter are then checked by SignatureChecker
 * against the same store. The tests cover exit codes and messages, key rotation behind --replace,
 * typed environment confirmation for a second tenant, and secrets absent in the clear on disk.
 * They also cover refusing a decision once the store has changed since it was made.
 */
using System.Text;
using System.Windows.Forms;
using JalnoBex.Client.Core;
using JalnoBex.Client.UI;
using JalnoBex.Core;
using JalnoBex.Protocol;
using JalnoBex.Server.Tools;

namespace JalnoBex.Client.Tests.Trust;

/// <summary>Trusted sources: the --add/--list/--remove-source commands, the import decision and the store.</summary>
public sealed class TrustTests : IDisposable
{
    /// <summary>
    /// GUID-shaped tenant ids, so the zone URLs below can embed them in paths.
    /// </summary>
    private const string Tenant = "11111111-2222-3333-4444-555555555555";
    private const string OtherTenant = "99999999-8888-7777-6666-555555555555";
    /// <summary>
    /// One instant shared by every record, package and command, so expiry is judged consistently
    /// across a test.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jalnobex-trust-" + Guid.NewGuid().ToString("N"));
    private readonly TrustedSourceStore _store;

    public TrustTests()
    {
        Directory.CreateDirectory(_dir);
        // DpapiProtector is the real protector, so secrets are encrypted with Windows data
        // protection for the current user.
        _store = new TrustedSourceStore(_dir, new DpapiProtector());
    }

    /// <summary>
    /// Defaults give a current version-2 source for Tenant in Production, expiring in 7 days; fill
    /// sets every byte of the 32-byte secret, so different fills mean different secrets.
    /// </summary>
    private static Provisioning Source(string keyId = "k1", byte fill = 1, string tenant = Tenant, string user = "alice", int version = 2, double days = 7) => new()
    {
        Version = version,
        TenantId = tenant,
        TenantName = "Contoso",
        Environment = "Production",
        UserName = user,
        UserId = user + "-id",
        KeyId = keyId,
        Secret = Enumerable.Repeat(fill, 32).ToArray(),
        Expires = Now.AddDays(days),
    };

    public void Dispose()
    {
        // Cleanup must not fail a test, so an IOException, for example from a file still held
        // open, is ignored.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A one-page package signed with the key, read as JobProcessor reads it.</summary>
    private static CprintJob Package(string keyId, byte[] key) => CprintJob.Parse(
        DocumentWriter.Write(keyId, key, Guid.NewGuid().ToString(), Now, Tenant, "Production", "Office", "Invoices",
            [new CprintDocument("Invoice.pdf", new PrintHints(null, 1, false), TestPdf.Create(1, "Invoice"))], null, JobView.FormatVersion),
        new ClientSettings().Limits);

    private SignatureStatus Check(CprintJob package) => SignatureChecker.Check(package, new ClientSettings(), _store).Status;

    private (int Code, string Out, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Now is passed in, so expiry is checked against the same instant the sources were built
        // from.
        return (SourceCommands.Run(args, _store, output, error, Now), output.ToString(), error.ToString());
    }

    private string FileWith(string name, byte[] contents)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, contents);
        return path;
    }

    [Fact]
    public void AddedStringVerifiesPackagesUntilRemoved()
    {
        var source = Source();
        var package = Package("k1", source.Secret);
        // Rejected before the add, Verified after it, and Rejected again after removal; a second
        // remove finds nothing and exits with 1.
        Assert.Equal(SignatureStatus.Rejected, Check(package));
        Assert.Equal(0, Run("--add-source", source.ToText()).Code);
        // A listing line gives tenant, environment and key id, separated by two spaces.
        Assert.Contains($"{Tenant}  Production  key k1", Run("--list-sources").Out);
        Assert.Equal(SignatureStatus.Verified, Check(package));

        var removed = Run("--remove-source", "k1");
        Assert.Equal((0, "Removed 1 trusted source(s)."), (removed.Code, removed.Out.Trim()));
        Assert.Equal(SignatureStatus.Rejected, Check(package));
        Assert.Equal(1, Run("--remove-source", "k1").Code);
    }

    [Fact]
    public void AddedFileIsTrusted()
    {
        // A trailing CRLF must be tolerated when the string is read from a file.
        var path = FileWith("contoso.cpsource", Encoding.UTF8.GetBytes(Source().ToText() + "\r\n"));
        Assert.Equal(0, Run("--add-source", path).Code);
        Assert.NotNull(_store.Find(Tenant, "Production", "k1"));
    }

    [Theory]
    [InlineData("v1", 0, "old format (version 1)")]
    [InlineData("expired", 1, "expired")]
    [InlineData("cprint", 1, "print document (.cprint)")]
    [InlineData("too large", 1, "too large")]
    [InlineData("garbage", 1, "neither a provisioning string nor an existing file")]
    [InlineData("damaged", 1, "damaged")]
    [InlineData("null tenant", 1, "lacks its tenant, environment, key id or key")]
    [InlineData("none", 2, "Usage: --add-source")]
    public void AddSourceAnswers(string input, int code, string message)
    {
        // Each case is one outcome of --add-source. Version 1 is still added (exit 0) but warns on
        // standard error; 9000 spaces push the file past the size limit; no argument is a usage
        // error with exit 2.
        var args = input switch
        {
            "v1" => new[] { "--add-source", Source(version: 1).ToText() },
            "expired" => new[] { "--add-source", Source(days: -1).ToText() },
            "cprint" => new[] { "--add-source", FileWith("job.cprint", Encoding.ASCII.GetBytes("PK\u0003\u0004" + new string('x', 20000))) },
            "too large" => new[] { "--add-source", FileWith("big.cpsource", Encoding.UTF8.GetBytes(Source().ToText() + new string(' ', 9000))) },
            "garbage" => new[] { "--add-source", "no such thing" },
            "damaged" => new[] { "--add-source", "CPSRC1:bm90IGpzb24=" },
            "null tenant" => new[] { "--add-source", "CPSRC1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "{\"version\":2,\"tenantId\":null,\"environment\":\"Production\",\"keyId\":\"k1\",\"secret\":\"" + Convert.ToBase64String(new byte[32]) + "\"}")) },
            _ => new[] { "--add-source" },
        };
        var result = Run(args);
        Assert.Equal(code, result.Code);
        Assert.Contains(message, result.Error);
        // Only the accepted version-1 source leaves an entry; every refusal writes nothing.
        Assert.Equal(code == 0 ? 1 : 0, _store.List().Count);
    }

    [Fact]
    public void SameSourceAgainIsRefreshed()
    {
        Run("--add-source", Source().ToText());
        var again = Run("--add-source", Source().ToText());
        Assert.Equal(0, again.Code);
        // The identical source again keeps a single entry and reports it as refreshed.
        Assert.Contains("already trusted, refreshed", again.Out);
        Assert.Single(_store.List());
    }

    [Fact]
    public void RotationNeedsReplaceAndTheOldKeyGoesAfterTheFirstPrintWithTheNewOne()
    {
        Run("--add-source", Source("k1", 1).ToText());
        var rotated = Source("k2", 2).ToText();
        // A new key id for the same tenant and user is a rotation: without --replace it exits 1
        // and leaves one entry; with it, both keys are kept, k1 listed before k2.
        var asked = Run("--add-source", rotated);
        Assert.Equal(1, asked.Code);
        Assert.Contains("--replace", asked.Error);
        Assert.Single(_store.List());

        Assert.Equal(0, Run("--add-source", "--replace", rotated).Code);
        Assert.Equal(new[] { "k1", "k2" }, _store.List().Select(s => s.KeyId));

        // What JobProcessor hands on after the first print verified with the new key.
        var signer = Package("k2", Source("k2", 2).Secret).Signer!;
        // KeyVerified, given the signer of a package verified with k2, removes the superseded k1
        // and leaves k2 with an empty Supersedes list.
        _store.KeyVerified(signer.SourceIdentity, signer.MachinePin, signer.Kind);
        Assert.Equal(new[] { "k2" }, _store.List().Select(s => s.KeyId));
        Assert.Empty(_store.List()[0].Supersedes);
    }

    [Fact]
    public void AnotherSecretUnderTheSameKeyIdNeedsReplace()
    {
        Run("--add-source", Source("k1", 1).ToText());
        var changed = Source("k1", 2).ToText();
        var asked = Run("--add-source", changed);
        Assert.Equal(1, asked.Code);
        Assert.Contains("with a different secret", asked.Error);
        // The refused add leaves the stored secret as all 1s; --replace works after the string as
        // well as before it, and swaps in the all-2s secret.
        Assert.Equal(Enumerable.Repeat((byte)1, 32), _store.Find(Tenant, "Production", "k1"));

        Assert.Equal(0, Run("--add-source", changed, "--replace").Code);
        Assert.Equal(Enumerable.Repeat((byte)2, 32), _store.Find(Tenant, "Production", "k1"));
    }

    [Fact]
    public void SecondTenantNeedsTheTypedEnvironmentName()
    {
        Run("--add-source", Source().ToText());
        var second = Source("k9", 9, OtherTenant, "bob").ToText();
        // A source for another tenant must be confirmed by typing its environment: the error shows
        // the exact switch, a wrong name exits 1, and "production" matches regardless of case.
        Assert.Contains("--confirm-environment \"Production\"", Run("--add-source", second).Error);
        Assert.Equal(1, Run("--add-source", second, "--confirm-environment", "Test").Code);
        Assert.Equal(0, Run("--add-source", second, "--confirm-environment", "production").Code);
        Assert.Equal(2, _store.List().Count);
    }

    [Fact]
    public void SecretsAreNotInClearOnDisk()
    {
        var source = Source(fill: 0x5A);
        Run("--add-source", source.ToText());
        var local = _store.LocalKey(true)!;
        var disk = File.ReadAllBytes(_store.FilePath);
        // Neither the source's 0x5A-filled secret nor the store's local key may appear in the
        // file, either as raw bytes or as Base64 text.
        foreach (var secret in new[] { source.Secret, local })
        {
            Assert.DoesNotContain(Convert.ToBase64String(secret), Encoding.UTF8.GetString(disk));
            Assert.False(disk.AsSpan().IndexOf(secret) >= 0);
        }
    }

    [Fact]
    public void TrustWindowAddsTheSourceAndDeletesTheFile()
    {
        var path = FileWith("contoso.cpsource", Encoding.UTF8.GetBytes(Source().ToText()));
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // SourceImportFlow.Run blocks while its modal windows are open, and their message loop
        // runs this timer's ticks, which answer each window so the flow finishes.
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Trust in the trust window; any other window (a message) is closed.
                if (form is TrustSourceForm trust)
                    trust.TrustButton.PerformClick();
                else
                    form.Close();
            }
        };
        timer.Start();
        SourceImportFlow.Run(path, _store);
        // Trusting deletes the imported file and stores the source.
        Assert.False(File.Exists(path));
        Assert.NotNull(_store.Find(Tenant, "Production", "k1"));
    }

    [Theory]
    [InlineData(ImportKind.New)]
    [InlineData(ImportKind.Refresh)]
    [InlineData(ImportKind.Rotation)]
    [InlineData(ImportKind.Conflict)]
    [InlineData(ImportKind.OtherTenant)]
    [InlineData(ImportKind.Expired)]
    [InlineData(ImportKind.DocumentFile)]
    [InlineData(ImportKind.Invalid)]
    public void DecideNamesEachKind(ImportKind kind)
    {
        // k1 with secret 1 is stored first, so each case is judged against it. Another user's key
        // is New, the same record is Refresh, a new key id is Rotation, and k1 with another secret
        // is Conflict. Here a version-1 string is Invalid, although --add-source accepts one with
        // a warning.
        Run("--add-source", Source("k1", 1).ToText());
        var text = kind switch
        {
            ImportKind.New => Source("k5", 5, user: "carol").ToText(),
            ImportKind.Refresh => Source("k1", 1).ToText(),
            ImportKind.Rotation => Source("k2", 2).ToText(),
            ImportKind.Conflict => Source("k1", 2).ToText(),
            ImportKind.OtherTenant => Source("k9", 9, OtherTenant).ToText(),
            ImportKind.Expired => Source("k5", 5, days: -1).ToText(),
            ImportKind.DocumentFile => "PK\u0003\u0004rest of a zip",
            _ => Source(version: 1).ToText(),
        };
        var decision = SourceImport.Decide(text, _store, null, Now);
        Assert.Equal(kind, decision.Kind);
        // Only Expired, DocumentFile and Invalid cannot be trusted; only Refresh and Conflict
        // carry the existing fingerprint; and only Rotation names the old key, k1.
        Assert.Equal(kind is not (ImportKind.Expired or ImportKind.DocumentFile or ImportKind.Invalid), decision.CanTrust);
        Assert.Equal(kind is ImportKind.Refresh or ImportKind.Conflict, decision.ExistingFingerprint is not null);
        Assert.Equal(kind == ImportKind.Rotation ? "k1" : null, decision.OldKeyId);
    }

    [Fact]
    public void ConfirmRefusesAfterTheStoreChangedAndWritesNothing()
    {
        var decision = SourceImport.Decide(Source().ToText(), _store, null, Now);
        _store.LocalKey(true);
        Run("--add-source", Source("k7", 7, OtherTenant, "bob").ToText());
        // The decision was made against an empty store; creating the local key and adding another
        // tenant's source change the store afterwards, so Confirm asks for reconfirmation and k1
        // is never written.
        Assert.Equal(ImportResult.NeedsReconfirm, SourceImport.Confirm(decision, _store, Now, null, false));
        Assert.Null(_store.Find(Tenant, "Production", "k1"));
    }

    [Theory]
    [InlineData(null, false, false, null)]
    [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://businesscentral.dynamics.com/" + Tenant + "/Production/file.cpsource", false, false, "https://businesscentral.dynamics.com/" + Tenant + "/Production/file.cpsource")]
    [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://businesscentral.dynamics.com/" + Tenant + "/Sandbox/", false, true, "https://businesscentral.dynamics.com/" + Tenant + "/Sandbox/")]
    [InlineData("[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl=https://example.com/" + OtherTenant, true, true, "https://example.com/" + OtherTenant)]
    [InlineData("[ZoneTransfer]\r\nZoneId=3", true, false, null)]
    public void ZoneGivesTheOrigin(string? zone, bool foreign, bool mismatch, string? from)
    {
        // Zone text is given in the form of a download's Zone.Identifier. A Business Central URL
        // with this tenant and Production is fine. Sandbox there is a mismatch. Another host
        // naming another tenant is both foreign and a mismatch. A zone with no URL is foreign with
        // no origin. No zone at all is neither.
        var decision = SourceImport.Decide(Source().ToText(), _store, zone, Now);
        Assert.Equal((foreign, mismatch, from), (decision.ForeignOrigin, decision.OriginMismatch, decision.DownloadedFrom));
    }
}
