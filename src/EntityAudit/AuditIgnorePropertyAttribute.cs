namespace Mitevex.Core.Auditing.EntityAudit; 
/// <summary>
/// Атрибут для игнорирования свойства при аудировании
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class AuditIgnorePropertyAttribute : Attribute
{
}
