/*
 * Tests PairingStore, ApiKeyFileWriter, PairedKeyRegistry and PairThrottle directly, without a
 * host, each test on its own temp data folder. Shifted gives a clock whose offset can be moved
 * mid-test. Fixed serves one options object and never signals a change. Several tests build a new
 * PairingStore on the same paths, so what they check is carried through the pairing file.
 */
using System.Net;
using System.Text.Json.Nodes;
using JalnoBex.Server.Api;
using JalnoBex.Server.Config;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;

namespace JalnoBex.Tests.Server;

/// <summary>The rules behind the start jobs: pairing codes, the key file, paired keys and the pairing throttle.</summary>
public sealed class StartRuleTests : IDisposable
{
    private readonly ServerPaths paths = new(Directory.CreateTempSubdirectory("jalnobex-rules-").FullName);

    public void Dispose() => Directory.Delete(paths.DataDir, true);

    private sealed class Shifted(TimeSpan offset) : TimeProvider
    {
        /// <summary>
        /// Settable so a test can move time after the registry has been built.
        /// </summary>
        public TimeSpan Offset { get; set; } = offset;
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
    }

    private sealed class Fixed(LocalPrintOptions value) : IOptionsMonitor<LocalPrintOptions>
    {
        public LocalPrintOptions CurrentValue => value;
        public LocalPrintOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<LocalPrintOptions, string?> listener) => null;
    }

    [Fact]
    public void Code_is_consumed_only_when_the_key_is_kept_and_is_kept_only_as_a_hash()
    {
        var store = new PairingStore(paths, TimeProvider.System);
        // The last argument is the outstanding-code limit: the expiry test's second Create fails
        // with a limit of 1.
        var (code, codeId, _) = store.Create(["Office"], "Lab", TimeSpan.FromMinutes(5), 5);
        Assert.DoesNotContain(code, File.ReadAllText(paths.PairingFile));

        // When the callback returns false the key was not kept, so the code stays usable.
        Assert.Null(store.Redeem(code, _ => false));
        // The formatted code in lower case still redeems, so redeeming tolerates case and
        // formatting.
        var grant = store.Redeem(PairingCodes.Format(code).ToLowerInvariant(), _ => true);
        Assert.Equal((codeId, "Lab", "Office"), (grant!.CodeId, grant.Label, grant.Queues.Single()));
        // A consumed code is refused before the callback runs.
        Assert.Null(store.Redeem(code, _ => throw new InvalidOperationException("a used code reached the callback")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ABCD-EFGH")]
    [InlineData("ILOU-ILOU-ILOU")]
    public void Malformed_code_is_refused_without_reaching_the_callback(string? code)
    {
        // A real code exists, so the refusals below do not depend on an empty store.
        new PairingStore(paths, TimeProvider.System).Create(["*"], null, TimeSpan.FromMinutes(5), 5);
        Assert.Null(new PairingStore(paths, TimeProvider.System).Redeem(code, _ => throw new InvalidOperationException("reached")));
    }

    [Fact]
    public void Expired_code_is_refused_and_no_longer_counts_as_outstanding()
    {
        // Made with the clock 11 minutes behind and a 10-minute lifetime, the code expired a
        // minute ago.
        var (code, _, _) = new PairingStore(paths, new Shifted(TimeSpan.FromMinutes(-11))).Create(["*"], null, TimeSpan.FromMinutes(10), 1);
        var store = new PairingStore(paths, TimeProvider.System);
        Assert.Null(store.Redeem(code, _ => true));
        // With a limit of 1 this Create succeeds, because the expired code no longer counts. The
        // next Create exceeds the limit and throws.
        store.Create(["*"], null, TimeSpan.FromMinutes(10), 1);
        Assert.Throws<PairingStoreException>(() => store.Create(["*"], null, TimeSpan.FromMinutes(10), 1));
    }

    [Fact]
    public void Key_file_writer_changes_only_the_key_list()
    {
        // The file has comments, trailing commas, a lower-case "localPrint" and an unknown "Extra"
        // field, and the writer must cope with all of them.
        File.WriteAllText(paths.ConfigFile, """
            {
              // comments and trailing commas, as the configuration reader allows
              "Logging": { "LogLevel": { "Default": "Warning" } },
              "localPrint": {
                "Listen": { "LoopbackHttpPort": 8080 },
                "ApiKeys": [ { "Id": "bc-prod", "KeyHash": "h1", "AllowedPrinters": [ "Office" ], "Extra": 1 } ],
              }
            }
            """);
        var writer = new ApiKeyFileWriter(paths);
        writer.Append(new ApiKeyOptions { Id = "Lab-PC-1a2b", KeyHash = "h2", AllowedPrinters = ["*"], Label = "Lab PC" });
        // Ids match without regard to case. An unknown id returns false.
        Assert.True(writer.SetEnabled("BC-PROD", false));
        Assert.False(writer.SetEnabled("nobody", false));
        writer.Remove("Lab-PC-1a2b");

        var root = JsonNode.Parse(File.ReadAllText(paths.ConfigFile))!;
        Assert.Equal("Warning", (string?)root["Logging"]!["LogLevel"]!["Default"]);
        Assert.Equal(8080, (int?)root["localPrint"]!["Listen"]!["LoopbackHttpPort"]);
        var key = Assert.Single(root["localPrint"]!["ApiKeys"]!.AsArray())!;
        // Only the original key remains, with Enabled added and Extra and KeyHash kept. The
        // rewritten file has owner-only permissions.
        Assert.Equal((false, 1, "h1"), ((bool?)key["Enabled"], (int?)key["Extra"], (string?)key["KeyHash"]));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(paths.ConfigFile));
    }

    [Theory]
    [InlineData("""{ "LocalPrint": { "ApiKeys": "none" } }""")]
    [InlineData("""[ 1, 2 ]""")]
    [InlineData("""{ "LocalPrint": """)]
    [InlineData(null)]
    public void Key_file_writer_refuses_a_file_it_cannot_write_safely(string? content)
    {
        // The null case puts a directory where the config file belongs. The other cases are a
        // non-array ApiKeys, a root array and truncated JSON.
        if (content is null)
            Directory.CreateDirectory(paths.ConfigFile);
        else
            File.WriteAllText(paths.ConfigFile, content);
        Assert.Throws<ConfigNotWritableException>(() => new ApiKeyFileWriter(paths).Append(new ApiKeyOptions { Id = "x" }));
    }

    [Fact]
    public void Paired_keys_count_until_configured_and_a_configured_id_always_wins()
    {
        var clock = new Shifted(TimeSpan.Zero);
        var registry = new PairedKeyRegistry(clock);
        registry.Add(new ApiKeyOptions { Id = "revoked" });
        registry.Add(new ApiKeyOptions { Id = "new" });
        registry.Add(new ApiKeyOptions { Id = "gone" });
        registry.Remove("gone");
        // "REVOKED" is configured and disabled, yet it still removes "revoked", since a configured
        // id matches regardless of case and enabled state. "gone" was removed, so only "new" is
        // left.
        Assert.Equal(new[] { "new" }, registry.NotYetConfigured([new() { Id = "REVOKED", Enabled = false }]).Select(k => k.Id));

        // One the reload never brought in was taken out of the file by hand.
        clock.Offset = PairedKeyRegistry.Lifetime + TimeSpan.FromMinutes(1);
        // Past Lifetime an entry is dropped even though it was never configured.
        Assert.Empty(registry.NotYetConfigured([]));
    }

    [Fact]
    public void Refunded_pairing_attempts_never_lock_the_client_out()
    {
        var options = new LocalPrintOptions { Pairing = { FailuresPerIp = 2 } };
        var throttle = new PairThrottle(new Fixed(options), TimeProvider.System);
        var client = IPAddress.Parse("192.0.2.1");
        // Each attempt is refunded, so three attempts against a limit of 2 never count.
        for (var i = 0; i < 3; i++)
        {
            Assert.Null(throttle.TryReserve(client));
            throttle.Refund(client);
        }
        Assert.Null(throttle.TryReserve(client));
        Assert.Null(throttle.TryReserve(client));
        // Two unrefunded attempts fill the limit, so the third returns a positive wait instead of
        // null.
        Assert.True(throttle.TryReserve(client) > 0);
    }
}
