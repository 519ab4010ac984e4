/*
 * Exercises the start-up features on a single StartServer fixture that every test in the class
 * shares, so all of them use the same data folder and the same appsettings.json. The CLI commands
 * are called in-process on that folder and those options, beside HTTP calls to the running server.
 * Paired and revoked keys therefore land in the file the server reloads on change. Failure
 * throttling is counted per forwarded address, so each test uses its own addresses.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalnoBex.Server.Config;
using JalnoBex.Server.Security;
using JalnoBex.Server.Tools;

namespace JalnoBex.Tests.Server;

/// <summary>The "Done when" jobs of the server start, through the server as Program.cs joins it and its commands.</summary>
public sealed class ServerStartTests(StartServer server) : IClassFixture<StartServer>
{
    private static HttpRequestMessage Ping(string key, string? forwardedFor = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/ping");
        request.Headers.Add("X-ApiKey", key);
        if (forwardedFor is not null) request.Headers.Add("X-Forwarded-For", forwardedFor);
        return request;
    }

    /// <summary>Runs --pair as the command line does and returns the code it prints.</summary>
    private string PairCode(TimeProvider time, params string[] args)
    {
        var output = new StringWriter();
        // The pair command must exit 0. Its error output is thrown away.
        Assert.Equal(0, CliCommands.Pair(args, server.Options(), server.Paths, time, output, new StringWriter()));
        // Takes the token after "single use): ". If the output wording changes, this yields an
        // empty string and the later redeem fails.
        return Regex.Match(output.ToString(), @"single use\): (\S+)").Groups[1].Value;
    }

    private Task<HttpResponseMessage> Redeem(HttpClient client, string code) =>
        client.PostAsJsonAsync("/api/pair", new { code });

    [Fact]
    public async Task Health_answers_ok()
    {
        Assert.Equal("ok", await server.CreateClient().GetStringAsync("/health"));
    }

    [Fact]
    public async Task Ping_takes_the_key_and_throttles_failures_by_the_forwarded_address()
    {
        var client = server.CreateClient();
        var ok = await client.SendAsync(Ping(StartServer.Key, "192.0.2.11"));
        Assert.Equal("ok", (await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        // Limits:AuthFailuresPerMinute is 3: three 401s, then 429 with Retry-After for that address only.
        for (var i = 0; i < 3; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Ping("wrong", "192.0.2.11"))).StatusCode);
        var throttled = await client.SendAsync(Ping("wrong", "192.0.2.11"));
        Assert.Equal(HttpStatusCode.TooManyRequests, throttled.StatusCode);
        Assert.True(throttled.Headers.RetryAfter?.Delta > TimeSpan.Zero);
        // A different address still gets 401, showing the limit is kept per address.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Ping("wrong", "192.0.2.12"))).StatusCode);
    }

    [Fact]
    public async Task Pairing_code_becomes_a_stored_key_that_works_at_once_and_only_once()
    {
        // The label "Lab PC" is expected back as a key id that starts with "Lab-PC-", the space
        // turned into a hyphen, followed by more text.
        var code = PairCode(TimeProvider.System, "--queues", "Office", "--label", "Lab PC");
        var client = server.CreateClient();
        var paired = await (await Redeem(client, code)).Content.ReadFromJsonAsync<JsonElement>();

        var keyId = paired.GetProperty("keyId").GetString()!;
        Assert.StartsWith("Lab-PC-", keyId);
        Assert.Equal(new[] { "Office" }, paired.GetProperty("queues").EnumerateArray().Select(q => q.GetString()));
        Assert.Contains(keyId, File.ReadAllText(server.Paths.ConfigFile));
        // The new key must work straight after pairing, without waiting for the config reload.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Ping(paired.GetProperty("apiKey").GetString()!))).StatusCode);

        // Redeeming the same code a second time is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Redeem(client, code)).StatusCode);
    }

    [Fact]
    public async Task Code_past_its_lifetime_is_refused()
    {
        // The clock runs two minutes behind while the code is made with a one-minute lifetime. By
        // the real clock the code expired a minute ago, so redeeming it gives 400.
        var code = PairCode(new Shifted(TimeSpan.FromMinutes(-2)), "--queues", "Office", "--minutes", "1");
        Assert.Equal(HttpStatusCode.BadRequest, (await Redeem(server.CreateClient(), code)).StatusCode);
    }

    [Fact]
    public async Task Revoked_key_is_refused_by_the_running_server_within_seconds()
    {
        var client = server.CreateClient();
        var paired = await (await Redeem(client, PairCode(TimeProvider.System, "--queues", "*"))).Content.ReadFromJsonAsync<JsonElement>();
        var key = paired.GetProperty("apiKey").GetString()!;
        var keyId = paired.GetProperty("keyId").GetString()!;

        // RevokeKey only edits the config file, so the running server sees the change through
        // reload on change. The loop polls every 200 ms for up to 10 seconds.
        Assert.Equal(0, CliCommands.RevokeKey([keyId], server.Paths, new StringWriter(), new StringWriter()));
        var refusedAt = DateTime.UtcNow.AddSeconds(10);
        while ((await client.SendAsync(Ping(key, "192.0.2.17"))).StatusCode == HttpStatusCode.OK && DateTime.UtcNow < refusedAt)
            await Task.Delay(200);
        // A fresh address keeps this check apart from any failure counted during the polling.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Ping(key, "192.0.2.18"))).StatusCode);

        // An unknown key id makes the command exit 1.
        Assert.Equal(1, CliCommands.RevokeKey(["no-such-key"], server.Paths, new StringWriter(), new StringWriter()));
    }

    [Fact]
    public void Pair_command_needs_queues_and_refuses_past_the_outstanding_limit()
    {
        // A separate data folder keeps codes made by other tests from counting toward this limit
        // of 2.
        var paths = new ServerPaths(Directory.CreateTempSubdirectory("jalnobex-pair-").FullName);
        var options = server.Options();
        options.Pairing.MaxOutstandingCodes = 2;
        int Pair(params string[] args) => CliCommands.Pair(args, options, paths, TimeProvider.System, new StringWriter(), new StringWriter());

        // A call without --queues is a usage error and exits 2. With two unexpired codes
        // outstanding, the third pair exits 1.
        Assert.Equal(2, Pair("--label", "x"));
        Assert.Equal(new[] { 0, 0, 1 }, new[] { Pair("--queues", "Office"), Pair("--queues", "Office"), Pair("--queues", "Office") });
        Directory.Delete(paths.DataDir, true);
    }

    [Fact]
    public async Task List_keys_shows_the_last_use_the_flusher_wrote_at_stop()
    {
        var dir = Directory.CreateTempSubdirectory("jalnobex-usage-").FullName;
        // A server on its own folder is disposed at the end of the using block. The folder
        // survives disposal, so the last-use time written at stop can be read afterwards.
        await using (var own = new StartServer(dir))
            Assert.Equal(HttpStatusCode.OK, (await own.CreateClient().SendAsync(Ping(StartServer.Key))).StatusCode);

        var paths = new ServerPaths(dir);
        var json = new StringWriter();
        var table = new StringWriter();
        Assert.Equal(0, CliCommands.ListKeys(["--json"], server.Options(), paths, json, new StringWriter()));
        Assert.Equal(0, CliCommands.ListKeys([], server.Options(), paths, table, new StringWriter()));
        Directory.Delete(dir, true);

        var key = JsonDocument.Parse(json.ToString()).RootElement.EnumerateArray().Single(k => k.GetProperty("id").GetString() == "bc-prod");
        Assert.NotEqual(JsonValueKind.Null, key.GetProperty("lastUsedUtc").ValueKind);
        // The table row must show the id, the queue, a last-use time formatted as yyyy-MM-dd HH:mm
        // UTC, and "yes".
        Assert.Matches(@"bc-prod\s+Office\s+\d{4}-\d\d-\d\d \d\d:\d\d UTC\s+yes", table.ToString());
    }

    private sealed class Shifted(TimeSpan offset) : TimeProvider
    {
        /// <summary>
        /// Moves the clock by a fixed offset. A negative offset makes a code look as if it was
        /// created that long ago.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + offset;
    }
}
