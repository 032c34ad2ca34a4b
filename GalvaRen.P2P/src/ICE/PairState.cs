/*
 * Names the five states an ICE candidate pair can be in.
 */
namespace GalvaRen.P2P.ICE;

public enum PairState
{
    Frozen,
    Waiting,
    InProgress,
    Succeeded,
    Failed
}
