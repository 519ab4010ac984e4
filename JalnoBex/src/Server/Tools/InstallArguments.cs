/*
 * Parses the arguments of --init-data style commands. ParseNamed turns strict "--name value" pairs
 * into a dictionary with case-insensitive keys, and Required takes a mandatory, non-blank value
 * out of that dictionary. ParsePrinters splits a "queue=printer" list into pairs. Every problem is
 * reported as an ArgumentException whose message can be shown as it stands.
 */
namespace JalnoBex.Server.Tools;

/// <summary>Parsing of the --init-data command line.</summary>
public static class InstallArguments
{
    /// <summary>Parses --name value pairs. A flag without a value, or a name given twice, is an error.</summary>
    public static Dictionary<string, string> ParseNamed(IEnumerable<string> args)
    {
        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var items = args.ToList();
        for (var i = 0; i < items.Count; i++)
        {
            // A bare value, or "--" with no name, is rejected.
            if (!items[i].StartsWith("--", StringComparison.Ordinal) || items[i].Length < 3)
            {
                throw new ArgumentException($"Unexpected argument '{items[i]}'.");
            }

            var name = items[i][2..];
            // A next argument starting with "--" counts as a missing value, so a value can never
            // begin with "--".
            if (i + 1 >= items.Count || items[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException($"--{name} needs a value.");
            }

            // Keys ignore case, so "--Path x --path y" counts as the same name given twice.
            if (!named.TryAdd(name, items[++i]))
            {
                throw new ArgumentException($"--{name} was given twice.");
            }
        }

        return named;
    }

    /// <summary>Turns "queue=printer;other=printer" into Printers configuration entries.</summary>
    public static List<(string Queue, string SystemName)> ParsePrinters(string spec)
    {
        var printers = new List<(string Queue, string SystemName)>();
        // For example "A=HP 1; B=Laser ;" gives ("A", "HP 1") and ("B", "Laser"). Empty entries
        // are dropped, so an empty spec gives an empty list.
        foreach (var definition in spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = definition.IndexOf('=');
            // A separator before index 1 means there is no '=' or the queue name is empty, and one
            // at the end means an empty printer name. Only the first '=' splits, so a printer name
            // may contain '='.
            if (separator < 1 || separator == definition.Length - 1)
            {
                throw new ArgumentException($"Printer '{definition}' must be written Queue=printer name.");
            }

            var queue = definition[..separator].Trim();
            // Duplicate queues are detected ignoring case.
            if (printers.Any(r => string.Equals(r.Queue, queue, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"Queue '{queue}' is listed twice.");
            }

            printers.Add((queue, definition[(separator + 1)..].Trim()));
        }

        return printers;
    }

    /// <summary>
    /// A missing, empty or whitespace-only value all give the same "is required" error.
    /// </summary>
    public static string Required(IReadOnlyDictionary<string, string> options, string name) =>
        options.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException($"--{name} is required.");
}
