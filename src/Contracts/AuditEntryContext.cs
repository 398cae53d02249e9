namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Контекст записи аудита
/// </summary>
public class AuditEntryContext
{
    /// <summary>
    /// Значения до изменения
    /// </summary>
    public object? BeforeEntity { get; set; }

    /// <summary>
    /// Значения после изменения
    /// </summary>
    public object? AfterEntity { get; set; }

    /// <summary>
    /// Дополнительный контекст
    /// </summary>
    public Dictionary<string, object?>? AdditionalContext { get; set; }

    /// <summary>
    /// Информация о HTTP-запросе
    /// </summary>
    public HttpContextInfo? HttpContext { get; set; }
}
