using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Interfaces;

public interface IAuditPublisher
{
    /// <summary>
    /// Публикует запись аудита
    /// </summary>
    Task PublishAsync(AuditEntry auditEntry, CancellationToken cancellationToken = default);
}
