namespace Mitevex.Core.Auditing.Interfaces;

public interface IAuditDedupStore
{
    /// <summary>
    /// Возвращает true, если ключ для действия не встречался в течение ttl
    /// </summary>
    bool TryAcquire(string action, string dedupKey, TimeSpan ttl);
}
