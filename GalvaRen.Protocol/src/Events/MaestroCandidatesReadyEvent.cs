/*
 * Reports a device's gathered candidates for a pair, as JSON text, with its public address,
 * network medium, session id and network epoch.
 */
using GalvaRen.Protocol.Models;

namespace GalvaRen.Protocol.Events;

public sealed class MaestroCandidatesReadyEvent
{
    public PairContext Context { get; set; } = new();
    public string CandidatesJson { get; set; } = string.Empty;
    public string PublicIp { get; set; } = string.Empty;
    public bool IsCellular { get; set; }
    public string Medium { get; set; } = "Router";
    public string SessionId { get; set; } = string.Empty;
    public int NetworkEpoch { get; set; } = 1;
}
