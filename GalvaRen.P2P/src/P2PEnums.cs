/*
 * Declares connection health states and the phases an ICE test can cover.
 */
namespace GalvaRen.P2P;

public enum ConnectionState
{
    Disconnected,
    Checking,
    Connected,
    Degraded,
    Failed
}

public enum IceTestPhase
{
    LanOnly,
    Internet,
    Relay,
    All
}
