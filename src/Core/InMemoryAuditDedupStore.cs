/*
 * Keeps a per-process map from action and dedup key to an expiry time. The first caller in each
 * window acquires the key, and later callers are refused until that entry expires.
 */
using System.Collections.Concurrent;
using Mitevex.Core.Auditing.Interfaces;

namespace Mitevex.Core.Auditing.Core;

public sealed class InMemoryAuditDedupStore : IAuditDedupStore
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _entries = new(StringComparer.Ordinal);

    public bool TryAcquire(string action, string dedupKey, TimeSpan ttl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentException.ThrowIfNullOrWhiteSpace(dedupKey);

        // Keys are joined as action:dedupKey and compared ordinally, so keys that differ only in
        // case are distinct.
        var key = BuildKey(action, dedupKey);
        var now = DateTimeOffset.UtcNow;
        var expiresAt = now.Add(ttl);
        var isFirst = false;

        _entries.AddOrUpdate(
            key,
            _ =>
            {
                isFirst = true;
                return expiresAt;
            },
            (_, existing) =>
            {
                // The add factory may have run first and lost the race to another caller.
                isFirst = false;
                // An unexpired entry keeps its original expiry, so repeat calls do not extend the
                // window. An expired entry is overwritten and the caller acquires; a zero or
                // negative TTL expires at once.
                if (existing > now)
                    return existing;

                isFirst = true;
                return expiresAt;
            });

        return isFirst;
    }

    private static string BuildKey(string action, string dedupKey) => $"{action}:{dedupKey}";
}
