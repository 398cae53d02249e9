using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Core;

/// <summary>
/// Scope для сущности аудита (using блок)
/// </summary>
internal class AuditScope(AuditContextData? outer) : IDisposable
{
    private bool _disposed;

    /// <summary>
    /// Restores the outer context once, so repeat calls change nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            AuditContext.Current = outer;
            _disposed = true;
        }
    }
}
