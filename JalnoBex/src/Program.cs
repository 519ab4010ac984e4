/*
 * Starts the print server in one of three modes: a PDF parsing worker, a one-shot command-line
 * command, or the hosted web service. Configuration is layered first, from host defaults, then the
 * data-directory JSON file, then prefixed environment variables, so that commands and the service
 * read the same settings. In service mode, singletons are registered and Kestrel is hardened and
 * given its listeners before the app is built and run. Listener, limit and proxy settings come
 * from a startup snapshot and need a restart to change, while several services read live options
 * through the monitor.
 */
using System.Net;
using System.Net.Security;
using JalnoBex.Pdf;
using JalnoBex.Server.Api;
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Printing;
using JalnoBex.Server.Security;
using JalnoBex.Server.Spool;
using JalnoBex.Server.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Serilog;

// Worker personality: the server re-runs itself OUT OF PROCESS to parse untrusted
// input (see PdfiumWorkerEngine). Checked before any host/network/config state exists.
if (args is ["--pdf-worker"])
    return PdfiumWorkerEngine.RunWorker();

// Owner-only files from here on: set before the commands and the host write anything.
UnixSecurity.TrySetUmask();
// Resolved before the builder exists so that configuration, commands and log files all share one
// directory.
var dataDir = HostPlatform.DefaultDataDir();
// As a service, the content root is pinned to the application folder instead of the process
// working directory.
var asService = WindowsServiceHelpers.IsWindowsService();

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = asService ? AppContext.BaseDirectory : null
});

// The "Testing" environment skips the data-directory file, environment variables, Serilog and the
// Kestrel setup, so tests run on the host's default configuration.
var testing = builder.Environment.IsEnvironment("Testing");
if (!testing)
{
    // Optional, so a missing file is not an error; reloadOnChange lets edits reach monitor-based
    // consumers without a restart.
    builder.Configuration.AddJsonFile(Path.Combine(dataDir, "appsettings.json"),
        optional: true, reloadOnChange: true);
    // Added last, so these override the file, for example
    // JALNOBEX_SERVER_LocalPrint__Listen__Https__Port with the prefix stripped and "__" read as a
    // section separator.
    builder.Configuration.AddEnvironmentVariables("JALNOBEX_SERVER_");
}

// Commands return their exit code before logging, services or listeners are registered, so the
// host is never built.
if (CliCommands.IsCommand(args))
{
    // Plain binding without validation; a missing section falls back to defaults.
    var localCli = builder.Configuration.GetSection("LocalPrint").Get<LocalPrintOptions?>()
                   ?? new LocalPrintOptions();
    return await CliCommands.RunAsync(args, localCli, dataDir);
}

if (!testing)
{
    // Daily rolling files capped at 1 GiB each, with 30 files kept.
    builder.Services.AddSerilog(cfg =>
    {
        cfg.MinimumLevel.Information()
           .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
           .WriteTo.File(Path.Combine(dataDir, "logs", "pelleno-printer-server-.log"),
                          rollingInterval: RollingInterval.Day,
                          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                          fileSizeLimitBytes: 1024L * 1024 * 1024, retainedFileCountLimit: 30);
        // Only warnings and above reach the Event Log, and the sink does not create the event
        // source itself.
        if (WindowsServiceHelpers.IsWindowsService())
            cfg.WriteTo.EventLog("JalnoBexServer", manageEventSource: false,
                                  restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Warning);
    });
}

builder.Host.UseWindowsService(o => o.ServiceName = "JalnoBexServer");
// Bounds how long hosted services such as the dispatcher get to stop on shutdown.
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(30));

// Together with the validator below, invalid settings stop the host from starting.
builder.Services.AddOptions<LocalPrintOptions>()
    .Bind(builder.Configuration.GetSection("LocalPrint"))
    .ValidateOnStart();
