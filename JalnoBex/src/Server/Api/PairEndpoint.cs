using System.Net;
using System.Text.Json;
using JalnoBex.Server.Config;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Api;

/// <summary>
/// <c>POST /api/pair</c> - redeem a pairing code into a long-term API key.
///
/// The code is the only credential this endpoint accepts, and the response is
/// never cached.
/// </summary>
internal static class PairEndpoint
{
    public const string Route = "/api/pair";

    // The body is a code and an optional label; this is generous.
    private const long MaxBody = 2048;

    // Deliberately identical for "invalid code", "already used", "expired" and
    // any other failure, so the endpoint cannot be used as a code oracle.
    // A host mismatch gets the same answer.
    private const string Invalid = "The pairing code is not valid or has expired.";

    public static void Map(WebApplication app)
        => app.MapPost(Route, (Delegate)Pair);

    private static async Task<IResult> Pair(HttpContext http)
    {
        // Responses carry an API key; they must not be stored by anything in the
        // path. Cache-Control alone does not stop some proxies - it needs Pragma too.
        http.Response.Headers.CacheControl = "no-store";
        http.Response.Headers.Pragma = "no-cache";

        var client = http.Connection.RemoteIpAddress;

        // Enrollment over plain HTTP could hand the code and the resulting API key
        // to anything on the network; loopback is the one plaintext path allowed.
        if (!http.Request.IsHttps && (client is null || !IPAddress.IsLoopback(client)))
            return PrintEndpoints.Problem(400, "HTTPS is required.");

        var sp = http.RequestServices;
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("JalnoBexServer.Pair");
        var throttle = sp.GetRequiredService<PairThrottle>();

        // Every attempt is reserved before the body is read, so concurrent
        // guesses are all counted.
        if (throttle.TryReserve(client) is { } wait)
        {
            http.Response.Headers.RetryAfter = wait.ToString();
            return PrintEndpoints.Problem(429, "Too many failed attempts. Try again later.");
        }

        var options = sp.GetRequiredService<IOptionsMonitor<LocalPrintOptions>>().CurrentValue;
        if (options.Pairing.RequireHostMatch
            && !PairHostPolicy.Matches(PairHostPolicy.Expected(options), http.Request.Host.Host))
        {
            log.LogWarning("Pairing attempt refused from {Client}: not addressed to this server", client);
            // A host mismatch returns the same text as an invalid code, so the response does not
            // reveal which check failed.
            return PrintEndpoints.Problem(400, Invalid);
        }

        (string? code, string? label) body;
        try
        {
            body = ParseBody(await PrintEndpoints.ReadBody(http.Request, MaxBody, http.RequestAborted));
        }
        catch (PrintEndpoints.BodyTooLargeException)
        {
            // An oversized body stays counted as a failure.
            return PrintEndpoints.Problem(413, "The request is too large.");
        }

        var pairing = sp.GetRequiredService<PairingService>();

        PairingResult? result;
        bool unavailable;
        // A missing or malformed code arrives as null and is left to the store to reject.
        try { (result, unavailable) = pairing.Redeem(body.code!, body.label); }
        catch (PairingStoreException e)
        {
            // Only the service failed; the attempt is not held against the client.
            throttle.Refund(client);
            log.LogError(e, "Pairing store unavailable");
            return PrintEndpoints.Problem(503, "Pairing is temporarily unavailable.");
        }

        if (result is null)
        {
            // The code was valid but the key could not be stored: the code is
            // still usable once persistence works again, so this is not a guess.
            if (unavailable)
            {
                // The attempt is refunded because the code was valid but could not be persisted,
                // so it was not a guess.
                throttle.Refund(client);
                return PrintEndpoints.Problem(503, "Pairing is temporarily unavailable.");
            }

            log.LogWarning("Pairing attempt refused from {Client}", client);
            return PrintEndpoints.Problem(400, Invalid);
        }

        // A successful pairing does not count as a failed attempt.
        throttle.Refund(client);

        return Results.Json(new { result.ApiKey, result.KeyId, result.Queues });
    }

    /// <summary>
    /// Reads only the two documented fields; anything else is ignored.
    /// </summary>
    private static (string? Code, string? Label) ParseBody(byte[] body)
    {
        try
        {
            // MaxDepth 3 limits nesting for a body that needs only one flat object.
            using var doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 3 });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);

            string? code = null, label = null;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Non-string values for code or label are ignored, leaving the field null.
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                if (p.NameEquals("code")) code = p.Value.GetString();
                else if (p.NameEquals("label"))
                {
                    var value = p.Value.GetString();
                    // An over-long label is dropped rather than truncated, so the code's own label
                    // or the "paired" default applies instead.
                    label = value is { Length: <= 40 } ? value : null;
                }
            }
            return (code, label);
        }
        catch (JsonException)
        {
            // Malformed JSON is handled like an empty body and ends as an invalid-code answer.
            return (null, null);
        }
    }
}
