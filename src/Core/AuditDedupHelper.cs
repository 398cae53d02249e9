/*
 * Decides whether a standalone audit entry may be sent by deriving a deduplication key and asking
 * a dedup store to claim it for a time window. The key comes from the audit context data if it has
 * one, otherwise from named action arguments joined into one string. The TTL comes from the
 * context or from options. Without a store or a key, the entry is sent.
 */
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Mitevex.Core.Auditing.Core;

internal static class AuditDedupHelper
{
    public static bool ShouldSendStandaloneAudit(
        string action,
        ActionExecutingContext context,
        AuditContextData? actionContext,
        string[]? dedupKeyArgumentNames,
        IAuditDedupStore? dedupStore,
        AuditOptions? auditOptions)
    {
        // With no store there is nothing to deduplicate against, so every call sends.
        if (dedupStore is null)
            return true;

        if (!TryResolveDedupKey(context, actionContext, dedupKeyArgumentNames, out var dedupKey, out var dedupTtl))
            return true;

        // A context TTL wins; otherwise options give minutes, defaulting to 1440 when options are
        // null and clamped to at least 1, so a configured 0 becomes one minute.
        var ttl = dedupTtl ?? TimeSpan.FromMinutes(Math.Max(auditOptions?.Dedup.DefaultTtlMinutes ?? 1440, 1));

        return dedupStore.TryAcquire(action, dedupKey, ttl);
    }

    public static string? BuildDedupKeyFromArguments(ActionExecutingContext context, string[] dedupKeyArgumentNames)
    {
        // Parts follow the order of the names, and missing, null or blank arguments are skipped.
        // For example, an orderId Guid and a note "abc" give the Guid as 32 hex digits, a colon,
        // then abc.
        var parts = new List<string>(dedupKeyArgumentNames.Length);
        foreach (var dedupKeyArgumentName in dedupKeyArgumentNames)
        {
            if (!context.ActionArguments.TryGetValue(dedupKeyArgumentName, out var argument) || argument is null)
                continue;

            if (argument is string stringValue)
            {
                if (!string.IsNullOrWhiteSpace(stringValue))
                    parts.Add(stringValue);

                continue;
            }

            if (argument is Guid guidValue)
            {
                parts.Add(guidValue.ToString("N"));
                continue;
            }

            // Other argument types contribute each non-null, non-blank flattened property value as
            // text.
            var flattenedProperties = Helpers.ObjectFlattener.Flatten(argument);
            foreach (var property in flattenedProperties)
            {
                if (property.Value is null)
                    continue;

                var stringForm = property.Value.ToString();
                if (!string.IsNullOrWhiteSpace(stringForm))
                    parts.Add(stringForm);
            }
        }

        // Returning null rather than an empty string lets callers treat a set where every argument
        // was skipped as having no key.
        return parts.Count == 0 ? null : string.Join(':', parts);
    }

    private static bool TryResolveDedupKey(
        ActionExecutingContext context,
        AuditContextData? actionContext,
        string[]? dedupKeyArgumentNames,
        out string dedupKey,
        out TimeSpan? dedupTtl)
    {
        // The TTL is taken from the context even when the key ends up coming from arguments.
        dedupTtl = actionContext?.DedupTtl;

        // An explicit key on the context takes priority over argument names.
        if (!string.IsNullOrWhiteSpace(actionContext?.DedupKey))
        {
            dedupKey = actionContext.DedupKey;
            return true;
        }

        if (dedupKeyArgumentNames is { Length: > 0 })
        {
            var resolved = BuildDedupKeyFromArguments(context, dedupKeyArgumentNames);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                dedupKey = resolved;
                return true;
            }
        }

        dedupKey = string.Empty;
        return false;
    }
}
