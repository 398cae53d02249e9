namespace Mitevex.Core.Auditing.Options;

/// <summary>
/// Сопоставление для отображения имен вместо ID
/// </summary>
public class AuditDisplayNameMapping
{
    /// <summary>
    /// Тип целевой сущности (например, typeof(Specialist))
    /// </summary>
    public Type TargetEntityType { get; set; }

    /// <summary>
    /// Имя свойства для вывода (по умолчанию "Name")
    /// </summary>
    public string DisplayProperty { get; set; } = "Name";
}
