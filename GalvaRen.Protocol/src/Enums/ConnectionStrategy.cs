/*
 * Lists connection strategies; None, at zero, is the unset default.
 */
namespace GalvaRen.Protocol.Enums;

public enum ConnectionStrategy
{
    None,
    PrimaryPair,
    RoleSwap,
    ProbeA,
    ProbeB,
    AlternatePairs,
    StunRediscovery,
    RelayFallback,
}
