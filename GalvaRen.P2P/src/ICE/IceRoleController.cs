using System.Security.Cryptography;

namespace GalvaRen.P2P.ICE;

public enum IceRole { Controlling, Controlled }

public class IceRoleController
{
    public IceRole Role { get; private set; }

    // WebRTC-style 64-bit tie-breaker using cryptographic PRNG
    public ulong LocalTieBreaker { get; }

    public bool IsControlling => Role == IceRole.Controlling;
    public bool IsControlled => Role == IceRole.Controlled;

    /// <summary>
    /// Ordinal comparison of ownVirtualIp against peerId; equal strings leave both sides
    /// Controlled.
    /// </summary>
    public IceRoleController(string ownVirtualIp, string peerId, ulong? localTieBreaker = null)
    {
        if (localTieBreaker.HasValue)
        {
            LocalTieBreaker = localTieBreaker.Value;
        }
        else
        {
            var buffer = new byte[8];
            RandomNumberGenerator.Fill(buffer);
            // Byte order follows machine endianness, which is irrelevant for a random value.
            LocalTieBreaker = BitConverter.ToUInt64(buffer, 0);
        }

        // Initial tie-breaking logic using virtual IP strings (WebRTC initial assignment rule)
        // The one with the lexicographically smaller virtual IP becomes Controlling
        bool localIsControlling = string.Compare(ownVirtualIp, peerId, StringComparison.Ordinal) < 0;
        Role = localIsControlling ? IceRole.Controlling : IceRole.Controlled;
    }

    /// <summary>
    /// Overrides the initial string-based assignment, for example after a role conflict.
    /// </summary>
    public void SetRoleExplicitly(IceRole role)
    {
        Role = role;
    }
}
