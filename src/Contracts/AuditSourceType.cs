namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Тип источника записи аудита
/// </summary>
public enum AuditSourceType
{
    Action,
    Entity
}
