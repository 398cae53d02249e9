using System.Diagnostics;
using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Queues;

/// <summary>
/// Сущность, представляющая элемент очереди аудита
/// </summary>
public class AuditQueueItem
{
    /// <summary>
    /// Идентификатор записи аудита
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Топик, в который нужно опубликовать
    /// </summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// Аудит-запись
    /// </summary>
    public AuditEntry AuditEntry { get; set; } = new();

    /// <summary>
    /// Контекст трассировки активити
    /// </summary>
    public ActivityContext? TraceContext { get; set; }

    /// <summary>
    /// Время добавления в очередь
    /// </summary>
    public DateTime EnqueueTime { get; set; }
}
