/*
 * Publishes audit entries to the audit topic after filtering them by the enabled switch and
 * excluded actions, filling in the subject from the current user, and masking sensitive data.
 * Masking serializes each object to JSON and rebuilds it as a dictionary in which keys matching a
 * configured sensitive field become "****". It recurses into nested objects and arrays. Extra
 * context values are also masked when their key or string content looks sensitive.
 */
using System.Linq;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;
using System.Text.Json;

namespace Mitevex.Core.Auditing.Core;

/// <inheritdoc />
public class AuditService(
    IKafkaProducer kafkaProducer,
    ICurrentUserService currentUserService,
    AuditOptions options) : IAuditService
{
    private readonly IKafkaProducer _kafkaProducer = kafkaProducer;
    private readonly ICurrentUserService _currentUserService = currentUserService;
    private readonly AuditOptions _options = options;

    /// <inheritdoc />
    public async Task SendAsync(AuditEntry auditEntry)
    {
        // Excluded actions and actions sent while auditing is globally disabled are dropped before
        // any enrichment or publishing.
        if (!IsActive(auditEntry.Action))
        {
            return;
        }

        // Enrich audit entry with current user information
        if (auditEntry.SubjectId == Guid.Empty)
        {
            // Subject fields are only filled when the caller left them empty; for an
            // unauthenticated request they end up as an empty Guid and an empty name.
            auditEntry.SubjectId = _currentUserService.GetUserId();
        }

        if (string.IsNullOrEmpty(auditEntry.SubjectTitle))
        {
                auditEntry.SubjectTitle = _currentUserService.GetUserName();
        }

        // Sanitize sensitive data
        if (auditEntry.Context.BeforeEntity != null)
        {
            // The entity is replaced by its dictionary form, so after this call BeforeEntity no
            // longer holds its original type.
            auditEntry.Context.BeforeEntity = SanitizeSensitiveData(
                auditEntry.Context.BeforeEntity);
        }

        if (auditEntry.Context.AfterEntity != null)
        {
            auditEntry.Context.AfterEntity = SanitizeSensitiveData(
                auditEntry.Context.AfterEntity);
        }

        // Sanitize additional context
        SanitizeSensitiveData(auditEntry.Context);

        // Send to Kafka
        await _kafkaProducer.ProduceAsync("audit", auditEntry);
    }

    /// <inheritdoc />
    public bool IsActive(string? action = null)
    {
        // The global switch overrides everything. With it on, a null or blank action counts as
        // active, and any other action is checked against ExcludedActions ignoring case.
        if (!_options.IsActive)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(action) || !_options.ExcludedActions.Contains(action, StringComparer.OrdinalIgnoreCase);
    }

    private object? SanitizeSensitiveData(object entity)
    {
        if (entity == null)
        {
            return null;
        }

        var type = entity.GetType();
        // Value types, strings included, have no named fields to mask and are returned as they
        // are.
        if (type.IsPrimitive || type == typeof(string) || type.IsValueType)
        {
            return entity;
        }

        // Here the context's own properties are rewritten in place, which is what the call on the
        // whole context in SendAsync relies on, since that call discards the returned dictionary.
        if (entity is AuditEntryContext context)
        {
            if (context.BeforeEntity != null)
            {
                context.BeforeEntity = SanitizeSensitiveData(context.BeforeEntity);
            }

            if (context.AfterEntity != null)
            {
                context.AfterEntity = SanitizeSensitiveData(context.AfterEntity);
            }

            if (context.AdditionalContext != null)
            {
                var sanitizedContext = new Dictionary<string, object?>();
                foreach (var kvp in context.AdditionalContext)
                {
                    // The key check comes first, so a sensitive key is masked whatever the type of
                    // its value.
                    if (IsSensitiveField(kvp.Key))
                    {
                        sanitizedContext[kvp.Key] = "****";
                    }
                    else if (kvp.Value is string stringValue)
                    {
                        // Check if string value itself is sensitive
                        if (IsSensitiveField(kvp.Key) || IsValueLikelySensitive(kvp.Key, stringValue))
                        {
                            // A string is masked when its key contains one of the fixed keywords
                            // and its text contains a configured sensitive field; for example, key
                            // apiKey with value password=x, when password is configured.
                            sanitizedContext[kvp.Key] = "****";
                        }
                        else
                        {
                            sanitizedContext[kvp.Key] = SanitizeSensitiveData(kvp.Value);
                        }
                    }
                    else
                    {
                        sanitizedContext[kvp.Key] = SanitizeSensitiveData(kvp.Value);
                    }
                }

                context.AdditionalContext = sanitizedContext;
            }
        }

        // Serializing and then deserializing to a dictionary turns every member value into a
        // JsonElement, which is why the loop below only handles JsonElement values.
        var json = JsonSerializer.SerializeToElement(entity);
        if (json.ValueKind != JsonValueKind.Object)
        {
            // Lists and values written as JSON text are not objects, so they are masked element by
            // element.
            return SanitizeJsonElement(json);
        }

        var sanitizedEntry =
            json.Deserialize<Dictionary<string, object?>>(
                new JsonSerializerOptions
                {
                    WriteIndented = false
                });

        // The keys are copied first because the dictionary is written to inside the loop.
        var keys = sanitizedEntry != null 
            ? sanitizedEntry.Keys.ToList() 
            : new List<string>();
        foreach (var key in keys)
        {
            if (IsSensitiveField(key) && sanitizedEntry != null)
            {
                sanitizedEntry[key] = "****";
            }
            else if (sanitizedEntry?[key] is JsonElement nested)
            {
                // Nested objects and lists are masked at every depth.
                sanitizedEntry[key] = SanitizeJsonElement(nested);
            }
        }

        return sanitizedEntry;
    }

    /// <summary>
    /// Objects go back through SanitizeSensitiveData as dictionaries, arrays are rebuilt element by
    /// element, and scalars stay unchanged JsonElements.
    /// </summary>
    private object? SanitizeJsonElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => SanitizeSensitiveData(element.Deserialize<Dictionary<string, object?>>()!),
        JsonValueKind.Array => element.EnumerateArray().Select(SanitizeJsonElement).ToList(),
        _ => element
    };

    private bool IsSensitiveField(string fieldName)
    {
        // Matching is by substring, ignoring case, so with a sensitive field token both Token and
        // AccessToken are masked.
        return _options.SensitiveFields.Any(sensitiveField =>
            fieldName.Equals(sensitiveField, StringComparison.OrdinalIgnoreCase) ||
            fieldName.Contains(sensitiveField, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsSensitiveValue(string value)
    {
        return _options.SensitiveFields.Any(sensitiveField =>
            value.Contains(sensitiveField, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsValueLikelySensitive(string key, string value)
    {
        var keyIndicatesSensitivity = new[] { "password", "token", "auth", "secret", "key", "credential" }
            .Any(keyword => key.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        return keyIndicatesSensitivity && _options.SensitiveFields.Any(sensitiveField =>
            value.Contains(sensitiveField, StringComparison.OrdinalIgnoreCase));
    }

    private Dictionary<string, string> SanitizeSensitiveHeaders(Dictionary<string, string> headers)
    {
        var sanitizedHeaders = new Dictionary<string, string>();

        foreach (var kvp in headers)
        {
            if (IsSensitiveField(kvp.Key))
            {
                sanitizedHeaders[kvp.Key] = "****";
            }
            else if (kvp.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
            {
                // For the Cookie header, each cookie is masked by its own name instead of masking
                // the whole header.
                sanitizedHeaders[kvp.Key] = SanitizeSensitiveCookies(kvp.Value);
            }
            else
            {
                sanitizedHeaders[kvp.Key] = kvp.Value;
            }
        }

        return sanitizedHeaders;
    }

    private string SanitizeSensitiveCookies(string cookieValue)
    {
        // With sensitive field token, "sid=1; authToken=abc" becomes "sid=1; authToken=****";
        // pieces with no name before '=' are kept unchanged.
        var cookies = cookieValue.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var sanitizedCookies = new List<string>();

        foreach (var cookie in cookies)
        {
            var trimmed = cookie.Trim();
            var equalsIndex = trimmed.IndexOf('=');

            if (equalsIndex > 0)
            {
                var name = trimmed.Substring(0, equalsIndex);
                if (IsSensitiveField(name))
                {
                    sanitizedCookies.Add($"{name}=****");
                }
                else
                {
                    sanitizedCookies.Add(trimmed);
                }
            }
            else
            {
                sanitizedCookies.Add(trimmed);
            }
        }

        return string.Join("; ", sanitizedCookies);
    }
}
