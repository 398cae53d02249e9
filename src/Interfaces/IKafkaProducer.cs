/*
 * Declares an asynchronous send of one audit entry to a named topic.
 */
using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Interfaces;

public interface IKafkaProducer
{
    Task ProduceAsync(string topic, AuditEntry message);
}
