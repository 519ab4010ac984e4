/*
 * Immutable per-document result record; Pages defaults to zero when the caller omits it.
 */
using System;

namespace JalnoBex.Client.Core
{
    public sealed record DocumentResult(
        int Index,
        string Name,
        JobOutcome Outcome,
        string Message,
        int Pages = 0);
}
