/*
 * Unit tests for rules that need no network: checklist ordering, deduplication and phase
 * filtering, refusal of repeated STUN transaction IDs, and choosing the controlling role by
 * virtual IP.
 */
using System.Net;
using GalvaRen.P2P;
using GalvaRen.P2P.ICE;

namespace GalvaRen.Tests;

public class RuleTests
{
    static IceCandidate Candidate(CandidateType type, int port, uint priority) =>
        new() { Type = type, Endpoint = new IPEndPoint(IPAddress.Loopback, port), Priority = priority };

    [Fact]
    public void Checklist_orders_by_role_keeps_one_pair_per_PairId_and_tests_by_phase()
    {
        var host = Candidate(CandidateType.Host, 1000, 126);
        var otherHost = Candidate(CandidateType.Host, 1001, 90);
        var srflx = Candidate(CandidateType.ServerReflexive, 1002, 100);
        IceCandidate[] remote = [Candidate(CandidateType.Host, 2000, 126), Candidate(CandidateType.ServerReflexive, 2001, 100)];

        var checklist = new CandidatePairChecklist(new IceRoleController("10.0.0.1", "10.0.0.2"));
        // Three local times two remote candidates give six pairs, yet only four remain. The pairs
        // from otherHost share a PairId with those from host and lose on priority, which the Same
        // check on the first two pairs confirms.
        checklist.GeneratePairs([otherHost, host, srflx], remote);
        var pairs = checklist.Pairs;
        Assert.Equal(["Host-Host", "Host-ServerReflexive", "ServerReflexive-Host", "ServerReflexive-ServerReflexive"],
            pairs.Select(p => $"{p.Local.Type}-{p.Remote.Type}"));
        Assert.All(pairs.Take(2), p => Assert.Same(host, p.Local));

        // From the controlled side the priority arguments swap, so with the same candidates the
        // second pair has a ServerReflexive local.
        var controlled = new CandidatePairChecklist(new IceRoleController("10.0.0.2", "10.0.0.1"));
        controlled.GeneratePairs([host, srflx], remote);
        Assert.Equal(CandidateType.ServerReflexive, controlled.Pairs[1].Local.Type);

        // This PairId already exists, so AddPair ignores the pair and the count stays at 4.
        checklist.AddPair(new IceCandidatePair { Local = otherHost, Remote = remote[0] });
        Assert.Equal(4, checklist.Pairs.Count);

        // LanOnly picks the Host-Host pair; Internet picks the highest non-Host-Host pair. Once
        // Host-Host has failed, LanOnly has nothing left and All falls through to pairs[1].
        Assert.Same(pairs[0], checklist.GetNextPairToTest(IceTestPhase.LanOnly));
        Assert.Same(pairs[1], checklist.GetNextPairToTest(IceTestPhase.Internet));
        checklist.MarkPairFailed(pairs[0].PairId);
        Assert.Null(checklist.GetNextPairToTest(IceTestPhase.LanOnly));
        Assert.Same(pairs[1], checklist.GetNextPairToTest(IceTestPhase.All));
    }

    [Fact]
    public void Transaction_manager_refuses_a_repeated_transaction_id()
    {
        var manager = new StunTransactionManager();
        var id = new byte[12];
        id[0] = 7;

        Assert.True(manager.AddTransaction(new StunTransaction { TransactionId = id, PairId = "first" }));
        // A cloned array makes the check depend on the ID's bytes, not on the array reference.
        Assert.False(manager.AddTransaction(new StunTransaction { TransactionId = (byte[])id.Clone(), PairId = "second" }));
        Assert.Equal("first", manager.GetAndRemoveTransaction(id)!.PairId);
        // GetAndRemoveTransaction removes the entry, so a second lookup returns null.
        Assert.Null(manager.GetAndRemoveTransaction(id));
    }

    [Fact]
    public void Role_controller_makes_the_smaller_virtual_ip_controlling()
    {
        Assert.True(new IceRoleController("10.0.0.1", "10.0.0.2").IsControlling);
        Assert.True(new IceRoleController("10.0.0.2", "10.0.0.1").IsControlled);
    }
}
