/*
 * Two plain data classes carry the parameters for starting a peer negotiation and for running a
 * connectivity check. They hold no logic. Every string property starts as an empty string, so it
 * is never null unless a caller assigns null.
 */
using GalvaRen.Protocol.Enums;

namespace GalvaRen.P2P;

public class P2PStartNegotiationCommand
{
    public string PairId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string PeerId { get; set; } = "";
    public string LocalSessionId { get; set; } = "";
    /// <summary>
    /// No range is enforced on Generation or on any endpoint version here; both default to zero.
    /// </summary>
    public int Generation { get; set; }
    public long EndpointVersion { get; set; }
    public long LocalEndpointVersion { get; set; }
    public long RemoteEndpointVersion { get; set; }
}

public class P2PCheckCommand
{
    public string PairId { get; set; } = "";
    public int Generation { get; set; }
    public int Phase { get; set; }
    public long EndpointVersion { get; set; }
    public long LocalEndpointVersion { get; set; }
    public long RemoteEndpointVersion { get; set; }
    public string DeviceId { get; set; } = "";
    public string PeerId { get; set; } = "";
    public string LocalSessionId { get; set; } = "";
    public string CandidatesJson { get; set; } = "";
    /// <summary>
    /// Defaults to zero, and nothing in this class requires a positive timeout.
    /// </summary>
    public int TimeoutMs { get; set; }
    public string Role { get; set; } = "";
    /// <summary>
    /// Unlike the other strings, Medium starts as "Router" when not set.
    /// </summary>
    public string Medium { get; set; } = "Router";
    public bool IsCellular { get; set; }
    /// <summary>
    /// Unset, this holds the enum's zero value.
    /// </summary>
    public ConnectionStrategy Strategy { get; set; }
    public string SessionId { get; set; } = "";
    public int AttemptId { get; set; }
    public int CycleNumber { get; set; }
    public int NetworkEpoch { get; set; }
}
