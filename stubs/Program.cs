// Stand-in, not the real program: one console program that plays the runtime (rdev.exe), the
// agent service (rdev-agent.exe), their update helper and the web portal's pairing approval, so
// that both apps run end to end without them. See the README.
using Obritra.Stubs;

var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "rdev");
return args switch
{
    ["desktop-host"] => await DesktopHost.RunAsync(),
    ["agent-service"] => await AgentService.RunAsync(),
    [] when name.Equals("rdev-agent", StringComparison.OrdinalIgnoreCase) => await AgentService.RunAsync(),
    ["update", "check" or "download", "--json"] => UpdateHelper.Run(args[1]),
    ["approve", var address] => await PortalApproval.RunAsync(address),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: rdev desktop-host | agent-service | update check|download --json | approve <verification address>");
    return 2;
}
