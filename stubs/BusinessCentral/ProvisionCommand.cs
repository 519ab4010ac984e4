using System.Globalization;
using JalnoBex.Client.Core;

namespace BusinessCentral;

/// <summary>
/// The <c>provision</c> verb: what "Connect This PC" hands over, the <c>CPSRC1:</c> string (printed)
/// and, with --out, a .cpsource file holding it, for the key the <c>cprint</c> verb signs with.
/// </summary>
internal static class ProvisionCommand
{
    public const string Help = """
        BusinessCentral provision --tenant <id> --environment <name> --key-id <id> --key <base64> [--user <name>] [--user-id <id>]
            [--tenant-name <name>] [--expires <ISO 8601>] [--version <1|2>] [--out <file.cpsource>]
          Without --expires the string expires in 24 hours. Version 1 carries no user and no expiry.
        """;

    public static int Run(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 == args.Length)
                return Fail("Missing value for " + args[i] + ".");
            options[args[i]] = args[i + 1];
        }

        string? Get(string name) => options.GetValueOrDefault(name);
        if (Get("--tenant") is not { } tenant || Get("--environment") is not { } environment || Get("--key-id") is not { } keyId || Get("--key") is not { } key)
            return Fail("Give --tenant, --environment, --key-id and --key.");

        int version = Get("--version") is { } v ? int.Parse(v, CultureInfo.InvariantCulture) : 2;
        string text = new Provisioning
        {
            Version = version,
            TenantId = tenant,
            TenantName = Get("--tenant-name"),
            Environment = environment,
            UserName = version < 2 ? null : Get("--user"),
            UserId = version < 2 ? null : Get("--user-id") ?? Get("--user"),
            KeyId = keyId,
            Secret = Convert.FromBase64String(key),
            Expires = version < 2 ? null : Get("--expires") is { } expires ? DateTimeOffset.Parse(expires, CultureInfo.InvariantCulture) : DateTimeOffset.UtcNow.AddHours(24),
        }.ToText();
        if (Get("--out") is { } output)
            File.WriteAllText(output, text);
        Console.WriteLine(text);
        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine(Help);
        return 2;
    }
}
