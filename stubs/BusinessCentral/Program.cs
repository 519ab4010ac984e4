// Stand-in for the cloud sender, Business Central, which cannot be had here. It writes what
// Business Central hands over, in the formats JalnoBex.Core / JalnoBex.Protocol define: .cprint
// packages (through the project's own DocumentWriter) and trusted-source provisioning.
using BusinessCentral;

return args.FirstOrDefault() switch
{
    "cprint" => CprintCommand.Run(args[1..]),
    "provision" => ProvisionCommand.Run(args[1..]),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine(CprintCommand.Help);
    Console.Error.WriteLine(ProvisionCommand.Help);
    return 2;
}
