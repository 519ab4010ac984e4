using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Config;

/// <summary>Which proxy addresses the forwarded headers are believed from.</summary>
public static class ForwardedHeadersSetup
{
    /// <summary>
    /// With no listed proxy, the headers are believed only from the machine the server itself runs on: the loopback ranges are
    /// known networks by default, so a local proxy never has to be listed. Without it the throttling would record the proxy's
    /// address instead of the workstation's.
    /// </summary>
    public static void Apply(ForwardedHeadersOptions o, IReadOnlyCollection<string> knownProxies)
    {
        o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
        // With no listed proxy the defaults stay, and these include the loopback network.
        if (knownProxies.Count == 0)
        {
            return;
        }
        o.KnownProxies.Clear();
        // Once proxies are listed, only those exact addresses are believed; the default loopback
        // entries are removed too.
        o.KnownIPNetworks.Clear();
        foreach (string proxy in knownProxies)
        {
            // IPAddress.Parse throws on a malformed entry, so a bad proxy address fails the setup.
            o.KnownProxies.Add(IPAddress.Parse(proxy));
        }
    }
}

/// <summary>
/// Keeps the last configuration that validated when a changed file is broken: the server keeps serving with the
/// configuration it had, and the log records the error instead of the process stopping. A valid change takes over at once.
/// </summary>
public sealed class LastGoodOptionsMonitor<T> : IOptionsMonitor<T> where T : class
{
    private readonly IOptionsMonitor<T> _inner;
    private readonly ILogger<LastGoodOptionsMonitor<T>> _log;
    private readonly object gate;
    private T lastGood;
    private bool warned;

    public LastGoodOptionsMonitor(IOptionsMonitor<T> inner, ILogger<LastGoodOptionsMonitor<T>> log)
    {
        _inner = inner;
        _log = log;
        gate = new object();
    }

    public T CurrentValue => Get(Options.DefaultName);

    public T Get(string name)
    {
        try
        {
            T value = _inner.Get(name);
            lock (gate)
            {
                // Every successful read replaces the fallback and re-arms the warning, so a later
                // broken change is logged again.
                lastGood = value;
                warned = false;
            }
            return value;
        }
        catch (OptionsValidationException e)
        {
            lock (gate)
            {
                // Before any successful read there is nothing to return, so the validation
                // exception propagates.
                if (lastGood is null)
                {
                    throw; // there is no earlier valid configuration to fall back on.
                }
                // Logged once per broken period; repeated reads of the same bad configuration do
                // not flood the log.
                if (!warned)
                {
                    warned = true;
                    _log.LogError("The changed configuration was rejected and ignored; the previous configuration stays in force: {Errors}",
                        string.Join("; ", e.Failures));
                }
                return lastGood;
            }
        }
    }

    /// <summary>
    /// Listeners are passed straight through and still see the changed values directly, rejected
    /// ones included.
    /// </summary>
    public IDisposable? OnChange(Action<T, string?> listener) => _inner.OnChange(listener);
}
