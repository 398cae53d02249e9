/*
 * Sets up a small EF Core model for auditing tests, with entities that carry the audit attributes
 * at class and property level. Order also stores its Address-valued properties as JSON text
 * through value converters. The converters let EF Core treat each of those objects or lists as one
 * scalar column.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mitevex.Core.Auditing.EntityAudit;

namespace Mitevex.Core.Auditing.Tests;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// The class-level attribute marks every Draft entity for exclusion, while Customer and Order carry
/// none.
/// </summary>
[AuditIgnore]
public class Draft
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

public class Address
{
    public string City { get; set; } = string.Empty;
}

public class Order
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    /// <summary>
    /// Only ManagerId links to Customer this way; CustomerId is a plain foreign-key integer, so the
    /// tests see both cases.
    /// </summary>
    [AuditDisplayName(typeof(Customer))]
    public int? ManagerId { get; set; }
    public string? Password { get; set; }
    [AuditIgnoreProperty]
    public string? Internal { get; set; }
    public string? Note { get; set; }
    public string? Comment { get; set; }
    public Address? Home { get; set; }
    public Address? Work { get; set; }
    public List<Address>? Stops { get; set; }
}

public class TestDb(DbContextOptions<TestDb> options) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Draft> Drafts => Set<Draft>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Home and Work share one converter, while Stops deserializes to a list, so each column
        // holds a JSON object or array.
        modelBuilder.Entity<Order>().Property(o => o.Home).HasConversion(a => ToJson(a), s => FromJson<Address>(s));
        modelBuilder.Entity<Order>().Property(o => o.Work).HasConversion(a => ToJson(a), s => FromJson<Address>(s));
        modelBuilder.Entity<Order>().Property(o => o.Stops).HasConversion(a => ToJson(a), s => FromJson<List<Address>>(s));
    }

    private static string ToJson<T>(T value) => JsonSerializer.Serialize(value);

    private static T? FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json);
}
