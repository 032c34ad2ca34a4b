using System;

namespace GalvaRen.P2P.ICE;

/// <summary>
/// Represents an ICE candidate pair containing a local and a remote candidate.
/// </summary>
public class IceCandidatePair
{
    public IceCandidate Local { get; set; } = null!;
    public IceCandidate Remote { get; set; } = null!;
    public PairState State { get; set; }
    public ulong Priority { get; set; }
    public bool Nominated { get; set; }
    public bool IsValid { get; set; }
    public DateTime LastCheckSent { get; set; } = DateTime.MinValue;
    public long RttMs { get; set; } = -1;

    /// <summary>
    /// Local and Remote must be set before this is read; the id leaves out the local endpoint, so
    /// pairs differing only there share it.
    /// </summary>
    public string PairId => $"{Local.Type}-{Remote.Type}-{Remote.Endpoint}";

    public override string ToString()
    {
        return $"[{State}] L({Local.Type}) -> R({Remote.Endpoint}) Pri:{Priority}";
    }

    /// <summary>
    /// Computes pair priority:
    /// priority = 2^32 * MIN(G, D) + 2 * MAX(G, D) + (G > D ? 1 : 0)
    /// </summary>
    public static ulong ComputePriority(uint controllingPri, uint controlledPri)
    {
        var minPri = (ulong)Math.Min(controllingPri, controlledPri);
        var maxPri = (ulong)Math.Max(controllingPri, controlledPri);
        var gtFlag = controllingPri > controlledPri ? 1UL : 0UL;

        // Example: controlling 10 and controlled 20 give (10 << 32) = 42949672960, plus 40, plus 0
        // = 42949673000; swapping the roles adds 1 instead.
        return (minPri << 32) + (2 * maxPri) + gtFlag;
    }
}
