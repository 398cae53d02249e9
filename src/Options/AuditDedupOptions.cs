namespace Mitevex.Core.Auditing.Options;

/// <summary>
/// Настройки дедупликации аудита сущностей
/// </summary>
public class AuditDedupOptions
{
    /// <summary>
    /// Префикс ключа для хранения
    /// </summary>
    public string KeyPrefix { get; set; } = "audit:dedup";

    /// <summary>
    /// TTL по умолчанию для дедупликации в минутах
    /// </summary>
    public int DefaultTtlMinutes { get; set; } = 1440; // 24 часа
}
