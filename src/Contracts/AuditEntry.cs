namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Запись аудита
/// </summary>
public class AuditEntry
{
    /// <summary>
    /// Название действия
    /// </summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор субъекта (пользователя)
    /// </summary>
    public Guid SubjectId { get; set; }

    /// <summary>
    /// Имя субъекта
    /// </summary>
    public string SubjectTitle { get; set; } = string.Empty;

    /// <summary>
    /// Идентификатор сущности
    /// </summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>
    /// Тип сущности
    /// </summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>
    /// Название сущности
    /// </summary>
    public string EntityTitle { get; set; } = string.Empty;

    /// <summary>
    /// Тип аудита
    /// </summary>
    public AuditType Type { get; set; }

    /// <summary>
    /// Источник записи
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Тип источника записи
    /// </summary>
    public AuditSourceType SourceType { get; set; }

    /// <summary>
    /// Идентификатор корреляции
    /// </summary>
    public Guid CorrelationId { get; set; }

    /// <summary>
    /// Бизнес-сущность
    /// </summary>
    public string? BusinessEntity { get; set; }

    /// <summary>
    /// Контекст записи
    /// </summary>
    public AuditEntryContext Context { get; set; } = new();
}
