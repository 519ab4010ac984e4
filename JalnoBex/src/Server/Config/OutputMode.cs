/*
 * Selects whether output is printed, saved to a folder, or both.
 */
namespace JalnoBex.Server.Config;

public enum OutputMode
{
    Print,
    SaveToFolder,
    Both,
}
