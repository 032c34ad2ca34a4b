/*
 * Exercises IceAgent over real loopback UDP sockets. Peer wraps one agent with a receive loop that
 * feeds every datagram to ProcessStunPacket. It records state names in a queue and phase outcomes
 * in TaskCompletionSources. The tests cover two agents connecting, a silent peer timing out,
 * LanOnly failing at once without Host-Host pairs, generation filtering, socket replacement and
 * stop, and peer-reflexive discovery followed by a USE-CANDIDATE nomination. Every wait is
 * bounded, so a hang fails instead of stalling the run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GalvaRen.P2P;
using GalvaRen.P2P.ICE;

namespace GalvaRen.Tests;

public class IceAgentTests
{
    /// <summary>
    /// Upper limit for every awaited outcome; the LanOnly case relies on it being far below that
    /// case's 60-second timeout.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Port 0 lets the OS pick a free port, so tests never collide on a fixed one.
    /// </summary>
    static UdpClient LocalSocket() => new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// All candidates get the same priority, so the order comes only from the type and role rules.
    /// </summary>
    static IceCandidate Candidate(UdpClient socket, CandidateType type = CandidateType.Host) =>
        new() { Type = type, Endpoint = (IPEndPoint)socket.Client.LocalEndPoint!, Priority = 100 };

    static StunMessage Request(int generation = 0)
    {
        var req = new StunMessage(StunMessage.BindingRequest);
        req.AddUsername($"10.0.0.2:{generation}");
        return req;
    }

    // One side as a caller joins it: a socket on 127.0.0.1 whose datagrams go to the agent's ProcessStunPacket.
    sealed class Peer : IDisposable
    {
        public readonly UdpClient Socket = LocalSocket();
        public readonly IceAgent Agent;
        public readonly ConcurrentQueue<string> States = new();
        /// <summary>
        /// Continuations run asynchronously so test code awaiting these never runs inline on the
        /// agent's event-raising thread.
        /// </summary>
        public readonly TaskCompletionSource<IceTestPhase> Succeeded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<IceTestPhase> Failed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Peer(string ownVirtualIp, string peerId)
        {
            // A random tie-breaker per agent, passed as the last constructor argument.
            Agent = new IceAgent(peerId, ownVirtualIp, Socket, (ulong)Random.Shared.NextInt64());
            Agent.OnStateChanged += (_, state) => States.Enqueue(state);
            Agent.OnPhaseSucceeded += phase => Succeeded.TrySetResult(phase);
            Agent.OnPhaseFailed += phase => Failed.TrySetResult(phase);
            // The loop ends when Dispose closes the socket (ObjectDisposedException). A
            // SocketException is swallowed so one failed receive does not stop later packets from
            // reaching the agent.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var received = await Socket.ReceiveAsync();
                        Agent.ProcessStunPacket(received.Buffer, received.RemoteEndPoint);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { }
                }
            });
        }

        public IPEndPoint Endpoint => (IPEndPoint)Socket.Client.LocalEndPoint!;

        public void Dispose()
        {
            // The agent goes first, then the socket, whose disposal ends the receive loop.
            Agent.Dispose();
            Socket.Dispose();
        }
    }

    [Fact]
    public async Task Controlling_and_controlled_agents_connect_to_each_others_socket()
    {
        using var a = new Peer("10.0.0.1", "10.0.0.2");
        using var b = new Peer("10.0.0.2", "10.0.0.1");

        await a.Agent.StartConnectivityChecksAsync([Candidate(a.Socket)], [Candidate(b.Socket)], IceRole.Controlling);
        await b.Agent.StartConnectivityChecksAsync([Candidate(b.Socket)], [Candidate(a.Socket)], IceRole.Controlled);
        // Both sides must report a succeeded phase within Bound.
        await Task.WhenAll(a.Succeeded.Task, b.Succeeded.Task).WaitAsync(Bound);

        foreach (var (peer, other) in new[] { (a, b), (b, a) })
        {
            Assert.Equal(PairState.Succeeded, peer.Agent.State);
            Assert.Contains("connected", peer.States);
            // Each side's selected pair must point at the other side's real socket.
            Assert.Equal(other.Endpoint, peer.Agent.SelectedPair!.Remote.Endpoint);
        }
    }

    [Fact]
    public async Task Silent_peer_fails_after_the_timeout_and_LanOnly_without_host_pairs_fails_at_once()
    {
        using var silent = LocalSocket();
        using var a = new Peer("10.0.0.1", "10.0.0.2");
        var clock = Stopwatch.StartNew();

        // The silent socket never replies, so only the 500 ms timeout can end the session. It
        // fails with phase All because CurrentPhase was not set.
        await a.Agent.StartConnectivityChecksAsync([Candidate(a.Socket)], [Candidate(silent)], IceRole.Controlling, timeoutMs: 500);

        Assert.Equal(IceTestPhase.All, await a.Failed.Task.WaitAsync(Bound));
        Assert.True(clock.ElapsedMilliseconds >= 500);
        Assert.Equal(PairState.Failed, a.Agent.State);
        Assert.Contains("failed", a.States);

        using var lan = new Peer("10.0.0.1", "10.0.0.2");
        // With only a ServerReflexive remote there is no Host-Host pair. LanOnly must fail right
        // away, long before its 60 s timeout, which Bound enforces.
        lan.Agent.CurrentPhase = IceTestPhase.LanOnly;
        await lan.Agent.StartConnectivityChecksAsync(
            [Candidate(lan.Socket)], [Candidate(silent, CandidateType.ServerReflexive)], IceRole.Controlling, timeoutMs: 60_000);

        Assert.Equal(IceTestPhase.LanOnly, await lan.Failed.Task.WaitAsync(Bound));
    }

    [Fact]
    public async Task Other_generation_goes_unanswered_and_a_new_socket_or_stop_ends_the_session()
    {
        using var silent = LocalSocket();
        using var raw = LocalSocket();
        using var b = new Peer("10.0.0.2", "10.0.0.1");
        b.Agent.Generation = 1;
        await b.Agent.StartConnectivityChecksAsync([Candidate(b.Socket)], [Candidate(silent)], IceRole.Controlled, timeoutMs: 60_000);

        var stale = Request(generation: 0);
        var current = Request(generation: 1);
        // The stale request is sent first. The first datagram read back must answer the current
        // one, which shows the stale request got no reply.
        await raw.SendAsync(stale.Serialize(), b.Endpoint);
        await raw.SendAsync(current.Serialize(), b.Endpoint);

        var answer = StunMessage.Parse((await raw.ReceiveAsync().WaitAsync(Bound)).Buffer)!;
        Assert.Equal(StunMessage.BindingResponse, answer.MessageType);
        Assert.Equal(current.TransactionId, answer.TransactionId);

        using var newSocket = LocalSocket();
        // Swapping the socket also empties the checklist, ending the old session's pairs.
        b.Agent.UpdateSocket(newSocket);
        Assert.Same(newSocket, b.Agent.SharedSocket);
        Assert.Empty(b.Agent.Checklist.Pairs);

        // After StopAsync the agent's state is reported as Frozen.
        await b.Agent.StopAsync();
        Assert.Equal(PairState.Frozen, b.Agent.State);
    }

    [Fact]
    public async Task Unknown_sender_becomes_a_peer_reflexive_pair_and_USE_CANDIDATE_moves_the_selected_pair()
    {
        using var silent = LocalSocket();
        using var first = LocalSocket();
        using var second = LocalSocket();
        using var b = new Peer("10.0.0.2", "10.0.0.1");
        await b.Agent.StartConnectivityChecksAsync([Candidate(b.Socket)], [Candidate(silent)], IceRole.Controlled, timeoutMs: 60_000);

        // The sender is not among the remote candidates, so answering it creates a PeerReflexive
        // pair that becomes selected.
        await first.SendAsync(Request().Serialize(), b.Endpoint);
        await b.Succeeded.Task.WaitAsync(Bound);

        var discovered = Assert.Single(b.Agent.Checklist.Pairs, p => p.Remote.Type == CandidateType.PeerReflexive);
        Assert.Equal(first.Client.LocalEndPoint, discovered.Remote.Endpoint);
        Assert.Same(discovered, b.Agent.SelectedPair);

        // Subscribed only after the first success, so only the next state change completes this.
        var moved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        b.Agent.OnStateChanged += (_, state) => moved.TrySetResult();
        var nomination = Request();
        // The nomination comes from yet another unknown socket, and USE-CANDIDATE makes that new
        // pair the selected one.
        nomination.AddUseCandidate();
        await second.SendAsync(nomination.Serialize(), b.Endpoint);

        await moved.Task.WaitAsync(Bound);
        Assert.Equal(second.Client.LocalEndPoint, b.Agent.SelectedPair!.Remote.Endpoint);
    }
}
