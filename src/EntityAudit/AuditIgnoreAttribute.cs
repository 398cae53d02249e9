namespace Mitevex.Core.Auditing.EntityAudit;

/// <summary>
/// Атрибут для игнорирования сущности при аудировании
/// </summary>

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class AuditIgnoreAttribute : Attribute
{
}
