/*
 * Fulfils the producer contract by passing each audit entry and its topic unchanged to the audit
 * queue.
 */
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Queues;

namespace Mitevex.Core.Auditing.Core;

public class QueueProducer(IAuditQueue auditQueue) : IKafkaProducer
{
    public async Task ProduceAsync(string topic, AuditEntry message)
    {
        await auditQueue.EnqueueAsync(topic, message);
    }
}
