/*
 * Pairs a spooled job's metadata with its printer options, records an outcome's job id, status and
 * page count, and declares two exceptions that carry no extra data.
 */
using JalnoBex.Server.Config;
using JalnoBex.Server.Spool;

namespace JalnoBex.Server.Printing;

public sealed record PrintJob(SpoolMeta Meta, PrinterOptions Printer);

public sealed record PrintOutcome(string JobId, string Status, int Pages);

public sealed class DrainingException : Exception;
public sealed class PrintTimeoutException : Exception;
