/*
 * Enumerates ICE candidate kinds, numbered one through five.
 */
namespace GalvaRen.P2P.ICE;

public enum CandidateType
{
    Host = 1,
    ServerReflexive = 2,
    PeerReflexive = 3,
    UPnP = 4,
    Relay = 5
}
