using System.Globalization;
using JalnoBex.Core;
using JalnoBex.Protocol;

namespace BusinessCentral;

/// <summary>The <c>cprint</c> verb: writes a .cprint package from PDFs, as Business Central sends one.</summary>
internal static class CprintCommand
{
    public const string Help = """
        BusinessCentral cprint --out <file.cprint> [--key <base64> --key-id <id>] [--tenant <id>] [--environment <name>]
            [--company <name>] [--title <text>] [--watermark <text>] [--printer <job printer hint>] [--id <guid>]
            [--created <ISO 8601>] [--format <n>] [--requires <server|client>=<version>]
            [--doc-printer <name>] [--copies <n>] [--confirm] <file.pdf> [[--doc-printer …] [--copies …] [--confirm] <file.pdf> …]
          Without --key the package is unsigned. --doc-printer, --copies and --confirm apply to the PDFs after them.
        """;

    public static int Run(string[] args)
    {
        var options = new Dictionary<string, string>();
        var requires = new Dictionary<string, string>();
        var documents = new List<CprintDocument>();
        string? docPrinter = null;
        int copies = 1;
        bool confirm = false;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                documents.Add(new CprintDocument(Path.GetFileName(arg), new PrintHints(docPrinter, copies, confirm), File.ReadAllBytes(arg)));
                continue;
            }

            if (arg == "--confirm")
            {
                confirm = true;
                continue;
            }

            if (i + 1 == args.Length)
                return Fail("Missing value for " + arg + ".");
            string value = args[++i];
            switch (arg)
            {
                case "--doc-printer": docPrinter = value; break;
                case "--copies": copies = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--requires":
                    var parts = value.Split('=', 2);
                    if (parts.Length != 2)
                        return Fail("--requires takes <reader>=<version>.");
                    requires[parts[0]] = parts[1];
                    break;
                default: options[arg] = value; break;
            }
        }

        string? Get(string name) => options.GetValueOrDefault(name);
        if (Get("--out") is not { } output || documents.Count == 0)
            return Fail("Give --out and at least one PDF.");
        if ((Get("--key") is null) != (Get("--key-id") is null))
            return Fail("--key and --key-id go together.");

        string id = Get("--id") ?? Guid.NewGuid().ToString("D");
        byte[] package = DocumentWriter.Write(
            Get("--key-id"), Get("--key") is { } key ? Convert.FromBase64String(key) : null, id,
            Get("--created") is { } created ? DateTimeOffset.Parse(created, CultureInfo.InvariantCulture) : DateTimeOffset.UtcNow,
            Get("--tenant") ?? "", Get("--environment") ?? "", Get("--printer") ?? "", Get("--title") ?? "", documents,
            Get("--watermark"), Get("--format") is { } format ? int.Parse(format, CultureInfo.InvariantCulture) : JobView.FormatVersion,
            Get("--company"), requires.Count > 0 ? requires : null);
        File.WriteAllBytes(output, package);
        Console.WriteLine(id);
        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine(Help);
        return 2;
    }
}
