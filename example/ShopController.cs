using Microsoft.AspNetCore.Mvc;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;
using Mitevex.Core.Auditing.Interfaces;

namespace Mitevex.Core.Auditing.Example;

[ApiController]
public class ShopController(ShopDb db) : ControllerBase
{
    [HttpPost("customers")]
    public async Task<Customer> AddCustomer(Customer customer)
    {
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer;
    }

    [HttpPost("orders")]
    public async Task<Order> AddOrder(Order order)
    {
        db.Orders.Add(order);
        await db.SaveChangesAsync();
        return order;
    }

    [HttpPut("orders/{id}")]
    public async Task<ActionResult<Order>> UpdateOrder(int id, Order changes)
    {
        var order = await db.Orders.FindAsync(id);
        if (order is null)
            return NotFound();

        (order.Title, order.CustomerId, order.Password) = (changes.Title, changes.CustomerId, changes.Password);
        await db.SaveChangesAsync();
        return order;
    }

    [HttpDelete("orders/{id}")]
    public async Task<IActionResult> DeleteOrder(int id)
    {
        var order = await db.Orders.FindAsync(id);
        if (order is null)
            return NotFound();

        db.Orders.Remove(order);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpGet("orders/{id}")]
    [AuditAction("ViewOrder", DedupKeyArguments = ["id"])]
    public async Task<ActionResult<Order>> ViewOrder(int id) =>
        await db.Orders.FindAsync(id) is { } order ? order : NotFound();

    [HttpGet("audit")]
    public IReadOnlyCollection<AuditEntry> Audit([FromServices] IAuditPublisher publisher) =>
        ((InMemoryAuditPublisher)publisher).GetAll();
}
