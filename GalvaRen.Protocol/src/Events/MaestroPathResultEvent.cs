/*
 * Reports the outcome of one path check for a pair: its phase, strategy and success, and the
 * session, epoch and attempt it belongs to.
 */
using GalvaRen.Protocol.Enums;
using GalvaRen.Protocol.Models;

namespace GalvaRen.Protocol.Events;

public sealed class MaestroPathResultEvent
{
    public PairContext Context { get; set; } = new();
    public MaestroPhase Phase { get; set; }
    public bool Success { get; set; }
    public ConnectionStrategy Strategy { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public int NetworkEpoch { get; set; } = 1;
    public int AttemptId { get; set; } = 1;
    /// <summary>
    /// PathType, both endpoints and ErrorCode have no initializer, so they stay null unless set,
    /// and a missing RttMs is null rather than zero.
    /// </summary>
    public string PathType { get; set; }
    public string LocalEndpoint { get; set; }
    public string RemoteEndpoint { get; set; }
    public int? RttMs { get; set; }
    public string ErrorCode { get; set; }
}
