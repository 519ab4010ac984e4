using System.Net;
using JalnoBex.Server.Config;
using JalnoBex.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace JalnoBex.Tests.Server;

/// <summary>
/// The server as Program.cs joins it (environment "Testing"), reading appsettings.json from its own
/// data folder with reload on change, as the started service does. The proxy 127.0.0.1 is trusted
/// for X-Forwarded-For, and every test request comes from 127.0.0.1.
/// </summary>
public sealed class StartServer : WebApplicationFactory<Program>
{
    public const string Key = "start-test-key-0123456789abcdef";
    private readonly bool ownsDir;
    public string Dir { get; }
    public ServerPaths Paths => new(Dir);

    public StartServer() : this(null) { }

    /// <summary>With <paramref name="dir"/> the folder outlives the server, for reading what it wrote at stop.</summary>
    internal StartServer(string? dir)
    {
        ownsDir = dir is null;
        Dir = dir ?? Directory.CreateTempSubdirectory("jalnobex-start-").FullName;
        File.WriteAllText(Paths.ConfigFile, $$"""
            {
              "LocalPrint": {
                "Listen": { "LoopbackHttpPort": 18080 },
                "Limits": { "AuthFailuresPerMinute": 3 },
                "Pairing": { "RequireHostMatch": false },
                "Spool": { "Path": "{{Dir}}/Spool" },
                "Output": { "Folder": "{{Dir}}/Output" },
                "Printers": [ { "Queue": "Office", "SystemName": "Office" } ],
                "ApiKeys": [ { "Id": "bc-prod", "KeyHash": "{{ApiKeyStore.Hash(Key)}}", "AllowedPrinters": [ "Office" ] } ]
              }
            }
            """);
    }

    /// <summary>The options the command line reads from the same file.</summary>
    public LocalPrintOptions Options() =>
        new ConfigurationBuilder().AddJsonFile(Paths.ConfigFile).Build().GetSection("LocalPrint").Get<LocalPrintOptions>()!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.UseSetting("LocalPrint:Proxy:KnownProxies:0", "127.0.0.1");
        builder.ConfigureAppConfiguration(c => c.AddJsonFile(Paths.ConfigFile, optional: false, reloadOnChange: true));
        builder.ConfigureServices(s =>
        {
            s.AddSingleton(Paths);
            s.AddSingleton<IStartupFilter, LoopbackPeer>();
        });
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (ownsDir && Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    private sealed class LoopbackPeer : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((http, nextMiddleware) =>
            {
                http.Connection.RemoteIpAddress ??= IPAddress.Loopback;
                return nextMiddleware(http);
            });
            next(app);
        };
    }
}
