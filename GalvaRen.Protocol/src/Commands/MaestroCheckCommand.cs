/*
 * Carries the inputs for one path check of a pair: its context, phase, candidates as JSON text,
 * timeout, network details and retry counters.
 */
using System.Text.Json.Serialization;
using GalvaRen.Protocol.Enums;
using GalvaRen.Protocol.Models;

namespace GalvaRen.Protocol.Commands;

public sealed class MaestroCheckCommand
{
    public PairContext Context { get; set; } = new();
    public MaestroPhase Phase { get; set; }
    public string CandidatesJson { get; set; } = string.Empty;
    public int TimeoutMs { get; set; }
    public bool IsCellular { get; set; }
    public string Role { get; set; } = string.Empty;
    public string Medium { get; set; } = "Router";
    /// <summary>
    /// SessionId, NetworkEpoch, AttemptId, Strategy and CycleNumber also exist on Context, and
    /// nothing here keeps the two copies equal.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    public int NetworkEpoch { get; set; } = 1;
    public int AttemptId { get; set; } = 1;
    public ConnectionStrategy Strategy { get; set; }
    public int CycleNumber { get; set; } = 1;
}
