// Two peers on 127.0.0.1, joined as a caller joins the libraries: each socket's public endpoint from the
// STUN server, then ICE checks between two IceAgents, each fed its socket's datagrams by a receive loop.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GalvaRen.P2P;
using GalvaRen.P2P.ICE;
using MaestroPhase = GalvaRen.Protocol.Enums.MaestroPhase;
using GalvaRen.Protocol.Events;
using GalvaRen.Protocol.Models;

string server = args.Length > 0 ? args[0] : "127.0.0.1:3478";
int colon = server.LastIndexOf(':');
// Every entry points at this server, so that no other STUN server is asked.
Array.Fill(StunClient.StunServers, (server[..colon], int.Parse(server[(colon + 1)..])));

string[] virtualIps = ["10.0.0.1", "10.0.0.2"];
// Port 0 lets the OS choose a free port; the same socket later carries the ICE checks.
var sockets = virtualIps.Select(_ => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))).ToArray();
var candidates = new List<IceCandidate>[2];
for (int i = 0; i < 2; i++)
{
    var local = (IPEndPoint)sockets[i].Client.LocalEndPoint!;
    // This runs before any receive loop exists on the socket, so no loop competes for the STUN
    // reply.
    var mapped = await StunClient.GetPublicIpAsync(sockets[i], virtualIps[i], local.Port);
    if (mapped == null)
    {
        Console.Error.WriteLine($"The STUN server {server} gave no answer.");
        return 1;
    }
    Console.WriteLine($"{virtualIps[i]}: public endpoint {mapped}");
    // The host candidate gets the higher priority, 126 against 100 for the server-reflexive one.
    candidates[i] =
    [
        new IceCandidate { Type = CandidateType.Host, Endpoint = local, Priority = 126 },
        new IceCandidate { Type = CandidateType.ServerReflexive, Endpoint = mapped, Priority = 100 }
    ];
}

var agents = new IceAgent[2];
var results = new TaskCompletionSource<bool>[2];
for (int i = 0; i < 2; i++)
{
    // A per-iteration copy, because the lambdas below would otherwise all share the loop variable.
    int me = i;
    var agent = agents[me] = new IceAgent(virtualIps[1 - me], virtualIps[me], sockets[me], (ulong)Random.Shared.NextInt64());
    // TrySetResult keeps whichever event fires first; continuations avoid running inside the
    // agent's callback.
    results[me] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    agent.OnStateChanged += (peerId, state) => Console.WriteLine($"{virtualIps[me]} -> {peerId}: {state}");
    agent.OnPhaseSucceeded += _ => results[me].TrySetResult(true);
    agent.OnPhaseFailed += _ => results[me].TrySetResult(false);
    _ = Task.Run(async () =>
    {
        // The loop ends only when disposal of the socket throws ObjectDisposedException.
        while (true)
        {
            try
            {
                var received = await sockets[me].ReceiveAsync();
                agent.ProcessStunPacket(received.Buffer, received.RemoteEndPoint);
            }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    });
}

// The first role follows the virtual IPs, as IceRoleController assigns it.
for (int i = 0; i < 2; i++)
{
    await agents[i].StartConnectivityChecksAsync(candidates[i], candidates[1 - i], agents[i].RoleController.Role);
}
// Success needs both agents to report success.
bool success = (await Task.WhenAll(results[0].Task, results[1].Task)).All(ok => ok);

for (int i = 0; i < 2; i++)
{
    var selected = agents[i].SelectedPair;
    Console.WriteLine($"{virtualIps[i]}: selected {selected} RTT {selected?.RttMs} ms");
}

// The report reflects agent 0's view only; a null pair leaves the endpoint fields empty.
var pair = agents[0].SelectedPair;
var result = new MaestroPathResultEvent
{
    Context = new PairContext { PairId = $"{virtualIps[0]}-{virtualIps[1]}", RemoteVirtualIp = virtualIps[1] },
    Phase = success ? MaestroPhase.Connected : MaestroPhase.Failed,
    Success = success,
    PathType = pair == null ? "" : $"{pair.Local.Type}-{pair.Remote.Type}",
    LocalEndpoint = pair?.Local.Endpoint.ToString() ?? "",
    RemoteEndpoint = pair?.Remote.Endpoint.ToString() ?? "",
    RttMs = pair == null ? null : (int)pair.RttMs,
    ErrorCode = success ? "" : "IceChecksFailed"
};
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));

// Disposing the sockets afterwards stops both receive loops.
foreach (var agent in agents) agent.Dispose();
foreach (var socket in sockets) socket.Dispose();
return success ? 0 : 1;
