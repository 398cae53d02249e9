/*
 * Keeps one mutable audit context per asynchronous flow in an AsyncLocal slot, so code awaited
 * inside a request sees the same AuditContextData without passing it along. BeginScope installs a
 * fresh context and lets scopes nest. The setters change fields of whatever context is current and
 * do nothing outside a scope. The entity interceptor reads this context when it builds audit
 * entries.
 */
using Microsoft.AspNetCore.Http;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Tracing;
using System.Reflection;

namespace Mitevex.Core.Auditing.Core;

public static class AuditContext
{
    /// <summary>
    /// Assigning Current inside an awaited child call does not change it for the caller, but the
    /// stored object is shared, so changes to its fields are seen wherever it flows.
    /// </summary>
    private static readonly AsyncLocal<AuditContextData?> _current = new();

    public static AuditContextData? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }

    /// <summary>
    /// Optional arguments left out stay null on the new context, and the entity audit mode defaults
    /// to Both.
    /// </summary>
    public static IDisposable BeginScope(string action, Dictionary<string, object>? parameters = null, HttpContext? httpContext = null, string? businessEntity = null, HttpContextInfo? httpContextInfo = null, EntityAuditMode entityAuditMode = EntityAuditMode.Both)
    {
        // The scope keeps the outer context and gives it back when it ends.
        var outer = Current;
        Current = new AuditContextData
        {
            Action = action,
            Parameters = parameters,
            CorrelationId = TraceCorrelation.GetCorrelationId(httpContext),
            StartTime = DateTime.UtcNow,
            BusinessEntity = businessEntity,
            HttpContextInfo = httpContextInfo,
            EntityAuditMode = entityAuditMode
        };

        return new AuditScope(outer);
    }

    public static void SetSubject(Guid subjectId, string? subjectTitle = null)
    {
        // Only the first real subject sticks: after SetSubject(A), a later SetSubject(B) keeps A
        // unless A was Guid.Empty.
        if (Current != null && (!Current.SubjectId.HasValue || Current.SubjectId.Value == Guid.Empty))
        {
            Current.SubjectId = subjectId;
            Current.SubjectTitle = subjectTitle;
        }
    }

    public static void SetAction(string action)
    {
        // The argument is checked even when no scope is active.
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        if (Current != null)
        {
            Current.Action = action;
        }
    }

    public static void SetDedupKey(string dedupKey, TimeSpan? ttl = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dedupKey);

        if (Current != null)
        {
            Current.DedupKey = dedupKey;
            Current.DedupTtl = ttl;
        }
    }

    /// <summary>
    /// Copies every public property of the object into the parameter dictionary, so new { Id = 5,
    /// Mode = "x" } becomes Id → 5, Mode → "x". A null object leaves the parameters null.
    /// </summary>
    public static IDisposable BeginScope(string action, object parameters)
    {
        Dictionary<string, object>? dictionary = null;

        if (parameters is not null)
        {
            dictionary = new Dictionary<string, object>();
            var type = parameters.GetType();

            foreach (var prop in type.GetProperties())
            {
                dictionary[prop.Name] = prop.GetValue(parameters)!;
            }
        }

        // No HttpContext is passed, so the correlation id comes from TraceCorrelation without a
        // request.
        return BeginScope(action, dictionary, null, null, null, EntityAuditMode.Both);
    }
}

public class AuditContextData
{
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, object>? Parameters { get; set; }
    public Dictionary<string, object>? AdditionalMetadata { get; set; }
    public Guid CorrelationId { get; set; } = Guid.NewGuid();
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public string? BusinessEntity { get; set; }
    public HttpContextInfo? HttpContextInfo { get; set; }
    /// <summary>
    /// Set to true by the entity interceptor once it has built an entry under this context.
    /// </summary>
    public bool EntityAuditsSent { get; set; }
    public EntityAuditMode EntityAuditMode { get; set; }
    public Guid? SubjectId { get; set; }
    public string? SubjectTitle { get; set; }
    public AuditCovertDetectionMode CovertDetectionMode { get; set; } = AuditCovertDetectionMode.Off;

    /// <summary>
    /// Последовательность запросов с тем же кодом ключа (DedupKey) в течение заданного временного окна (DedupTtl) будет сжата в одну запись аудита. 
    /// Полезно для отслеживания повторных действий пользователей (например, множественное переключение страниц в UI).
    /// </summary>
    public string? DedupKey { get; set; }
    public TimeSpan? DedupTtl { get; set; }
}
