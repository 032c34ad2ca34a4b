/*
 * Wraps a pair context, which starts as a fresh instance.
 */
using GalvaRen.Protocol.Models;

namespace GalvaRen.Protocol.Commands;

public sealed class MaestroStartNegotiationCommand
{
    public PairContext Context { get; set; } = new();
}
