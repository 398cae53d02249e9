namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Режим определения скрытого запроса
/// </summary>
public enum AuditCovertDetectionMode
{
    Off,
    Host,
    Both
}
