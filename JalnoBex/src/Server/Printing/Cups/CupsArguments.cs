using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using JalnoBex.Server.Config;

namespace JalnoBex.Server.Printing.Cups;

/// <summary>What may reach the CUPS commands from the configuration, and the <c>lp</c> argument list.</summary>
public static partial class CupsArguments
{
    /// <summary>The sheets a media name is chosen from: CUPS names, portrait, hundredths of an inch.</summary>
    private static readonly (string Name, int Width, int Height)[] Papers =
        [("A4", 827, 1169), ("Letter", 850, 1100), ("Legal", 850, 1400), ("A3", 1169, 1654), ("A5", 583, 827)];

    /// <summary>Letters, digits, '.', '_' and '-' (CUPS allows at most 127 characters in a queue name).</summary>
    public static bool IsValidQueue(string? name) => name is { Length: <= 127 } && SafeName().IsMatch(name);

    /// <summary>A PPD <c>PageSize</c> keyword such as <c>Custom.100x50mm</c>.</summary>
    public static bool IsValidMedia(string? media) => media is { Length: <= 127 } && SafeName().IsMatch(media);

    /// <summary>One <c>-o</c> entry: name=value without spaces.</summary>
    public static bool IsValidExtraOption(string? option) => option is not null && ExtraOption().IsMatch(option);

    /// <summary>A PDF number: invariant culture, never an exponent.</summary>
    public static string FormatPoints(double points) => points.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// <c>lp</c>'s arguments for one file: queue, copies, title, the media (<see cref="PrinterOptions.CupsMedia"/>
    /// when set, else the sheet that matches the first page, else a custom size), the scaling, then every
    /// <see cref="PrinterOptions.CupsOptions"/> entry, so the administrator's options win.
    /// </summary>
    public static List<string> Lp(PrinterOptions printer, string title, int copies, SizeF firstPagePoints, string file)
    {
        var paper = PaperSelection.Choose(firstPagePoints, Papers);
        var media = !string.IsNullOrWhiteSpace(printer.CupsMedia) ? printer.CupsMedia
            : paper.MatchedName ?? $"Custom.{FormatPoints(paper.Width * 0.72)}x{FormatPoints(paper.Height * 0.72)}";
        List<string> args =
        [
            "-d", printer.SystemName, "-n", copies.ToString(CultureInfo.InvariantCulture), "-t", title,
            "-o", "media=" + media,
            "-o", printer.Scaling == PageScaling.Actual ? "print-scaling=none" : "print-scaling=fit",
        ];
        foreach (var option in printer.CupsOptions ?? [])
            args.AddRange(["-o", option]);
        args.Add(file);
        return args;
    }

    [GeneratedRegex(@"^[A-Za-z0-9._-]+\z")]
    private static partial Regex SafeName();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*=[^\s\p{C}]+\z")]
    private static partial Regex ExtraOption();
}
