using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <param name="Name">Null when no printer could be chosen; <see cref="Error"/> then explains why.</param>
public sealed record PrinterChoice(string? Name, string? Error)
{
    public static PrinterChoice Ok(string name) => new(name, null);
    /// <summary>
    /// Fail always gives a null name, which callers test to detect a failed choice.
    /// </summary>
    public static PrinterChoice Fail(string error) => new(null, error);
}
