/*
 * Immutable whole-job result record; when omitted, Documents and RetryFile default to null, Pages
 * to zero and KeepFile to false.
 */
using System.Collections.Generic;

namespace JalnoBex.Client.Core
{
    public sealed record JobResult(
        JobOutcome Outcome,
        string Message,
        int Pages = 0,
        IReadOnlyList<DocumentResult>? Documents = null,
        string? RetryFile = null,
        bool KeepFile = false);
}
