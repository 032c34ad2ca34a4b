/*
 * Holds the tracking state for a connection attempt between a local and a remote device: pair and
 * session ids, epoch, attempt and cycle counters, generation, strategy, and each side's endpoint
 * version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRen.Protocol.Enums;

namespace GalvaRen.Protocol.Models;

public class PairContext
{
    public string PairId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public int NetworkEpoch { get; set; } = 1;
    public int AttemptId { get; set; } = 1;
    public int Generation { get; set; }
    /// <summary>
    /// Defaults to PrimaryPair, while an unset MaestroCheckCommand.Strategy is None.
    /// </summary>
    public ConnectionStrategy Strategy { get; set; } = ConnectionStrategy.PrimaryPair;
    public int CycleNumber { get; set; } = 1;
    public long LocalEndpointVersion { get; set; }
    public long RemoteEndpointVersion { get; set; }
    public string LocalDeviceId { get; set; } = string.Empty;
    public string RemoteDeviceId { get; set; } = string.Empty;
    public string RemoteVirtualIp { get; set; } = string.Empty;
    public string LocalSessionId { get; set; } = string.Empty;
    public string RemoteSessionId { get; set; } = string.Empty;
}
