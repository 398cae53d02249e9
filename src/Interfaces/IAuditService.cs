using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Interfaces;

public interface IAuditService
{
    /// <summary>
    /// Отправляет запись аудита
    /// </summary>
    Task SendAsync(AuditEntry auditEntry);

    /// <summary>
    /// Включен ли аудит (для действия, если оно задано)
    /// </summary>
    bool IsActive(string? action = null);
}
