using System;
using System.Net;

namespace GalvaRen.P2P;

public enum CandidateType
{
    Host,
    Srflx,
    Relay,
    PeerReflexive
}

public enum ConnectionState
{
    Waiting,
    InProgress,
    Succeeded,
    Failed
}

public sealed class IceCandidate
{
    public IPEndPoint Endpoint { get; init; } = null!;
    public CandidateType Type { get; init; }
    public string? RelatedAddress { get; init; }
    public int Priority { get; init; }
    public string Foundation { get; init; } = "";
}

public sealed class IceCandidatePair
{
    public IceCandidate Local { get; init; } = null!;
    public IceCandidate Remote { get; init; } = null!;
    public ConnectionState State { get; set; } = ConnectionState.Waiting;
    public int Priority { get; init; }
    public long RttMs { get; set; } = -1;
    public int CheckCount { get; set; }
    public DateTime LastCheckSent { get; set; } = DateTime.MinValue;
}
