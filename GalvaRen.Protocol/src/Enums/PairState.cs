/*
 * Lists pair states; None, at zero, is the unset default.
 */
namespace GalvaRen.Protocol.Enums;

public enum PairState
{
    None,
    Queued,
    Negotiating,
    ConnectedDirect,
    ConnectedRelay,
    Stale,
    Failed,
}
