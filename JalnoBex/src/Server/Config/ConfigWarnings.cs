using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace JalnoBex.Server.Config;

/// <summary>
/// The warnings the start-up reports once: a setting a previous version supported and that does nothing now, so the
/// person reading the log knows it has no effect.
/// </summary>
public static class ConfigWarnings
{
    public static IReadOnlyList<string> RemovedSettings(IConfiguration configuration)
    {
        var warnings = new List<string>();
        foreach (IConfigurationSection printer in configuration.GetSection("LocalPrint").GetSection("Printers").GetChildren())
        {
            // The printer's Queue value names it in the warning; without one the section key is
            // used.
            string name = printer["Queue"] ?? printer.Key;
            // The key is matched ignoring case, as configuration keys are.
            if (printer.GetChildren().Any(c => string.Equals(c.Key, "FormFill", StringComparison.OrdinalIgnoreCase)))
            {
                warnings.Add($"Printer '{name}': the setting FormFill is no longer used (the PDF engine is called directly and "
                           + "does not fill form fields); remove it from appsettings.json.");
            }
        }
        return warnings;
    }
}
