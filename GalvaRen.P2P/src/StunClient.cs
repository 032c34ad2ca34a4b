/*
 * Builds 20-byte STUN Binding requests and sends them over a UdpClient that the caller supplies.
 * Each request carries message type 0x0001, zero length, the magic cookie 0x2112A442 and a 12-byte
 * transaction ID. GetPublicIpAsync queries servers one at a time. It returns the first mapped
 * address parsed from a success response, or null. SendKeepAliveAsync sends one request to a slice
 * of the server list and reads no replies. Both methods write an optional dotted IPv4 virtual IP
 * and a local port into the transaction ID.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GalvaRen.P2P.ICE;

namespace GalvaRen.P2P;

public class StunClient
{
    /// <summary>
    /// Order matters: GetPublicIpAsync tries these first to last, and SendKeepAliveAsync picks a
    /// slice by index.
    /// </summary>
    public static readonly (string Host, int Port)[] StunServers = new[]
    {
        ("stun.cloudflare.com", 3478),
        ("stun2.l.google.com", 19302),
        ("stun3.l.google.com", 19302),
        ("stun4.l.google.com", 19302),
        ("stun1.l.google.com", 19302),
        ("stun.l.google.com", 19302),
        ("stun.voipbuster.com", 3478),
        ("stun.12voip.com", 3478),
        ("stun.linphone.org", 3478),
        ("stun.sipgate.net", 3478),
        ("stun.acrobits.cz", 3478),
        ("stun.nextcloud.com", 443),
        ("stun.annatel.net", 3478),
        ("stun.sipnet.net", 3478),
        ("stun.sipnet.ru", 3478),
        ("stun.freeswitch.org", 3478)
    };

    /// <summary>
    /// Each server gets one request and a 1.5 s wait. Any exception, such as a DNS failure, is
    /// swallowed, and the loop moves on to the next server.
    /// </summary>
    public static async Task<IPEndPoint?> GetPublicIpAsync(UdpClient udp, string? virtualIp, int localPort, Action<string>? logger = null)
    {
        foreach (var server in StunServers)
        {
            try
            {
                logger?.Invoke($"[STUN] GetPublicIpAsync: Querying {server.Host}:{server.Port} for STUN Binding...");
                Console.WriteLine($"[STUN] GetPublicIpAsync: Querying {server.Host}:{server.Port} for STUN Binding...");
                // Bytes 0–1 hold the Binding Request type, bytes 2–3 a zero attribute length, and
                // bytes 4–7 the magic cookie.
                byte[] request = new byte[20];
                request[0] = 0x00; request[1] = 0x01;
                request[2] = 0x00; request[3] = 0x00;
                request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;
                // Random transaction ID in bytes 8–19; bytes 8–13 may be overwritten below.
                new Random().NextBytes(request.AsSpan(8, 12));

                // Embed the virtual IP and local port in the transaction ID
                if (!string.IsNullOrEmpty(virtualIp))
                {
                    var parts = virtualIp.Split('.');
                    if (parts.Length == 4)
                    {
                        request[8] = byte.Parse(parts[0]);
                        request[9] = byte.Parse(parts[1]);
                        request[10] = byte.Parse(parts[2]);
                        request[11] = byte.Parse(parts[3]);
                    }
                }
                
                // Big-endian. For example, port 50000 (0xC350) gives 0xC3 and 0x50. An
                // out-of-range port leaves bytes 12–13 random.
                if (localPort > 0 && localPort <= 65535)
                {
                    request[12] = (byte)((localPort >> 8) & 0xFF);
                    request[13] = (byte)(localPort & 0xFF);
                }

                await udp.SendAsync(request, request.Length, server.Host, server.Port);

                // The timeout cancels the receive, so that no abandoned receive takes the next server's reply.
                using var timeoutCts = new CancellationTokenSource(1500);
                var recvTask = udp.ReceiveAsync(timeoutCts.Token).AsTask();
                // Waits without throwing on cancellation or socket errors, so the
                // IsCompletedSuccessfully check below decides the outcome.
                await ((Task)recvTask).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

                if (recvTask.IsCompletedSuccessfully)
                {
                    var result = await recvTask;
                    byte[] response = result.Buffer;

                    // Accepts only a Binding Success Response (0x0101). Anything else falls
                    // through to the next server.
                    if (response.Length >= 20 && response[0] == 0x01 && response[1] == 0x01)
                    {
                        // The STUN length field excludes the 20-byte header, so attributes run
                        // from 20 to 20 + messageLength.
                        int messageLength = (response[2] << 8) | response[3];
                        int offset = 20;

                        // Stops at the declared length or at the received bytes, whichever ends
                        // first.
                        while (offset < 20 + messageLength && offset + 4 <= response.Length)
                        {
                            var attrType = (StunAttributeType)((response[offset] << 8) | response[offset + 1]);
                            int attrLength = (response[offset + 2] << 8) | response[offset + 3];

                            if (attrType == StunAttributeType.XorMappedAddress || attrType == StunAttributeType.MappedAddress)
                            {
                                // The value starts 4 bytes past the attribute header. The port
                                // sits at value bytes 2–3, and four address bytes follow.
                                int port = (response[offset + 6] << 8) | response[offset + 7];
                                if (attrType == StunAttributeType.XorMappedAddress)
                                {
                                    // XOR with the cookie's top 16 bits. For example, 0xE14A ^
                                    // 0x2112 = 0xC058 = 49240.
                                    port ^= 0x2112;
                                }

                                byte[] ip = new byte[4];
                                Array.Copy(response, offset + 8, ip, 0, 4);

                                if (attrType == StunAttributeType.XorMappedAddress)
                                {
                                    // The address is XORed with all four cookie bytes.
                                    ip[0] ^= 0x21;
                                    ip[1] ^= 0x12;
                                    ip[2] ^= 0xA4;
                                    ip[3] ^= 0x42;
                                }

                                // Whichever address attribute appears first wins.
                                return new IPEndPoint(new IPAddress(ip), port);
                            }
                            
                            // For example, length 5 advances 4 + 5 + 3 = 12 bytes.
                            offset += 4 + attrLength + (4 - attrLength % 4) % 4; // values are padded to 4 bytes
                        }
                    }
                }
            }
            catch
            {
            }
        }
        // Reached only after every server was tried without a usable reply.
        return null;
    }

    /// <summary>
    /// Sends to indices from max(0, startIndex) up to min(list length, startIndex + count). For
    /// example, startIndex 14 and count 3 reach only servers 14 and 15. The method returns without
    /// waiting for the sends.
    /// </summary>
    public static async Task SendKeepAliveAsync(UdpClient udp, string? virtualIp, int localPort, Action<string>? logger = null, int startIndex = 0, int count = 3)
    {
        byte[] req = new byte[20];
        req[0] = 0x00; req[1] = 0x01;
        req[2] = 0x00; req[3] = 0x00;
        req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42;
        new Random().NextBytes(req.AsSpan(8, 12));

        if (!string.IsNullOrEmpty(virtualIp))
        {
            // A part that is not a number from 0 to 255 makes byte.Parse throw straight to the
            // caller, before any send.
            var parts = virtualIp.Split('.');
            if (parts.Length == 4)
            {
                req[8] = byte.Parse(parts[0]);
                req[9] = byte.Parse(parts[1]);
                req[10] = byte.Parse(parts[2]);
                req[11] = byte.Parse(parts[3]);
            }
        }
        
        if (localPort > 0 && localPort <= 65535)
        {
            req[12] = (byte)((localPort >> 8) & 0xFF);
            req[13] = (byte)(localPort & 0xFF);
        }

        int end = Math.Min(StunServers.Length, startIndex + count);
        for (int i = Math.Max(0, startIndex); i < end; i++)
        {
            var server = StunServers[i];
            // Fire-and-forget: each send runs on the thread pool, and its failures are only
            // logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await udp.SendAsync(req, req.Length, server.Host, server.Port);
                }
                catch (Exception ex)
                {
                    logger?.Invoke($"[STUN] SendKeepAliveAsync error ({server.Host}:{server.Port}): {ex.Message}");
                }
            });
        }
        // Completes immediately; the sends started above may still be in flight.
        await Task.CompletedTask;
    }
}