builder.Services.AddSingleton<IValidateOptions<LocalPrintOptions>, OptionsValidator>();
// Bad reloads keep the last-good config instead of 500-ing every request.
builder.Services.AddSingleton<IOptionsMonitor<LocalPrintOptions>>(sp => new LastGoodOptionsMonitor<LocalPrintOptions>(
    new OptionsMonitor<LocalPrintOptions>(sp.GetRequiredService<IOptionsFactory<LocalPrintOptions>>(),
        sp.GetServices<IOptionsChangeTokenSource<LocalPrintOptions>>(),
        sp.GetRequiredService<IOptionsMonitorCache<LocalPrintOptions>>()),
    sp.GetRequiredService<ILogger<LastGoodOptionsMonitor<LocalPrintOptions>>>()));
// Time-dependent services share this one clock.
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton(new ServerPaths(dataDir));
// Resolves the last registered monitor, which is the last-good wrapper.
builder.Services.AddSingleton(sp =>
{
    var reg = new PairedKeyRegistry(sp.GetRequiredService<TimeProvider>());
    reg.Attach(sp.GetRequiredService<IOptionsMonitor<LocalPrintOptions>>());
    return reg;
});
builder.Services.AddSingleton<KeyUsageTracker>();
builder.Services.AddHostedService<KeyUsageFlusher>();

builder.Services.AddSingleton<ApiKeyStore>();
builder.Services.AddSingleton<PairingStore>();
builder.Services.AddSingleton<ApiKeyFileWriter>();
builder.Services.AddSingleton<PairingService>();

// The generation delegate resolves PairingStore on each call rather than at construction.
builder.Services.AddSingleton(sp => new PairThrottle(
    sp.GetRequiredService<IOptionsMonitor<LocalPrintOptions>>(), sp.GetRequiredService<TimeProvider>(),
    () => sp.GetRequiredService<PairingStore>().Generation()));
builder.Services.AddSingleton<AuthThrottle>();

builder.Services.AddSingleton<SpoolStore>();
// Capacity and TTL are read once, so reloads do not change them until restart.
builder.Services.AddSingleton(sp =>
{
    var limits = sp.GetRequiredService<IOptions<LocalPrintOptions>>().Value.Limits;
    return new JobLedger(sp.GetRequiredService<TimeProvider>(), limits.IdempotencyCapacity, limits.IdempotencyTtl);
});
builder.Services.AddSingleton<PrinterRegistry>();
builder.Services.AddSingleton<IInstalledPrinters>(_ => PrinterBackends.InstalledPrinters());
builder.Services.AddSingleton<PrinterAvailability>();
builder.Services.AddSingleton<SaveToFolderSink>();
builder.Services.AddSingleton<IPdfPrinter>(sp =>
{
    var options = sp.GetRequiredService<IOptionsMonitor<LocalPrintOptions>>();
    var probeLog = sp.GetRequiredService<ILoggerFactory>().CreateLogger<PdfProbe>();
    // Re-probed from the current settings each time, so a change takes effect
    // without a restart. The log sink observes every probe warning.
    return PrinterBackends.Printer(() => PdfProbe.From(options.CurrentValue.Printing,
        line => probeLog.LogWarning("{Warning}", line)), () => options.CurrentValue.Printing.SubmitTimeout);
});
// One instance serves both callers and the host; AddHostedService<PrintDispatcher>() would create
// a second instance.
builder.Services.AddSingleton<PrintDispatcher>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<PrintDispatcher>());
builder.Services.AddHostedService<RetentionService>();

builder.Services.AddProblemDetails();

// An unvalidated startup snapshot that drives proxies, Kestrel limits and listeners.
var local = builder.Configuration.GetSection("LocalPrint").Get<LocalPrintOptions?>() ?? new LocalPrintOptions();
builder.Services.Configure<ForwardedHeadersOptions>(o => ForwardedHeadersSetup.Apply(o, local.Proxy.KnownProxies));

