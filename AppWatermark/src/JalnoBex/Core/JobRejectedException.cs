using App.Watermark;

namespace JalnoBex.Core;

/// <summary>
/// A package that is refused, with a message the user can act on. <see cref="KeepFile"/> says the
/// file may print later unchanged (a newer format or version than this reader), so it is worth keeping.
/// </summary>
public sealed class JobRejectedException(string message, Exception? inner, bool keepFile = false) : WatermarkException(message, inner)
{
    public bool KeepFile { get; } = keepFile;
}
