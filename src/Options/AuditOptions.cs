using System.Collections.Generic;
using System.Linq.Expressions; 

namespace Mitevex.Core.Auditing.Options; 

/// <summary>
/// Опции конфигурации для аудита
/// </summary>
public class AuditOptions
{
    /// <summary>
    /// Configuration section name for binding these options.
    /// </summary>
    public const string SectionName = "Audit";

    /// <summary>
    /// Минимальный список для чувствительных полей, которые не логируются
    /// </summary>
    public List<string> SensitiveFields { get; set; } = new()
    {
        "password", "secret", "token", "key", "credential", "auth", "authorization", "accesstoken", "refreshtoken"
    };

    /// <summary>
    /// Глобальный список свойств, которые игнорируются во всех сущностях
    /// </summary>
    public List<string> GlobalIgnoredProperties { get; set; } = new();

    /// <summary>
    /// Список свойств, которые игнорируются для конкретных типов сущностей
    /// Ключ - имя типа сущности, значение - список имен свойств
    /// </summary>
    public Dictionary<string, List<string>> IgnoredProperties { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Включен ли аудит для всех сущностей по умолчанию
    /// </summary>
    public bool AuditAllEntities { get; set; } = true;

    /// <summary>
    /// Список типов сущностей, которые нужно аудировать (если AuditAllEntities = false)
    /// </summary>
    public List<string> AuditedEntities { get; set; } = new();

    /// <summary>
    /// Список действий, которые не нужно аудировать
    /// </summary>
    public List<string> ExcludedActions { get; set; } = new();

    /// <summary>
    /// Включен ли аудит
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Должны ли записываться ошибки
    /// </summary>
    public bool AuditExceptions { get; set; } = false;

    /// <summary>
    /// Список действий, которые должны попадать в журнал аудита только (без изменения БД)
    /// </summary>
    public List<string> ActionOnlyAudits { get; set; } = new();

    /// <summary>
    /// Сопоставление полей: EntityName.PropertyName -> AuditDisplayNameMapping
    /// Например: RequestTask.RequestManId -> { TargetEntityType = typeof(Specialist), DisplayProperty = "FullName" }
    /// </summary>
    public Dictionary<string, AuditDisplayNameMapping> DisplayNameMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Конфигурация дедупликации
    /// </summary>
    public AuditDedupOptions Dedup { get; set; } = new();

    /// <summary>
    /// Добавить сопоставление для получения названия отображения (Display Name) через выражение свойства
    /// </summary>
    /// <typeparam name="TEntity">Тип сущности-источника</typeparam>
    /// <param name="propertyExpression">Выражение свойства (например, x => x.RequestManId)</param>
    /// <param name="targetEntityType">Тип целевой сущности (например, typeof(Specialist))</param>
    /// <param name="displayProperty">Имя свойства для вывода (по умолчанию "Name")</param>
    public void AddDisplayNameMapping<TEntity>(Expression<Func<TEntity, object>> propertyExpression, Type targetEntityType, string displayProperty = "Name")
    {
        MemberExpression? memberExpression;

        // A plain member access such as x => x.Name arrives as a MemberExpression.
        if (propertyExpression.Body is MemberExpression me)
        {
            memberExpression = me;
        }
        else if (propertyExpression.Body is UnaryExpression ue && ue.Operand is MemberExpression me2)
        {
            // Value-type properties are boxed to object, so the body is a Convert UnaryExpression
            // wrapping the member access, e.g. x => x.RequestManId when it is an int.
            memberExpression = me2;
        }
        else
        {
            // Method calls, constants or nested paths are rejected; only a direct property or
            // field is accepted.
            throw new ArgumentException("Выражение должно указывать на свойство", nameof(propertyExpression));
        }

        var entityName = typeof(TEntity).Name;
        var propertyName = memberExpression.Member.Name;
        // Only the short type name is used, e.g. "RequestTask.RequestManId", so same-named types
        // in different namespaces share one key.
        var key = $"{entityName}.{propertyName}";

        // Indexer assignment, so a repeated mapping for the same key replaces the earlier one
        // instead of throwing.
        DisplayNameMappings[key] = new AuditDisplayNameMapping
        {
            TargetEntityType = targetEntityType,
            DisplayProperty = displayProperty
        };
    }
}
