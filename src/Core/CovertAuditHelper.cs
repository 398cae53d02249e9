/*
 * Determines whether a request counts as covert from two signals. One is a covert claim on the
 * authenticated user, checked on the principal and then on a token read from request headers. The
 * other is a flag the host stores in HttpContext.Items through SetCovertRequest. The detection
 * mode selects which signal counts, and ApplyCovertSignals records both signals and the mode in
 * the entry's additional context regardless of mode.
 */
using Mitevex.Core.Auditing.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Security.Claims;

namespace Mitevex.Core.Auditing.Core;

public static class CovertAuditHelper
{
    private const string HttpContextCovertItemKey = "Mitevex.Audit.IsCovert";

    public static bool IsCovertUser(HttpContext? httpContext)
    {
        if (httpContext is null)
        {
            return false;
        }

        // Claims on the principal are checked first, so the headers are parsed only when the
        // principal lacks the covert claim.
        if (httpContext.User?.Identity?.IsAuthenticated is true && HasCovertClaim(httpContext.User.Claims))
        {
            return true;
        }

        // The token is read without signature validation, so it is looked at only once the host has
        // authenticated the caller.
        var fromJwt = httpContext.User?.Identity?.IsAuthenticated is true ? TryGetJwtToken(httpContext) : null;
        return fromJwt is not null && HasCovertClaim(fromJwt.Claims);
    }

    public static void SetCovertRequest(HttpContext httpContext, bool isCovert = true)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        // Passing false stores false, which overrides an earlier true for the rest of the request.
        httpContext.Items[HttpContextCovertItemKey] = isCovert;
    }

    public static bool IsCovertRequest(HttpContext? httpContext, AuditCovertDetectionMode mode)
    {
        // Any mode other than Both or Host falls back to the claim signal alone.
        return mode switch
        {
            AuditCovertDetectionMode.Both => IsCovertUser(httpContext) || IsHostCovertRequested(httpContext),
            AuditCovertDetectionMode.Host => IsHostCovertRequested(httpContext),
            _ => IsCovertUser(httpContext)
        };
    }

    public static void ApplyCovertSignals(
        AuditEntry entry,
        HttpContext? httpContext,
        AuditCovertDetectionMode mode)
    {
        // Each signal is recorded separately from the mode that chose between them, whatever that
        // mode is.
        entry.Context.AdditionalContext ??= new Dictionary<string, object?>();
        entry.Context.AdditionalContext["covertClaimPresent"] = IsCovertUser(httpContext);
        entry.Context.AdditionalContext["hostCovertRequested"] = IsHostCovertRequested(httpContext);
        entry.Context.AdditionalContext["covertDetectionMode"] = mode.ToString();
    }

    private static bool IsHostCovertRequested(HttpContext? httpContext)
    {
        if (httpContext is null || !httpContext.Items.TryGetValue(HttpContextCovertItemKey, out var value) || value is null)
        {
            return false;
        }

        // The flag counts only as a boolean true or the string True in any case; any other type
        // counts as false.
        return value switch
        {
            bool boolValue => boolValue,
            string stringValue => string.Equals(stringValue, bool.TrueString, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static bool HasCovertClaim(IEnumerable<Claim> claims)
    {
        // Claim type and value are compared ignoring case, so True and true both qualify.
        return claims.Any(c =>
            string.Equals(c.Type, "ppuv_covert", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(c.Value, bool.TrueString, StringComparison.OrdinalIgnoreCase)
             || string.Equals(c.Value, "true", StringComparison.OrdinalIgnoreCase)));
    }

    private static JsonWebToken? TryGetJwtToken(HttpContext httpContext)
    {
        // A token that cannot be parsed is swallowed and treated as no token, so a malformed
        // header just yields no covert claim.
        try
        {
            // An Authorization header without the Bearer prefix is passed over, and x-auth-token
            // is tried next, where the prefix is optional.
            if (httpContext.Request.Headers.TryGetValue("Authorization", out var authHeader))
            {
                var authHeaderValue = authHeader.ToString();
                if (authHeaderValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    authHeaderValue = authHeaderValue["Bearer ".Length..];
                    return new JsonWebTokenHandler().ReadJsonWebToken(authHeaderValue);
                }
            }

            if (httpContext.Request.Headers.TryGetValue("x-auth-token", out var xAuthHeader))
            {
                var token = xAuthHeader.ToString();
                if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    token = token["Bearer ".Length..];
                }

                return new JsonWebTokenHandler().ReadJsonWebToken(token);
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }
}
