/*
 * Lists seven phases; Idle, at zero, is the unset default.
 */
namespace GalvaRen.Protocol.Enums;

public enum MaestroPhase
{
    Idle,
    Gathering,
    CheckLan,
    CheckStun,
    CheckRelay,
    Connected,
    Failed
}
