namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Тип аудита
/// </summary>
public enum AuditType
{
    SystemAction,
    UserAction
}
