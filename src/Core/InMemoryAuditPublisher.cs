/*
 * Keeps published audit entries in an in-process thread-safe bag and logs each one at debug level.
 * The entries can be read back with GetAll or dropped with Clear.
 */
using Microsoft.Extensions.Logging;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Interfaces;
using System.Collections.Concurrent;

namespace Mitevex.Core.Auditing.Core;

/// <summary>
/// Реализация <see cref="IAuditPublisher"/> для локальной разработки.
/// Сохраняет события аудита в памяти процесса вместо отправки в Kafka.
/// </summary>
public class InMemoryAuditPublisher : IAuditPublisher
{
    private readonly ILogger<InMemoryAuditPublisher> _logger;
    private readonly ConcurrentBag<AuditEntry> _auditEntries = [];

    public InMemoryAuditPublisher(ILogger<InMemoryAuditPublisher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task PublishAsync(AuditEntry auditEntry, CancellationToken cancellationToken = default)
    {
        if (auditEntry is null)
        {
            throw new ArgumentNullException(nameof(auditEntry));
        }

        // The bag is unordered, so readers cannot rely on publish order.
        _auditEntries.Add(auditEntry);
        _logger.LogDebug(
            "Аудит-событие сохранено в память: {EntityType} {Action} by {SubjectId}",
            auditEntry.EntityType,
            auditEntry.Action,
            auditEntry.SubjectId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a copy, so later publishes or a Clear do not change a list already handed out.
    /// </summary>
    public IReadOnlyCollection<AuditEntry> GetAll() => _auditEntries.ToList();

    public void Clear() => _auditEntries.Clear();
}
