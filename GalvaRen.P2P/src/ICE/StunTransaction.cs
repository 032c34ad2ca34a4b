/*
 * Tracks outstanding STUN requests in a concurrent dictionary keyed by the uppercase hex of each
 * transaction ID. Adding rejects an ID that is already present. Looking up a response removes the
 * entry, so a second response with the same ID finds nothing. Entries can also be dropped per pair
 * or all at once.
 */
using System.Collections.Concurrent;

namespace GalvaRen.P2P.ICE;

public class StunTransaction
{
    public byte[] TransactionId { get; set; } = null!;
    public DateTime SentTime { get; set; }
    public int Retries { get; set; }
    public bool IsUseCandidate { get; set; }
    public int Generation { get; init; }
    public long EndpointVersion { get; init; }
    public string PairId { get; set; } = string.Empty;
}

public class StunTransactionManager
{
    private readonly ConcurrentDictionary<string, StunTransaction> _transactions = new();

    public bool AddTransaction(StunTransaction txn)
    {
        // BitConverter.ToString gives hyphenated uppercase hex; dropping the hyphens leaves 24
        // characters.
        string hex = BitConverter.ToString(txn.TransactionId).Replace("-", "");
        // TryAdd fails if the 96-bit transaction ID already exists
        return _transactions.TryAdd(hex, txn);
    }

    /// <summary>
    /// Expects the key in the same uppercase, hyphen-free form that AddTransaction builds.
    /// </summary>
    public bool ContainsTransaction(string hex) => _transactions.ContainsKey(hex);

    public StunTransaction? GetAndRemoveTransaction(byte[] transactionId)
    {
        string hex = BitConverter.ToString(transactionId).Replace("-", "");
        if (_transactions.TryRemove(hex, out var txn))
        {
            return txn;
        }
        return null;
    }

    public void RemoveAllTransactionsForPair(string pairId)
    {
        // Removing entries while enumerating a ConcurrentDictionary does not throw.
        foreach (var kvp in _transactions)
        {
            if (kvp.Value.PairId == pairId)
            {
                _transactions.TryRemove(kvp.Key, out _);
            }
        }
    }

    public void Clear()
    {
        _transactions.Clear();
    }
}
