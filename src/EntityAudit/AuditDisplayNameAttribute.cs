namespace Mitevex.Core.Auditing.EntityAudit;

/// <summary>
/// Атрибут для вывода названия связанной сущности вместо ID
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class AuditDisplayNameAttribute(Type entityType) : Attribute
{
    /// <summary>
    /// Тип целевой сущности
    /// </summary>
    public Type EntityType { get; } = entityType;

    /// <summary>
    /// Имя свойства для вывода (по умолчанию "Name")
    /// </summary>
    public string DisplayProperty { get; set; } = "Name";
}
