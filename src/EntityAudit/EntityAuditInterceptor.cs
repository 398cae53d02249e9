/*
 * Hooks EF Core saves to write one audit entry per added, modified or deleted entity through the
 * IAuditService resolved from the current request's services. Before the save, it reads the change
 * tracker and builds each entry from the ambient AuditContext (action, subject, correlation,
 * parameters), or from defaults when none is set, then sends it. Added entities whose primary key
 * is still temporary are parked in _pendingAdded and sent after the save completes or fails, once
 * their id can be read again. Values are filtered by ignore rules and key columns are dropped. Ids
 * can be swapped for display names looked up through the same context, and complex values are
 * flattened into several keys.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;
using Mitevex.Core.Auditing.Helpers;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;
using Mitevex.Core.Tracing;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mitevex.Core.Auditing.EntityAudit;

public class EntityAuditInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Without an accessor or a live HttpContext no service provider is found, and the save
    /// proceeds with no audit.
    /// </summary>
    private readonly IHttpContextAccessor? _httpContextAccessor;
    private readonly AuditOptions? _options;
    // Entries of added entities whose keys the database generates, kept per context until the save
    // gives them their ids.
    private readonly ConcurrentDictionary<DbContext, List<(EntityEntry Entry, AuditEntry AuditEntry)>> _pendingAdded = new();

    public EntityAuditInterceptor(IHttpContextAccessor? httpContextAccessor = null, AuditOptions? options = null)
    {
        _httpContextAccessor = httpContextAccessor;
        _options = options;
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context != null)
        {
            // Получаем IAuditService из DI контейнера
            var serviceProvider = _httpContextAccessor?.HttpContext?.RequestServices;
            if (serviceProvider != null)
            {
                // A child scope of the request services supplies the audit service and options.
                // Auditing runs only when the service exists and both the options and the service
                // report active. Options fall back to the constructor value, then to defaults.
                using var scope = serviceProvider.CreateScope();
                var auditService = scope.ServiceProvider.GetService<IAuditService>();
                var scopedOptions = scope.ServiceProvider.GetService<AuditOptions>() ?? _options ?? new AuditOptions();

                if (auditService != null && scopedOptions.IsActive && auditService.IsActive())
                {
                    await ProcessAuditAsync(auditService, eventData.Context, scopedOptions);
                }
            }
        }

        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        if (eventData.Context != null)
        {
            var serviceProvider = _httpContextAccessor?.HttpContext?.RequestServices;
            if (serviceProvider != null)
            {
                using var scope = serviceProvider.CreateScope();
                var auditService = scope.ServiceProvider.GetService<IAuditService>();
                var scopedOptions = scope.ServiceProvider.GetService<AuditOptions>() ?? _options ?? new AuditOptions();

                if (auditService != null && scopedOptions.IsActive && auditService.IsActive())
                {
                    // The synchronous save runs the same pipeline and blocks until it finishes.
                    ProcessAuditAsync(auditService, eventData.Context, scopedOptions).Wait();
                }
            }
        }

        return base.SavingChanges(eventData, result);
    }

    /// <summary>
    /// After a successful save the store-generated keys are in place, so parked entries can now get
    /// their real ids.
    /// </summary>
    public override async ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        await SendPendingAddedAsync(eventData.Context);
        return await base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        SendPendingAddedAsync(eventData.Context).Wait();
        return base.SavedChanges(eventData, result);
    }

    /// <summary>
    /// Parked entries are also flushed when the save fails, which removes the context's list so it
    /// cannot carry into a later save on the same context. Their ids are read as they stand at that
    /// moment.
    /// </summary>
    public override async Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        await SendPendingAddedAsync(eventData.Context);
        await base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        SendPendingAddedAsync(eventData.Context).Wait();
        base.SaveChangesFailed(eventData);
    }

    private async Task SendPendingAddedAsync(DbContext? context)
    {
        // TryRemove takes the list out of the map, so each parked entry is sent once.
        if (context == null || !_pendingAdded.TryRemove(context, out var pending))
        {
            return;
        }

        // A list is only parked when the saving hook found request services, so this resolves the
        // audit service the same way, here as required.
        using var scope = _httpContextAccessor!.HttpContext!.RequestServices.CreateScope();
        var auditService = scope.ServiceProvider.GetRequiredService<IAuditService>();
        foreach (var (entry, auditEntry) in pending)
        {
            // The key is read again here: an entity parked with a temporary key now yields its
            // database-generated value, e.g. 42, in place of the placeholder.
            auditEntry.EntityId = GetEntityId(entry);
            await auditService.SendAsync(auditEntry);
        }
    }

    private async Task ProcessAuditAsync(IAuditService auditService, DbContext context, AuditOptions? options = null)
    {
        var currentOptions = options ?? new AuditOptions();
        var actionContext = AuditContext.Current;
        // ActionOnly turns off entity auditing for this scope. With no ambient context at all,
        // entities are still audited.
        if (actionContext?.EntityAuditMode == EntityAuditMode.ActionOnly)
        {
            return;
        }

        // Unchanged and detached entries are skipped, and the filter runs lazily as the loop
        // enumerates.
        var changedEntities = context.ChangeTracker
            .Entries()
            .Where(e => (e.State == EntityState.Added || 
                        e.State == EntityState.Modified || 
                        e.State == EntityState.Deleted) && ShouldAuditEntity(e.Entity, currentOptions));

        foreach (var entry in changedEntities)
        {
            var auditEntry = CreateAuditEntry(entry, currentOptions);
            if (auditEntry != null)
            {
                // An added entity with any primary-key property still temporary is parked per
                // context instead of sent, because its id is not known until the database assigns
                // it.
                if (entry.State == EntityState.Added && entry.Properties.Any(p => p.Metadata.IsPrimaryKey() && p.IsTemporary))
                {
                    _pendingAdded.GetOrAdd(context, _ => new()).Add((entry, auditEntry));
                }
                else
                {
                    await auditService.SendAsync(auditEntry);
                }
                // The flag is raised whether the entry was sent now or parked.
                if (actionContext != null)
                {
                    actionContext.EntityAuditsSent = true;
                }
            }
        }
    }

    /// <summary>
    /// The AuditIgnore attribute wins over every option, and an empty AuditedEntities list acts
    /// like AuditAllEntities. With AuditedEntities = ["order"], an entity whose runtime type is
    /// named Order passes and one named Invoice does not.
    /// </summary>
    private bool ShouldAuditEntity(object entity, AuditOptions? options = null)
    {
        var entityType = entity.GetType();

        // Проверяем, не помечена ли сущность атрибутом AuditIgnore
        if (entityType.GetCustomAttribute<AuditIgnoreAttribute>() != null)
            return false;

        // Если включен аудит всех сущностей, пропускаем остальные проверки
        options = options ?? new AuditOptions();
        if (options.AuditAllEntities || !options.AuditedEntities.Any())
            return true;

        // Проверяем, есть ли сущность в списке разрешенных для аудита
        return options.AuditedEntities.Contains(entityType.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when a modified entity has no differing audited values, or when the state is
    /// not added, modified or deleted. The caller then sends nothing.
    /// </summary>
    private AuditEntry? CreateAuditEntry(EntityEntry entry, AuditOptions options)
    {
        var entityType = entry.Entity.GetType();
        // For an added entity with a generated key this id may still be a placeholder; it is
        // replaced after the save.
        var entityId = GetEntityId(entry);
        var entityTitle = GetEntityTitle(entry.Entity);

        var currentContext = AuditContext.Current;

        var auditEntry = new AuditEntry
        {
            SubjectId = currentContext?.SubjectId ?? Guid.Empty,
            SubjectTitle = currentContext?.SubjectTitle ?? string.Empty,
            EntityId = entityId,
            EntityType = entityType.Name,
            EntityTitle = entityTitle,
            Type = AuditType.SystemAction,
            Context = new AuditEntryContext()
        };

        // Заполняем данные из контекста если он есть
        if (currentContext != null)
        {
            // With an ambient context, the action and correlation come from the scope rather than
            // from the entity state.
            auditEntry.Action = currentContext.Action;
            auditEntry.Source = "Action";
            auditEntry.SourceType = AuditSourceType.Action;
            auditEntry.CorrelationId = currentContext.CorrelationId;

            // Добавляем параметры действия из контекста
            if (currentContext.Parameters?.Count > 0)
            {
                // Parameters are copied first and metadata second under a "metadata_" prefix, so
                // metadata key "tenant" lands as "metadata_tenant" and leaves a parameter "tenant"
                // intact. A parameter literally named "metadata_tenant" would be replaced.
                auditEntry.Context.AdditionalContext ??= new Dictionary<string, object>();
                foreach (var param in currentContext.Parameters)
                {
                    auditEntry.Context.AdditionalContext[param.Key] = param.Value;
                }
            }

            // Добавляем дополнительные метаданные из контекста
            if (currentContext.AdditionalMetadata?.Count > 0)
            {
                auditEntry.Context.AdditionalContext ??= new Dictionary<string, object>();
                foreach (var metadata in currentContext.AdditionalMetadata)
                {
                    auditEntry.Context.AdditionalContext["metadata_" + metadata.Key] = metadata.Value;
                }
            }
        }
        else
        {
            // Заполняем данные по умолчанию
            auditEntry.Action = GetActionType(entry.State);
            // Without a context, the action follows the entry state; e.g. Modified gives "Update".
            auditEntry.Source = "Entity";
            auditEntry.SourceType = AuditSourceType.Entity;
            auditEntry.CorrelationId = TraceCorrelation.GetCorrelationId(_httpContextAccessor?.HttpContext);
        }

        // Добавляем BusinessEntity
        if (currentContext != null)
        {
            auditEntry.BusinessEntity = currentContext.BusinessEntity;
            if (currentContext.HttpContextInfo != null)
            {
                // When a scope exists but carries no HttpContextInfo, no request details are
                // attached. The live request is only read when there is no scope at all.
                auditEntry.Context.HttpContext = currentContext.HttpContextInfo;
            }
        }
        else
        {
            // Заполняем информацию о HTTP контексте по умолчанию
            var httpContext = _httpContextAccessor?.HttpContext;
            if (httpContext != null)
            {
                auditEntry.Context.HttpContext = CreateHttpContextInfo(httpContext);
            }
        }

        // Определяем ключевые свойства для исключения
        var keyPropNames = entry.Metadata.FindPrimaryKey()?.Properties
                                .Select(p => p.Name).ToHashSet() ?? new HashSet<string>();

        // Added entities record current values as the after image and deleted ones their original
        // values as the before image. Modified ones record only the properties that differ.
        switch (entry.State)
        {
            case EntityState.Added:
                auditEntry.Context.AfterEntity = GetValues(entry, keyPropNames, false, options);
                break;
            case EntityState.Deleted:
                auditEntry.Context.BeforeEntity = GetValues(entry, keyPropNames, true, options);
                break;
            case EntityState.Modified:
                var (before, after) = GetChangedValues(entry, keyPropNames, options);
                if (before.Count == 0 && after.Count == 0)
                {
                    return null; // Нет реальных изменений — пропускаем запись аудита
                }
                auditEntry.Context.BeforeEntity = before;
                auditEntry.Context.AfterEntity = after;
                break;
            default:
                return null;
        }

        // Without an ambient context, covert detection is off.
        var covertDetectionMode = currentContext?.CovertDetectionMode ?? AuditCovertDetectionMode.Off;
        CovertAuditHelper.ApplyCovertSignals(auditEntry, _httpContextAccessor?.HttpContext, covertDetectionMode);

        return auditEntry;
    }

    /// <summary>
    /// The X-Forwarded-For header is preferred over the connection's remote address. Its first
    /// value is taken as is, so it may hold several comma-separated addresses. Headers is always
    /// left empty.
    /// </summary>
    internal static HttpContextInfo CreateHttpContextInfo(HttpContext httpContext)
    {
        return new HttpContextInfo
        {
            UserAgent = httpContext.Request.Headers["User-Agent"].FirstOrDefault(),
            RemoteIpAddress = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                              ?? httpContext.Connection.RemoteIpAddress?.ToString(),
            Method = httpContext.Request.Method,
            Path = httpContext.Request.Path.ToString(),
            QueryString = httpContext.Request.QueryString.ToString(),
            Headers = new Dictionary<string, string>()
        };
    }

    /// <summary>
    /// Properties are matched by name. A shadow property has no CLR property, so the attribute
    /// check finds nothing, but the global and per-entity lists still apply. Per-entity lists are
    /// keyed by the entity's CLR type name.
    /// </summary>
    private bool ShouldIgnoreProperty(Type entityType, string propertyName, AuditOptions options)
    {
        // Проверяем наличие атрибута AuditIgnoreProperty
        var propertyInfo = entityType.GetProperty(propertyName);
        var hasIgnoreAttribute = propertyInfo?.GetCustomAttribute<AuditIgnorePropertyAttribute>() != null;
        if (hasIgnoreAttribute)
        {
            return true;
        }

        // Проверяем свойство в глобальном списке игнорируемых свойств
        if (options.GlobalIgnoredProperties.Contains(propertyName, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }
        
        // Проверяем свойство в списке игнорируемых свойств для конкретной сущности
        if (options.IgnoredProperties.TryGetValue(entityType.Name, out var ignoredPropertiesList))
        {
            if (ignoredPropertiesList.Contains(propertyName, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Builds a snapshot of one entity. Key and ignored properties are left out, and each value may
    /// be replaced by its display name. A non-primitive value is expanded by ObjectFlattener into
    /// several keys under the property name instead of one entry, while a null value is still
    /// stored under its property name.
    /// </summary>
    private Dictionary<string, object> GetValues(EntityEntry entry, HashSet<string> keyPropNames, bool useOriginal, AuditOptions? options = null)
    {
        options = options ?? _options ?? new AuditOptions();
        var entityType = entry.Entity.GetType();
        var values = new Dictionary<string, object>();
        
        // Используем entry.Properties, так как он уже отфильтрован провайдером под целевую БД
        foreach (var propEntry in entry.Properties)
        {
            var propName = propEntry.Metadata.Name;
            if (keyPropNames.Contains(propName)) continue;
            if (ShouldIgnoreProperty(entityType, propName, options)) continue;
            
            // Oracle-friendly получение значений
            var value = useOriginal ? propEntry.OriginalValue : propEntry.CurrentValue;
            
            value = GetDisplayValue(entry.Context, entityType, propName, value, options);

            if (value != null && !IsPrimitiveType(value.GetType()))
            {
                var flattened = ObjectFlattener.Flatten(value, propName);
                foreach (var f in flattened)
                {
                    values[f.Key] = f.Value;
                }
            }
            else
            {
                values[propName] = value!;
            }
        }
        return values;
    }

    /// <summary>
    /// Simple types are stored as single values. Any other type, such as an array or a class, is
    /// treated as complex and is flattened or compared through JSON.
    /// </summary>
    private bool IsPrimitiveType(Type type)
    {
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
               type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
               type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(Guid) ||
               Nullable.GetUnderlyingType(type) != null;
    }

    /// <summary>
    /// Compares original and current values per property; for mapped properties this happens after
    /// display-name resolution, so the resolved text is compared. Example: Price 10 → 12 yields
    /// before Price = 10 and after Price = 12, while an unchanged Name appears in neither.
    /// </summary>
    private (Dictionary<string, object> before, Dictionary<string, object> after) GetChangedValues(EntityEntry entry, HashSet<string> keyPropNames, AuditOptions? options = null)
    {
        options = options ?? _options ?? new AuditOptions();
        var entityType = entry.Entity.GetType();
        var before = new Dictionary<string, object>();
        var after = new Dictionary<string, object>();
        
        // Используем entry.Properties для поддержки Oracle/Базы
        foreach (var propEntry in entry.Properties)
        {
            var propName = propEntry.Metadata.Name;
            if (keyPropNames.Contains(propName)) continue;
            if (ShouldIgnoreProperty(entityType, propName, options)) continue;
            
            var originalValue = propEntry.OriginalValue;
            var currentValue = propEntry.CurrentValue;

            originalValue = GetDisplayValue(entry.Context, entityType, propName, originalValue, options);
            currentValue = GetDisplayValue(entry.Context, entityType, propName, currentValue, options);

            // When both sides are complex, only the flattened keys whose values differ are kept.
            if (originalValue != null && currentValue != null && !IsPrimitiveType(originalValue.GetType()) && !IsPrimitiveType(currentValue.GetType()))
            {
                var flatOriginal = ObjectFlattener.Flatten(originalValue, propName);
                var flatCurrent = ObjectFlattener.Flatten(currentValue, propName);
                AddChangedFlattenedValues(flatOriginal, flatCurrent, before, after);
            }
            else if (originalValue == null && currentValue != null && !IsPrimitiveType(currentValue.GetType()))
            {
                // A complex value appearing from null is recorded as null under the property name
                // before and as flattened keys after. The next branch mirrors this for a value
                // that disappears.
                before[propName] = null!;
                var flatCurrent = ObjectFlattener.Flatten(currentValue, propName);
                foreach (var kvp in flatCurrent) after[kvp.Key] = kvp.Value;
            }
            else if (originalValue != null && currentValue == null && !IsPrimitiveType(originalValue.GetType()))
            {
                var flatOriginal = ObjectFlattener.Flatten(originalValue, propName);
                foreach (var kvp in flatOriginal) before[kvp.Key] = kvp.Value;
                after[propName] = null!;
            }
            else
            {
                // Simple values, nulls and mixed simple/complex pairs fall through to one
                // comparison under the property name.
                if (!AreValuesEqual(originalValue, currentValue))
                {
                    before[propName] = originalValue!;
                    after[propName] = currentValue!;
                }
            }
        }
        return (before, after);
    }

    /// <summary>
    /// Takes the union of keys, so a key present on one side only counts as changed. E.g. original
    /// {X: 1} and current {X: 1, Y: 2} add before Y = null and after Y = 2.
    /// </summary>
    private void AddChangedFlattenedValues(Dictionary<string, object> flattenedOriginal, Dictionary<string, object> flattenedCurrent, Dictionary<string, object> before, Dictionary<string, object> after)
    {
        var keys = new HashSet<string>(flattenedOriginal.Keys);
        keys.UnionWith(flattenedCurrent.Keys);
        foreach (var key in keys)
        {
            flattenedOriginal.TryGetValue(key, out var val1);
            flattenedCurrent.TryGetValue(key, out var val2);

            if (!AreValuesEqual(val1, val2))
            {
                before[key] = val1!;
                after[key] = val2!;
            }
        }
    }

    /// <summary>
    /// The same reference or two nulls count as equal, and a single null as different. Two complex
    /// values are equal when their JSON text matches, with Equals deciding if serialization throws.
    /// Otherwise Equals decides, so boxed int 1 and long 1 compare as different.
    /// </summary>
    private bool AreValuesEqual(object? val1, object? val2)
    {
        if (val1 == val2) return true;
        if (val1 == null || val2 == null) return false;
        
        if (!IsPrimitiveType(val1.GetType()) && !IsPrimitiveType(val2.GetType()))
        {
            // JSON compare for JIT safety
            try
            {
                var json1 = JsonSerializer.Serialize(val1);
                var json2 = JsonSerializer.Serialize(val2);
                return json1 == json2;
            }
            catch
            {
                return val1.Equals(val2);
            }
        }
        
        return val1.Equals(val2);
    }

    /// <summary>
    /// Only the first primary-key property is used, so a composite key reports just its first part.
    /// An entity without a primary key falls back to a property named Id in any letter case, and
    /// then to an empty string.
    /// </summary>
    private string GetEntityId(EntityEntry entry)
    {
        // Сначала берем первый ключ
        var key = entry.Metadata.FindPrimaryKey()?.Properties.FirstOrDefault();
        if (key != null)
        {
            // For Added entities with store-generated keys this is read again after the save.
            return entry.Property(key.Name).CurrentValue?.ToString() ?? string.Empty;
        }

        // Иначе ищем свойство Id
        var idEntry = entry.Properties.FirstOrDefault(p => p.Metadata.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
        
        return idEntry?.CurrentValue?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Name is preferred over Title. Because only a null Name falls through, an empty Name gives
    /// "-" even when Title has text.
    /// </summary>
    private string GetEntityTitle(object entity)
    {
        // Пытаемся найти свойство с названием
        var nameProperty = entity.GetType().GetProperty("Name");
        var titleProperty = entity.GetType().GetProperty("Title");
        
        var title = nameProperty?.GetValue(entity)?.ToString() ?? titleProperty?.GetValue(entity)?.ToString();
        
        if (!string.IsNullOrEmpty(title))
            return title;
            
        return "-";
    }

    /// <summary>
    /// CreateAuditEntry only passes states already filtered to these three, so the fallback label
    /// is not reached from there.
    /// </summary>
    private string GetActionType(EntityState state)
    {
        return state switch
        {
            EntityState.Added => "Create",
            EntityState.Deleted => "Delete",
            EntityState.Modified => "Update",
            _ => "Неизвестно"
        };
    }

    /// <summary>
    /// Uses the request's TraceIdentifier. A Guid-shaped identifier is taken as is, and any other
    /// text is hashed into a stable Guid. Without a request, a new random Guid is returned.
    /// </summary>
    private Guid GetOrCreateCorrelationId()
    {
        // Пытаемся получить CorrelationId из TraceIdentifier
        var httpContext = _httpContextAccessor?.HttpContext;
        if (httpContext?.TraceIdentifier != null)
        {
            if (Guid.TryParse(httpContext.TraceIdentifier, out var correlationId))
                return correlationId;
            
            // Если TraceIdentifier не является Guid, генерируем детерминированный Guid из строки
            return GenerateGuidFromString(httpContext.TraceIdentifier);
        }

        // Генерируем новый CorrelationId
        return Guid.NewGuid();
    }

    /// <summary>
    /// MD5 yields exactly 16 bytes, the size a Guid takes, so the same identifier always maps to
    /// the same Guid.
    /// </summary>
    private Guid GenerateGuidFromString(string input)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }

    /// <summary>
    /// Only non-null simple values are resolved. A DisplayNameMappings entry under
    /// "Entity.Property", e.g. "Order.CustomerId", takes precedence over an AuditDisplayName
    /// attribute on the property. With neither, the value is returned unchanged.
    /// </summary>
    private object? GetDisplayValue(DbContext context, Type entityType, string propertyName, object? value, AuditOptions options)
    {
        if (value == null || !IsPrimitiveType(value.GetType()))
            return value;

        var key = $"{entityType.Name}.{propertyName}";
        if (options.DisplayNameMappings.TryGetValue(key, out var mapping))
        {
            return ResolveName(context, mapping.TargetEntityType, mapping.DisplayProperty, value);
        }

        var propInfo = entityType.GetProperty(propertyName);
        var attrInfo = propInfo?.GetCustomAttribute<AuditDisplayNameAttribute>();
        if (attrInfo != null)
        {
            return ResolveName(context, attrInfo.EntityType, attrInfo.DisplayProperty, value);
        }

        return value;
    }

    /// <summary>
    /// Looks the id up with DbContext.Find and returns text such as 7 ("Acme") when the display
    /// property has a value. Any exception, a missing entity or a null display value returns the
    /// raw id instead. So a mapped property's recorded value is text in the first case and the
    /// original id otherwise.
    /// </summary>
    private object? ResolveName(DbContext context, Type targetType, string displayProp, object id)
    {
        try
        {
            var targetEntity = context.Find(targetType, id);
            if (targetEntity != null)
            {
                var nameVal = targetType.GetProperty(displayProp)?.GetValue(targetEntity);
                if (nameVal != null) return $"{id} (\"{nameVal}\")";
            }
        }
        catch { }
        return id;
    }
}
