/*
 * Chooses between fitting content to the page and keeping its actual size.
 */
namespace JalnoBex.Server.Config;

public enum PageScaling
{
    FitToPage,
    Actual,
}
