using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;

namespace Mitevex.Core.Tracing;

/// <summary>
/// Идентификатор корреляции для запроса
/// </summary>
public static class TraceCorrelation
{
    public static Guid GetCorrelationId(HttpContext? httpContext)
    {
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

    private static Guid GenerateGuidFromString(string input)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }
}