if (!testing)
{
    // Hardening pass for the bytes that decide when the listener stops answering:
    // bounded request bodies, a bounded handler population, aggressive header
    // timeouts and a per-connection minimum data rate against slow-trickle peers.
    builder.WebHost.ConfigureKestrel(k =>
    {
        k.AddServerHeader = false;

        // Requests with larger bodies are rejected before any handler runs.
        k.Limits.MaxRequestBodySize = local.Limits.MaxBodyBytes;
        k.Limits.MaxConcurrentConnections = local.Limits.MaxConcurrentConnections;
        k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
        // After a 10-second grace period, a body arriving slower than 10 KiB/s aborts the
        // connection.
        k.Limits.MinRequestBodyDataRate = new MinDataRate(bytesPerSecond: 10 * 1024, TimeSpan.FromSeconds(10));

        // Plain HTTP is bound only to loopback, and only when a port is configured.
        if (local.Listen.LoopbackHttpPort is { } loopbackPort)
            k.Listen(IPAddress.Loopback, loopbackPort);

        if (local.Listen.Https is { } https)
        {
            var certs = new CertificateProvider(https, TimeProvider.System, warn: message => Log.Warning("{Message}", message));
            // Loads the certificate now, so a bad certificate setting fails startup.
            certs.Get(); // fail at startup, not on the first TLS accept

            // Built once so the limiter's tracker is shared by every accepted connection.
            var connections = new ConnectionLimiter(local.Limits.MaxConnectionsPerIp);
            // HTTPS listens on every interface, and the per-IP limiter runs before TLS.
            k.ListenAnyIP(https.Port, o =>
            {
                o.Use(connections.Middleware);
                // With a chain present, a certificate context carrying the intermediates is used;
                // otherwise the selector returns certs.Get() for each handshake.
                if (certs.Chain.Count > 0)
                {
                    // Full certificate material, so TLS resumption validates too.
                    o.UseHttps(new TlsHandshakeCallbackOptions
                    {
                        OnConnection = _ => ValueTask.FromResult(new SslServerAuthenticationOptions
                        {
                            ServerCertificateContext = certs.GetContext()
                        })
                    });
                }
                else
                {
                    o.UseHttps(new HttpsConnectionAdapterOptions
                    {
                        ServerCertificateSelector = (_, _) => certs.Get()
                    });
                }
            });
        }
    });
}

var app = builder.Build();

// Without known proxies the middleware is not added, so forwarded headers are not applied.
if (local.Proxy.KnownProxies.Count > 0)
    app.UseForwardedHeaders();
// Uses the problem-details service registered earlier to shape error responses.
app.UseExceptionHandler();
PrintEndpoints.Map(app);

// Runs once, after the server has started listening.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var log = app.Services.GetRequiredService<ILogger<PrinterRegistry>>();
    // Reads the validated options, not the startup snapshot.
    var local = app.Services.GetRequiredService<IOptions<LocalPrintOptions>>().Value;
    var installed = app.Services.GetRequiredService<IInstalledPrinters>().Names();
    log.LogInformation("JalnoBexServer started. Printers visible to service identity: {Printers}",
        string.Join("; ", installed));

    // Surface settings an older appsettings.json still carries, so the admin
    // knows a dead knob is harmless rather than silently in effect.
    foreach (var warning in ConfigWarnings.RemovedSettings(app.Configuration))
        log.LogWarning("{Message}", warning);
    // Printer names are matched case-insensitively against the queues visible to the service
    // account.
    foreach (var p in local.Printers.Where(p => !installed.Contains(p.SystemName, StringComparer.OrdinalIgnoreCase)))
        log.LogWarning("Configured printer '{SystemName}' (queue '{Queue}') is not visible to this account",
            p.SystemName, p.Queue);
});

// Blocks until shutdown; the exit code is then 0.
await app.RunAsync();
return 0;

/// <summary>Top-level statements need an accessible type name for integration tests.</summary>
public partial class Program;
