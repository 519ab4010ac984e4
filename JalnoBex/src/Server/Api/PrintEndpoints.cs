using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoBex.Core;
using JalnoBex.Pdf;
using JalnoBex.Protocol;
using JalnoBex.Server.Config;
using JalnoBex.Server.Printing;
using JalnoBex.Server.Security;
using JalnoBex.Server.Spool;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Api;

/// <summary>The print API. /api/* is guarded by an API key; /health is always open.</summary>
public static class PrintEndpoints
{
    public const string CprintRoute = "/api/print/cprint";
    public const string CprintContentType = "application/vnd.pelleno.cprint";

    /// <summary>Optional routing hint. A .cprint file normally names its printer inside itself.</summary>
    public const string QueueHeader = "X-Printer-Queue";

    private static bool IsCprintContentType(string? contentType)
    {
        // Parameters such as charset are ignored. A null header gives null here and fails both
        // comparisons.
        var media = contentType?.Split(';')[0].Trim();
        return string.Equals(media, CprintContentType, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(media, "application/zip", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly JsonSerializerOptions ResultJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static async Task<IResult> PrintCprint(HttpContext http)
    {
        var auth = Authenticate(http);
        if (auth.Key is null) return auth.Rejection!;

        var sp = http.RequestServices;
        var options = sp.GetRequiredService<IOptionsMonitor<LocalPrintOptions>>().CurrentValue;
        var limits = options.Limits;
        var ct = http.RequestAborted;

        if (!IsCprintContentType(http.Request.ContentType))
            return Problem(415, "Content-Type must be application/vnd.pelleno.cprint or application/zip.");

        // A declared length over the limit is refused before any reading. Bodies with no declared
        // length are caught later by the running count in ReadBody.
        if (http.Request.ContentLength > limits.MaxBodyBytes)
            return Problem(413, "Request body too large.");

        byte[] blob;
        try { blob = await ReadBody(http.Request, limits.MaxBodyBytes, ct); }
        catch (BodyTooLargeException)
        {
            return Problem(413, "Request body too large.");
        }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException ex) when (ex.StatusCode == 413)
        {
            return Problem(413, "Request body too large.");
        }

        var extractLimits = new JobLimits(
            limits.MaxPdfBytes,
            256,
            limits.MaxDocumentsPerRequest,
            limits.MaxBodyBytes);

        JobView job;
        try
        {
            var archive = CprintJob.Parse(blob, extractLimits);
            job = JobView.FromCprint(
                archive, extractLimits, TimeProvider.System.GetUtcNow(), limits.MaxJobAge,
                ServerReader);
        }
        catch (JobRejectedException ex)
        {
            return Problem(400, "The .cprint file was rejected.", ex.Message);
        }

        // The saved .cprint already names its printer; this header, when present, overrides it.
        var headerQueue = http.Request.Headers[QueueHeader].ToString();

        // Keyed by key + job + routing: the same file from two keys, or sent to two queues, is two distinct print requests.
        var jobId = job.Id;
        // The hex SHA-256 of the body plus the header queue forms the fingerprint, so a changed
        // body, or the same body sent with a different header queue, is not treated as a replay of
        // the first request.
        var fingerprint = Convert.ToHexString(SHA256.HashData(blob)) + "|" + headerQueue;
        LedgerResult result;
        bool replayed;
        try
        {
            var ledger = sp.GetRequiredService<JobLedger>();
            (result, replayed) = await ledger.RunOnce(
                auth.Key.Id, jobId.ToString("N"), fingerprint,
                () => ProcessCprint(sp, options, auth.Key, job, headerQueue, CancellationToken.None),
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }

        http.Response.Headers["X-Job-Id"] = jobId.ToString();
        if (replayed) http.Response.Headers["X-Idempotent-Replay"] = "true";
        if (result.RetryAfterSeconds is { } retryAfter)
            http.Response.Headers.RetryAfter = retryAfter.ToString();

        return Results.Text(result.Body, result.ContentType, Encoding.UTF8, result.StatusCode);
    }

    // ---- job execution -------------------------------------------------

    private static async Task<LedgerResult> ProcessCprint(
        IServiceProvider sp,
        LocalPrintOptions options,
        ApiKeyOptions key,
        JobView job,
        string headerQueue,
        CancellationToken ct)
    {
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("JalnoBexServer.Print");
        var registry = sp.GetRequiredService<PrinterRegistry>();
        var limits = options.Limits;

        // Plan everything first, in two phases:
        // 1. Validate every document and resolve its printer. Any failure → reject the whole job, print nothing.
        // 2. Write every output file, then every spool file. A spool failure → write no more, complete any spool file already written.
        var plan = new List<Planned>();
        foreach (var doc in job.Documents)
        {
            // A non-empty header overrides every document's own printer. An empty header falls
            // back to the document's target, and a null target becomes "" and is rejected just
            // below.
            var queue = headerQueue.Length > 0 ? headerQueue : doc.Printing.Printer() ?? "";
            if (queue.Length == 0 || queue.Length > 256)
                return Failure(400, "No printer queue: send X-Printer-Queue or set the printer name in the file.");

            // The allow-list check comes before the registry lookup. An unauthorized queue and an
            // unknown queue both give the same 404, so a key can't probe for queue names.
            var printer = ApiKeyStore.IsAllowed(key, queue) ? registry.Resolve(queue) : null;
            if (printer is null)
            {
                // The queue name comes from the client, so control characters are stripped and it
                // is cut to 200 chars before logging.
                log.LogWarning("Rejected: unknown or unauthorized queue {Queue} for key {KeyId}", Clean(queue), key.Id);
                return Failure(404, "Unknown printer queue.");
            }

            // Only the three listed outcomes reject the document. Any other result falls through
            // to the page-count check.
            switch (PdfValidator.Validate(doc.Pdf, out var pages))
            {
                case PdfCheck.NotPdf: return Failure(400, "Content is not a PDF.");
                case PdfCheck.Truncated: return Failure(400, "PDF is truncated.");
                case PdfCheck.Encrypted: return Failure(422, "Encrypted PDFs are not supported.");
            }
            if (pages > limits.MaxPages) return Failure(400, "PDF has too many pages.");

            plan.Add(new Planned(doc, queue, printer, FileNameSanitizer.Sanitize(doc.Name), pages));
        }

        var dispatcher = sp.GetRequiredService<PrintDispatcher>();
        // This is checked after validation but before any file is written, so a shutdown refusal
        // leaves no output or spool files behind.
        if (dispatcher.IsDraining) return Failure(503, "Server is shutting down.");

        // Keep one batch from turning into an unbounded wait: count what will be queued
        // per printer and refuse the whole batch before saving or spooling anything. A job that
        // is only saved is never queued.
        var perPrinter = plan.GroupBy(p => p.Printer.SystemName, StringComparer.OrdinalIgnoreCase)
                             .Max(g => g.Sum(d => d.Document.Printing.Copies));
        if (options.Output.Mode != OutputMode.SaveToFolder && perPrinter > limits.MaxQueuePerPrinter)
            return Failure(422,
                $"The request needs {perPrinter} print jobs on one printer; the limit is {limits.MaxQueuePerPrinter}. " +
                "Send fewer documents or copies per request.");

        // SaveToFolder mode (or dual mode): write the files. Whether the job also prints is decided
        // by this server's config, never by anything the sender wrote into its file.
        var output = options.Output;
        var saved = new List<string>();
        if (output.Mode != OutputMode.Print)
        {
            var sink = sp.GetRequiredService<SaveToFolderSink>();
            foreach (var p in plan)
            {
                var id = SpoolStore.NewJobId();
                try { await sink.SaveAsync(id, p.SafeName, p.Document.Pdf, ct); }
                catch (OutputFullException) { return Failure(507, "The output folder is full."); }
                saved.Add(id);
            }
            // In SaveToFolder mode the job ends here with 200, and the spooling below never runs.
            if (output.Mode == OutputMode.SaveToFolder)
                return Success(StatusCodes.Status200OK, job, plan, "saved", [.. saved]);
        }

        var spool = sp.GetRequiredService<SpoolStore>();
        var printJobs = new List<PrintJob>();
        var jobIds = new List<string>();
        foreach (var p in plan)
        {
            for (var copy = 0; copy < p.Document.Printing.Copies; copy++)
            {
                var id = SpoolStore.NewJobId();
                try
                {
                    var meta = await spool.SaveAsync(id, p.SafeName, p.Printer.Queue, key.Id, p.Document.Pdf, ct, job.Watermark);
                    printJobs.Add(new PrintJob(meta, p.Printer));
                    jobIds.Add(id);
                }
                catch (SpoolFullException)
                {
                    // Roll back the whole batch: nothing printed, nothing left in the spool.
                    foreach (var written in jobIds) spool.Complete(written);
                    return TooBusyResult();
                }
            }
        }

        IReadOnlyList<Task<PrintOutcome>>? tasks;
        try
        {
            tasks = dispatcher.EnqueueBatch(printJobs);
        }
        catch (DrainingException)
        {
            // The batch was never accepted, so every spool file for this job is released before
            // reporting 503.
            foreach (var id in jobIds) spool.Complete(id);
            return Failure(503, "Server is shutting down.");
        }

        // A null batch means the dispatcher refused it for capacity, which is handled the same way
        // as a full spool.
        if (tasks is null)
        {
            foreach (var id in jobIds) spool.Complete(id);
            return TooBusyResult();
        }

        log.LogInformation("Job {JobId} accepted: {Documents} document(s), {Prints} print job(s) (key {KeyId})",
            job.Id, plan.Count, jobIds.Count, key.Id);

        // Return as soon as the files are spooled; the worker prints them.
        if (options.Printing.Mode == PrintMode.Async)
            return Success(StatusCodes.Status202Accepted, job, plan, "queued", [.. jobIds]);

        try
        {
            await Task.WhenAll(tasks).WaitAsync(ct);
            return Success(StatusCodes.Status200OK, job, plan, "printed", [.. jobIds]);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The underlying document failure surfaces through the batch task. Report its stable
            // cause instead of whichever task in the batch happens to notice cancellation first.
            var cause = tasks.Where(t => t.IsFaulted).Select(t => t.Exception!.GetBaseException()).FirstOrDefault()
                        ?? ex;
            switch (cause)
            {
                case PdfRejectedException: return Failure(422, "The PDF could not be rendered.");
                case PrintTimeoutException: return Failure(504, "The printer did not accept the job in time.");
                case PrintFailedException: return Failure(502, "The print spooler rejected the job.");
                case DrainingException: return Failure(503, "Server is shutting down; the job will resume after restart.");
                default:
                    // Only unrecognized failures are logged with the exception. The mapped cases
                    // above return a fixed message.
                    log.LogError(cause, "Job {JobId} failed unexpectedly", job.Id);
                    return Failure(502, "Printing failed.");
            }
        }
    }

    private static LedgerResult Success(int status, JobView job, List<Planned> plan,
        string state, string[] jobIds)
    {
        var body = JsonSerializer.Serialize(new
        {
            jobId = job.Id,
            state,
            documents = plan.Select(p => new { name = p.SafeName, queue = p.Queue, pages = p.Pages, copies = p.Document.Printing.Copies }),
            jobs = jobIds,
        }, ResultJson);
        return new LedgerResult(status, "application/json", body);
    }

    private static LedgerResult Failure(int status, string title, string? detail = null)
    {
        var body = JsonSerializer.Serialize(new { type = "about:blank", title, status, detail }, ResultJson);
        return new LedgerResult(status, "application/problem+json", body);
    }

    /// <summary>
    /// This takes the Failure body and adds a 30-second Retry-After, which PrintCprint copies into
    /// the response header.
    /// </summary>
    private static LedgerResult TooBusyResult() =>
        Failure(StatusCodes.Status429TooManyRequests, "The printer queue is full.") with
        {
            RetryAfterSeconds = 30
        };

    private static ReaderProgram ServerReader { get; } =
        new("server", AppVersion.Current(),
            "Update the JalnoBex Server.",
            "Update the JalnoBex Server.");

    private sealed record Planned(
        CprintDocument Document,
        string Queue,
        PrinterOptions Printer,
        string SafeName,
        int Pages);

    // ---- discovery endpoints (also API-key-gated, nothing special) ------

    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Text("ok"));
        app.MapGet("/api/ping", Ping);
        app.MapGet("/api/printers", ListPrinters);
        app.MapGet("/api/jobs/{id}", GetJob);
        PairEndpoint.Map(app);

        app.MapPost(CprintRoute, (Delegate)PrintCprint);
    }

    /// <summary>Shared API-key gate for the endpoints above, with the same failed-attempt throttling as /api/print/cprint.</summary>
    internal static Authenticated Authenticate(HttpContext http)
    {
        var throttle = http.RequestServices.GetRequiredService<AuthThrottle>();
        // Throttling is per remote IP and is checked before the key is looked at, so a throttled
        // client gets 429 even when its key is valid.
        if (throttle.Check(http.Connection.RemoteIpAddress) is { } wait)
        {
            http.Response.Headers.RetryAfter = wait.ToString();
            return new Authenticated(null, Problem(StatusCodes.Status429TooManyRequests,
                "Too many failed attempts."));
        }

        var key = http.RequestServices.GetRequiredService<ApiKeyStore>()
            .Authenticate(http.Request.Headers["X-ApiKey"].ToString());
        if (key is not null)
        {
            http.RequestServices.GetService<KeyUsageTracker>()?.Record(key.Id);
            return new Authenticated(key, null);
        }
        // Only failed authentications count toward the throttle. A successful one records usage
        // for the key instead.
        throttle.RecordFailure(http.Connection.RemoteIpAddress);
        return new Authenticated(null, Problem(StatusCodes.Status401Unauthorized, "Missing or invalid API key."));
    }

    private static IResult Ping(HttpContext http)
    {
        var auth = Authenticate(http);
        return auth.Rejection ?? Results.Json(new { status = "ok" });
    }

    /// <summary>The queues this key may print to, straight from the server config. Clients fetch this instead of hardcoding names.</summary>
    private static IResult ListPrinters(
        HttpContext http,
        IOptionsMonitor<LocalPrintOptions> options,
        PrinterAvailability availability)
    {
        var auth = Authenticate(http);
        if (auth.Key is null) return auth.Rejection!;

        // Only advertise printers this key may actually use — the same filter the print path applies,
        // so a client never discovers a queue it can't print to.
        var printers = options.CurrentValue.Printers
            .Where(p => p.Enabled && ApiKeyStore.IsAllowed(auth.Key, p.Queue))
            .ToList();
        // Only the exact value "1" turns on the detailed form. Anything else returns the plain
        // list of queue names.
        if (http.Request.Query["detail"] == "1")
            return Results.Json(printers.Select(p => new
            {
                queue = p.Queue,
                // The system name stays out: it's a host detail the client has no business knowing.
                description = p.Description ?? "",
                available = availability.IsAvailable(p.SystemName)
            }));
        return Results.Json(printers.Select(p => p.Queue));
    }

    private static IResult GetJob(HttpContext http, string id, PrintDispatcher dispatcher)
    {
        var auth = Authenticate(http);
        if (auth.Key is null) return auth.Rejection!;

        var state = dispatcher.StatusOf(id);
        return state is null ? Problem(StatusCodes.Status404NotFound, "Not found.") : Results.Json(new { id, state });
    }

    internal static IResult TooBusy() => new RetryAfterResult(Problem(StatusCodes.Status429TooManyRequests, "The printer queue is full."), 30);

    internal sealed record Authenticated(ApiKeyOptions? Key, IResult? Rejection);

    /// <summary>Adds a Retry-After header to any result.</summary>
    private sealed class RetryAfterResult(IResult inner, int seconds) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.Headers.RetryAfter = seconds.ToString();
            return inner.ExecuteAsync(httpContext);
        }
    }

    internal static async Task<byte[]> ReadBody(HttpRequest request, long max, CancellationToken ct)
    {
        // The initial capacity is capped at max so a declared Content-Length can't force a big
        // allocation. A missing or zero length starts the stream at zero capacity, and it grows as
        // data arrives.
        var length = request.ContentLength is > 0 and var n ? (int)Math.Min(n, max) : 0;
        using var ms = new MemoryStream(length);
        var buffer = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
        {
            // The total is checked before each write, so a chunked body with no Content-Length
            // still can't grow the buffer past max. A body of exactly max bytes is accepted.
            if (ms.Length + read > max) throw new BodyTooLargeException();
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    internal sealed class BodyTooLargeException : Exception;

    /// <summary>
    /// This drops control characters and keeps at most 200 of what remains, for safe inclusion in
    /// log lines.
    /// </summary>
    internal static string Clean(string value) =>
        new(value.Where(c => !char.IsControl(c)).Take(200).ToArray());

    internal static IResult Problem(int status, string title) => Results.Problem(title: title, statusCode: status);

    private static IResult Problem(int status, string title, string? detail) =>
        Results.Problem(detail: detail, title: title, statusCode: status);
}
