/*
 * Announces new endpoint data for a device rather than a pair, with a version number, candidates
 * as JSON text and network details.
 */
namespace GalvaRen.Protocol.Events;

public sealed class MaestroEndpointChangedEvent
{
    public string DeviceId { get; set; } = string.Empty;
    public long EndpointVersion { get; set; }
    public string CandidatesJson { get; set; } = string.Empty;
    public string PublicIp { get; set; } = string.Empty;
    public bool IsCellular { get; set; }
    public string Medium { get; set; } = "Router";
    public int NetworkEpoch { get; set; } = 1;
}
