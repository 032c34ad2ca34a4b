/*
 * Lists six connection states; Offline, at zero, is the default.
 */
namespace GalvaRen.Protocol.Enums;

public enum ConnectionState
{
    Offline,
    Connected,
    Registered,
    EndpointGathering,
    EndpointReady,
    Eligible,
}
