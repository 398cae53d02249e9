/*
 * Reads the current user's identifier and display name from the authenticated principal of the
 * ambient HTTP request, returning empty values when there is no request or the user is
 * unauthenticated.
 */
using Mitevex.Core.Auditing.Interfaces;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Mitevex.Core.Auditing.Core;

/// <inheritdoc />
public class CurrentUserService(IHttpContextAccessor httpContextAccessor) : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

    /// <inheritdoc />
    public Guid GetUserId()
    {
        var httpContext = _httpContextAccessor?.HttpContext;

        if (httpContext is null || httpContext.User?.Identity?.IsAuthenticated != true)
        {
            return Guid.Empty;
        }

        // Try to get user ID from claims
        var userIdClaim = httpContext.User.FindFirst("user_id") ??
                          httpContext.User.FindFirst(ClaimTypes.NameIdentifier) ??
                          httpContext.User.FindFirst("sub");

        // Claims are tried in the order user_id, NameIdentifier, sub, and only the first one
        // present is parsed, so a non-Guid user_id yields an empty Guid even if sub holds a valid
        // one.
        if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out var userId))
        {
            return userId;
        }

        // If no user claim found, return empty
        return Guid.Empty;
    }

    /// <inheritdoc />
    public string GetUserName()
    {
        var httpContext = _httpContextAccessor?.HttpContext;

        if (httpContext is null || httpContext.User?.Identity?.IsAuthenticated != true)
        {
            return string.Empty;
        }

        // Precedence is name, Name, email, then Email; an authenticated user with none of them
        // gets an empty string.
        var userNameClaim = httpContext.User.FindFirst("name") ??
                            httpContext.User.FindFirst(ClaimTypes.Name) ??
                            httpContext.User.FindFirst("email") ??
                            httpContext.User.FindFirst(ClaimTypes.Email);

        return userNameClaim?.Value ?? string.Empty;
    }
}
