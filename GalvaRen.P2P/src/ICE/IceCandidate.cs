/*
 * Holds one candidate's type, foundation, endpoint and priority; ToString renders type, endpoint
 * and "(Pri:n)".
 */
using System.Net;

namespace GalvaRen.P2P.ICE;

/// <summary>
/// Represents a single ICE candidate endpoint.
/// </summary>
public class IceCandidate
{
    public CandidateType Type { get; set; }
    public string Foundation { get; set; } = string.Empty;
    public IPEndPoint Endpoint { get; set; } = null!;
    public uint Priority { get; set; }

    public override string ToString()
    {
        return $"{Type} {Endpoint} (Pri:{Priority})";
    }
}
