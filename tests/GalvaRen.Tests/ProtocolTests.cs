/*
 * Checks that Maestro and P2P command and event types survive a System.Text.Json round trip, with
 * every property set to a non-default value.
 */
using System.Text.Json;
using GalvaRen.P2P;
using GalvaRen.Protocol.Commands;
using GalvaRen.Protocol.Enums;
using GalvaRen.Protocol.Events;
using GalvaRen.Protocol.Models;

namespace GalvaRen.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Compares the JSON of the original with the JSON of its deserialized copy, so the types need
    /// no Equals. A property lost on deserializing shows up as different text.
    /// </summary>
    static void RoundTrips<T>(T message)
    {
        var json = JsonSerializer.Serialize(message);
        Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<T>(json)));
    }

    [Fact]
    public void Maestro_and_P2P_messages_go_through_System_Text_Json_with_their_values()
    {
        // One context object is nested in both Maestro messages, so it round-trips as a child
        // object as well.
        var context = new PairContext
        {
            PairId = "pair-1", SessionId = "s-1", Generation = 3, Strategy = ConnectionStrategy.RoleSwap,
            LocalEndpointVersion = 7, RemoteVirtualIp = "10.0.0.2", RemoteDeviceId = "dev-2"
        };

        RoundTrips(new MaestroCheckCommand
        {
            Context = context, Phase = MaestroPhase.CheckStun, TimeoutMs = 3500, Role = "Controlling",
            CandidatesJson = "[]", Strategy = ConnectionStrategy.ProbeA, AttemptId = 2
        });
        RoundTrips(new MaestroPathResultEvent
        {
            Context = context, Phase = MaestroPhase.Connected, Success = true, PathType = "Host-Host",
            LocalEndpoint = "127.0.0.1:4000", RemoteEndpoint = "127.0.0.1:4001", RttMs = 4, ErrorCode = ""
        });
        RoundTrips(new P2PCheckCommand
        {
            PairId = "pair-1", Generation = 3, Phase = 2, CandidatesJson = "[]", TimeoutMs = 3500,
            Role = "Controlled", IsCellular = true, Strategy = ConnectionStrategy.RelayFallback
        });
    }
}
