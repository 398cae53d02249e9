using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.EntityAudit;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;

namespace Mitevex.Core.Auditing.Core;

/// <summary>
/// Атрибут аудита действия контроллера: открывает AuditContext на время действия и пишет
/// отдельную запись о действии с учётом дедупликации
/// </summary>
public class AuditActionAttribute(string action) : ActionFilterAttribute
{
    /// <summary>
    /// Название действия
    /// </summary>
    public string Action { get; } = action;

    /// <summary>
    /// Бизнес-сущность
    /// </summary>
    public string? BusinessEntity { get; set; }

    /// <summary>
    /// Режим аудита сущностей внутри действия
    /// </summary>
    public EntityAuditMode EntityAuditMode { get; set; } = EntityAuditMode.Both;

    /// <summary>
    /// Имена аргументов действия, из которых строится ключ дедупликации
    /// </summary>
    public string[]? DedupKeyArguments { get; set; }

    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var services = context.HttpContext.RequestServices;
        var auditService = services.GetService<IAuditService>();
        if (auditService is null || !auditService.IsActive(Action))
        {
            await next();
            return;
        }

        var options = services.GetService<AuditOptions>();
        var mode = options?.ActionOnlyAudits.Contains(Action, StringComparer.OrdinalIgnoreCase) == true
            ? EntityAuditMode.ActionOnly
            : EntityAuditMode;
        var httpContextInfo = EntityAuditInterceptor.CreateHttpContextInfo(context.HttpContext);

        AuditContextData actionContext;
        ActionExecutedContext executed;
        using (AuditContext.BeginScope(Action, new Dictionary<string, object>(context.ActionArguments!), context.HttpContext,
                   BusinessEntity, httpContextInfo, mode))
        {
            actionContext = AuditContext.Current!;
            executed = await next();
        }

        if (actionContext.EntityAuditsSent && mode != EntityAuditMode.ActionOnly)
            return;

        if (executed.Exception is not null && options?.AuditExceptions != true)
            return;

        if (!AuditDedupHelper.ShouldSendStandaloneAudit(actionContext.Action, context, actionContext, DedupKeyArguments,
                services.GetService<IAuditDedupStore>(), options))
            return;

        var auditEntry = new AuditEntry
        {
            Action = actionContext.Action,
            Source = "Action",
            SourceType = AuditSourceType.Action,
            Type = AuditType.UserAction,
            CorrelationId = actionContext.CorrelationId,
            SubjectId = actionContext.SubjectId ?? Guid.Empty,
            SubjectTitle = actionContext.SubjectTitle ?? string.Empty,
            BusinessEntity = BusinessEntity,
            Context = new AuditEntryContext
            {
                HttpContext = httpContextInfo,
                AdditionalContext = new Dictionary<string, object?>(context.ActionArguments)
            }
        };

        if (executed.Exception is not null)
        {
            auditEntry.Context.AdditionalContext!["exception"] = executed.Exception.Message;
        }

        CovertAuditHelper.ApplyCovertSignals(auditEntry, context.HttpContext, actionContext.CovertDetectionMode);
        await auditService.SendAsync(auditEntry);
    }
}
