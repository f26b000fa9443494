using NorveTix.Core.Dns;
using NorveTix.DnsBroker;

// The broker changes system DNS settings, so it runs elevated (root off Windows).
if (!Environment.IsPrivilegedProcess) {
    Console.Error.WriteLine("NorveTix DNS broker must run elevated.");
    return 1;
}

var handler = new DnsProtectionCommandHandler(
    new DnsRelayRuntime(),
    new WindowsDnsInterfaceManager(),
    new DnsProtectionStateStore(DnsProtectionProtocol.StateFilePath),
    TimeProvider.System,
    TimeSpan.FromMinutes(2));
// State left by a crash is restored before the first client command.
var recovered = await handler.HandleAsync(new DnsProtectionPipeRequest(DnsProtectionCommand.Recover), CancellationToken.None);
DnsBrokerLog.Write("broker.started", $"recover={recovered.Success};code={recovered.ErrorCode}");
await new DnsProtectionPipeServer(handler, DnsProtectionProtocol.PipeName).RunAsync(CancellationToken.None);
DnsBrokerLog.Write("broker.stopped", null);
return 0;
