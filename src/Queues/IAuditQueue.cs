/*
 * Declares asynchronous adding of audit entries under a topic and taking queued items back out.
 */
using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Queues;

public interface IAuditQueue
{
    Task EnqueueAsync(string topic, AuditEntry auditEntry);
    Task<AuditQueueItem> DequeueAsync(CancellationToken cancellationToken = default);
}
