namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Режим аудита сущностей внутри действия
/// </summary>
public enum EntityAuditMode
{
    Both,
    ActionOnly
}
