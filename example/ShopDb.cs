using Microsoft.EntityFrameworkCore;

namespace Mitevex.Core.Auditing.Example;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class Order
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string? Password { get; set; }
}

public class ShopDb(DbContextOptions<ShopDb> options) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Order> Orders => Set<Order>();
}
