/*
 * Tests StunMessage and StunClient. A message carrying the attributes IceAgent writes must survive
 * Serialize and Parse. Parse must reject truncated input, an all-zero header and data that is not
 * STUN. The StunClient tests use the local server and ad hoc loopback sockets acting as servers.
 * They rewrite the shared static StunServers array, and the constructor resets it, because xUnit
 * builds a new instance for each test.
 */
using System.Net;
using System.Net.Sockets;
using GalvaRen.P2P;
using GalvaRen.P2P.ICE;

namespace GalvaRen.Tests;

public class StunMessageTests
{
    [Fact]
    public void Serialize_then_Parse_keeps_what_IceAgent_writes_and_Parse_refuses_other_data()
    {
        var req = new StunMessage(StunMessage.BindingRequest);
        req.AddUsername("10.0.0.2:3");
        req.AddPriority(0x7E0000FF);
        req.AddUseCandidate();
        req.AddIceControlling(0x0102030405060708);

        var parsed = StunMessage.Parse(req.Serialize())!;
        Assert.Equal(StunMessage.BindingRequest, parsed.MessageType);
        Assert.Equal(req.TransactionId, parsed.TransactionId);
        Assert.Equal("10.0.0.2:3", parsed.GetUsername());
        Assert.Equal(0x7E0000FFu, parsed.GetPriority());
        Assert.True(parsed.HasUseCandidate());
        // ICE-CONTROLLING reads back as true with its tie-breaker; ICE-CONTROLLED, below, reads
        // back as false.
        Assert.Equal<(bool, ulong)?>((true, 0x0102030405060708), parsed.GetRoleAndTieBreaker());

        var controlled = new StunMessage(StunMessage.BindingRequest);
        controlled.AddIceControlled(42);
        Assert.Equal<(bool, ulong)?>((false, 42), StunMessage.Parse(controlled.Serialize())!.GetRoleAndTieBreaker());

        // One byte short of the declared length is refused.
        Assert.Null(StunMessage.Parse(req.Serialize()[..^1]));
        Assert.Null(StunMessage.Parse(new byte[20]));
        var rtp = req.Serialize();
        // STUN requires the top two bits of the first byte to be zero; 0x80 is how an RTP version
        // 2 packet starts.
        rtp[0] = 0x80;
        Assert.Null(StunMessage.Parse(rtp));
    }
}

// Needs the local STUN server (coturn on 127.0.0.1:3478, as the README starts it).
public class StunClientTests
{
    public StunClientTests()
    {
        // The setting: every entry points at this machine, so no test reaches a public hostname.
        Array.Fill(StunClient.StunServers, ("127.0.0.1", 3478));
    }

    static UdpClient LocalSocket() => new(new IPEndPoint(IPAddress.Loopback, 0));

    [Fact]
    public async Task GetPublicIpAsync_returns_the_sockets_own_endpoint()
    {
        using var udp = LocalSocket();
        var local = (IPEndPoint)udp.Client.LocalEndPoint!;

        // On loopback there is no NAT, so the mapped address equals the socket's own endpoint.
        Assert.Equal(local, await StunClient.GetPublicIpAsync(udp, "10.0.0.1", local.Port));

        // A first server that never answers: the next server's reply still reaches the lookup.
        using var silent = LocalSocket();
        // Only the first entry now points at a socket that never replies; the rest still reach the
        // local server.
        StunClient.StunServers[0] = ("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port);
        Assert.Equal(local, await StunClient.GetPublicIpAsync(udp, "10.0.0.1", local.Port));

        // A server whose answer puts a SOFTWARE attribute of odd length, padded, before XOR-MAPPED-ADDRESS.
        using var server = LocalSocket();
        // Every entry now points at this test socket, so the lookup's request arrives here.
        Array.Fill(StunClient.StunServers, ("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint!).Port));
        var lookup = StunClient.GetPublicIpAsync(udp, "10.0.0.1", local.Port);
        var query = await server.ReceiveAsync();
        // Bytes 8 to 20 of a STUN header are the transaction ID, after type, length and magic
        // cookie; echoing them makes the answer match the request.
        var answer = new StunMessage(StunMessage.BindingResponse, query.Buffer[8..20]);
        // "test vector" is 11 bytes, so the parser must skip one padding byte to reach the next
        // attribute.
        answer.Attributes[StunAttributeType.Software] = "test vector"u8.ToArray();
        answer.AddXorMappedAddress(query.RemoteEndPoint.Address, query.RemoteEndPoint.Port);
        await server.SendAsync(answer.Serialize(), query.RemoteEndPoint);
        Assert.Equal(local, await lookup);
    }

    [Fact]
    public async Task SendKeepAliveAsync_gets_a_binding_success_response_on_the_socket()
    {
        using var udp = LocalSocket();

        // One keep-alive request, sent from this socket to the local server.
        await StunClient.SendKeepAliveAsync(udp, "10.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint!).Port, count: 1);

        // The binding success response must come back on the same socket within five seconds.
        var response = StunMessage.Parse((await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer);
        Assert.Equal(StunMessage.BindingResponse, response!.MessageType);
    }
}
