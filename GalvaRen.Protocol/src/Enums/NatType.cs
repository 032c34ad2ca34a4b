/*
 * Lists NAT classifications; Unknown, at zero, is the unset default.
 */
namespace GalvaRen.Protocol.Enums;

public enum NatType
{
    Unknown,
    OpenInternet,
    FullCone,
    RestrictedCone,
    PortRestrictedCone,
    Symmetric,
    SymmetricUdpFirewall,
}
