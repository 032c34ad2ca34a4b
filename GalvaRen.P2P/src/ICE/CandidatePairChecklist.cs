/*
 * Keeps one ICE session's candidate pairs, sorted by pair priority, and hands a scheduler the next
 * waiting pair for a test phase. It also records each check's result on the shared pair objects.
 * Reads and list swaps go through _lock. GeneratePairs and Clear replace the whole list and reset
 * NominatedPair, while AddPair appends without re-sorting. MarkPairSucceeded and MarkPairFailed
 * find the pair under the lock, then change it after the lock is released.
 */
namespace GalvaRen.P2P.ICE;

/// <summary>
/// The candidate pairs of one ICE session in check order, and the pair nominated among them.
/// </summary>
public class CandidatePairChecklist
{
    private readonly IceRoleController _roleController;
    private readonly object _lock = new();
    private List<IceCandidatePair> _pairs = new();

    public CandidatePairChecklist(IceRoleController roleController)
    {
        _roleController = roleController;
    }

    /// <summary>
    /// Snapshot of the pairs in check order (the pair objects themselves are shared).
    /// </summary>
    public IReadOnlyList<IceCandidatePair> Pairs
    {
        get { lock (_lock) return _pairs.ToList(); }
    }

    public IceCandidatePair? NominatedPair { get; set; }

    public void Clear()
    {
        lock (_lock)
        {
            _pairs = new List<IceCandidatePair>();
            NominatedPair = null;
        }
    }

    public void GeneratePairs(IEnumerable<IceCandidate> local, IEnumerable<IceCandidate> remote)
    {
        // The priority arguments swap with the role: controlling passes the local priority first,
        // controlled the remote one. Pairs that share a PairId collapse to the highest-priority
        // one. MaxBy cannot return null here because every group has at least one member.
        var pairs = local.SelectMany(l => remote.Select(r => new IceCandidatePair
            {
                Local = l,
                Remote = r,
                State = PairState.Waiting,
                Priority = _roleController.IsControlling
                    ? IceCandidatePair.ComputePriority(l.Priority, r.Priority)
                    : IceCandidatePair.ComputePriority(r.Priority, l.Priority)
            }))
            .GroupBy(p => p.PairId)
            .Select(g => g.MaxBy(p => p.Priority)!)
            .OrderByDescending(p => p.Priority)
            .ToList();

        // The list is built outside the lock and swapped in whole, so a concurrent reader sees
        // either the old list or the new one.
        lock (_lock)
        {
            _pairs = pairs;
            NominatedPair = null;
        }
    }

    public void AddPair(IceCandidatePair pair)
    {
        lock (_lock)
        {
            // A pair whose PairId is already present is ignored. A new pair goes to the end, not
            // into priority order.
            if (!_pairs.Any(p => p.PairId == pair.PairId))
            {
                _pairs.Add(pair);
            }
        }
    }

    public IceCandidatePair? FindPair(string pairId)
    {
        lock (_lock) return _pairs.FirstOrDefault(p => p.PairId == pairId);
    }

    public void MarkPairSucceeded(string pairId, long rttMs)
    {
        // An unknown pairId is a no-op. The state change happens outside the lock on the shared
        // object, so Pairs snapshots see it too.
        var pair = FindPair(pairId);
        if (pair == null) return;

        pair.State = PairState.Succeeded;
        pair.IsValid = true;
        pair.RttMs = rttMs;
    }

    public void MarkPairFailed(string pairId)
    {
        var pair = FindPair(pairId);
        if (pair != null) pair.State = PairState.Failed;
    }

    public IceCandidatePair? GetNextPairToTest(IceTestPhase phase)
    {
        // Because the list is sorted by priority, this is the highest-priority Waiting pair of
        // that phase, or null when none is left.
        lock (_lock) return _pairs.FirstOrDefault(p => p.State == PairState.Waiting && BelongsToPhase(p, phase));
    }

    // Same rule as IceAgent's scheduler: LanOnly tests Host-Host pairs, Internet every other pair.
    private static bool BelongsToPhase(IceCandidatePair pair, IceTestPhase phase)
    {
        bool isLan = pair.Local.Type == CandidateType.Host && pair.Remote.Type == CandidateType.Host;
        // Any phase other than LanOnly and Internet, such as All, accepts every pair.
        return phase switch
        {
            IceTestPhase.LanOnly => isLan,
            IceTestPhase.Internet => !isLan,
            _ => true
        };
    }
}
