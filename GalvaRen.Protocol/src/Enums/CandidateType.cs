namespace GalvaRen.Protocol.Enums;

public enum CandidateType
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered.
    /// </summary>
    Host  = 0,
    Srflx = 1,   // Server Reflexive (STUN - public mapped address)
    Prflx = 2,   // Peer Reflexive (learned on packet reception)
    Relay = 3,
}
