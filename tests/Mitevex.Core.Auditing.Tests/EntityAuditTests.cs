using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;
using static Mitevex.Core.Auditing.Tests.AuditFixture;

namespace Mitevex.Core.Auditing.Tests;

public class EntityAuditTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CreateUpdateDelete_GiveEntriesWithBeforeAndAfterValues(bool databaseGeneratesKeys)
    {
        // SQLite gives an added entity a temporary key until the save writes the real one.
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        using var fixture = databaseGeneratesKeys ? new AuditFixture(useDatabase: o => o.UseSqlite(connection)) : new AuditFixture();
        fixture.Db.Database.EnsureCreated();
        var order = new Order { Title = "First", Note = "a" };
        fixture.Db.Orders.Add(order);
        await fixture.Db.SaveChangesAsync();
        order.Note = "b";
        await fixture.Db.SaveChangesAsync();
        fixture.Db.Orders.Remove(order);
        await fixture.Db.SaveChangesAsync();

        var entries = await fixture.PublishedAsync();

        Assert.All(entries, e => Assert.Equal(("Order", "1", "First", "Entity"), (e.EntityType, e.EntityId, e.EntityTitle, e.Source)));
        var create = Assert.Single(entries, e => e.Action == "Create");
        Assert.Equal("a", Value(create.Context.AfterEntity, "Note"));
        Assert.Null(create.Context.BeforeEntity);
        var update = Assert.Single(entries, e => e.Action == "Update");
        Assert.Equal(("a", "b"), (Value(update.Context.BeforeEntity, "Note"), Value(update.Context.AfterEntity, "Note")));
        Assert.Equal("<absent>", Value(update.Context.AfterEntity, "Title"));
        var delete = Assert.Single(entries, e => e.Action == "Delete");
        Assert.Equal("b", Value(delete.Context.BeforeEntity, "Note"));
        Assert.Null(delete.Context.AfterEntity);
    }

    [Theory]
    [InlineData(Attach.AddEntityAuditInterceptor)]
    [InlineData(Attach.AddEntityAuditToDbContext)]
    [InlineData(Attach.AddDbContextWithAudit)]
    public async Task EachWayOfAttachingTheInterceptor_AuditsASave(Attach attach)
    {
        using var fixture = new AuditFixture(attach: attach);
        fixture.Db.Customers.Add(new Customer { Name = "Alice" });
        await fixture.Db.SaveChangesAsync();

        var entry = Assert.Single(await fixture.PublishedAsync());
        Assert.Equal(("Create", "Customer", "Alice"), (entry.Action, entry.EntityType, entry.EntityTitle));
    }

    [Fact]
    public async Task IgnoreRules_LeaveOutEntitiesAndProperties()
    {
        using var fixture = new AuditFixture(o =>
        {
            o.GlobalIgnoredProperties.Add("Note");
            o.IgnoredProperties["Order"] = ["Comment"];
        });
        fixture.Db.Drafts.Add(new Draft { Title = "hidden" });
        fixture.Db.Orders.Add(new Order { Title = "T", Internal = "i", Note = "n", Comment = "c" });
        await fixture.Db.SaveChangesAsync();

        var entry = Assert.Single(await fixture.PublishedAsync());
        Assert.Equal("Order", entry.EntityType);
        Assert.Equal("T", Value(entry.Context.AfterEntity, "Title"));
        foreach (var ignored in new[] { "Internal", "Note", "Comment" })
            Assert.Equal("<absent>", Value(entry.Context.AfterEntity, ignored));
    }

    [Fact]
    public async Task AuditedEntities_IsActiveAndExcludedActions_DecideWhatIsWritten()
    {
        using (var fixture = new AuditFixture(o => { o.AuditAllEntities = false; o.AuditedEntities.Add("customer"); }))
        {
            fixture.Db.Orders.Add(new Order { Title = "T" });
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            await fixture.Db.SaveChangesAsync();
            Assert.Equal("Customer", Assert.Single(await fixture.PublishedAsync()).EntityType);
        }

        using (var fixture = new AuditFixture(o => o.IsActive = false))
        {
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            await fixture.Db.SaveChangesAsync();
            Assert.Empty(await fixture.PublishedAsync());
        }

        using (var fixture = new AuditFixture(o => o.ExcludedActions.Add("Import")))
        {
            using (AuditContext.BeginScope("Import"))
            {
                fixture.Db.Customers.Add(new Customer { Name = "Alice" });
                await fixture.Db.SaveChangesAsync();
            }
            fixture.Db.Customers.Add(new Customer { Name = "Bob" });
            await fixture.Db.SaveChangesAsync();
            Assert.Equal("Bob", Assert.Single(await fixture.PublishedAsync()).EntityTitle);
        }
    }

    [Fact]
    public async Task DisplayNameMappingAndAttribute_WriteTheNameBesideTheId()
    {
        using var fixture = new AuditFixture(o => o.AddDisplayNameMapping<Order>(x => x.CustomerId, typeof(Customer)));
        fixture.Db.Customers.Add(new Customer { Name = "Alice" });
        await fixture.Db.SaveChangesAsync();
        fixture.Db.Orders.Add(new Order { Title = "T", CustomerId = 1, ManagerId = 1 });
        await fixture.Db.SaveChangesAsync();

        var entry = Assert.Single(await fixture.PublishedAsync(), e => e.EntityType == "Order");
        Assert.Equal("1 (\"Alice\")", Value(entry.Context.AfterEntity, "CustomerId"));
        Assert.Equal("1 (\"Alice\")", Value(entry.Context.AfterEntity, "ManagerId"));
    }

    [Fact]
    public async Task SensitiveFields_AreMaskedAtEveryDepthAndInLists()
    {
        using var fixture = new AuditFixture();
        using (AuditContext.BeginScope("Register", new { Form = new { Login = new { Password = "hunter2" } }, Logins = new[] { new { Token = "hunter2" } } }))
        {
            fixture.Db.Orders.Add(new Order { Title = "T", Password = "hunter2" });
            await fixture.Db.SaveChangesAsync();
        }

        var entry = Assert.Single(await fixture.PublishedAsync());
        Assert.Equal("****", Value(entry.Context.AfterEntity, "Password"));
        Assert.DoesNotContain("hunter2", JsonSerializer.Serialize(entry.Context));
    }

    [Fact]
    public async Task AuthenticatedUser_BecomesTheSubject()
    {
        using var fixture = new AuditFixture();
        var userId = Guid.NewGuid();
        fixture.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim("user_id", userId.ToString()), new Claim("name", "alice")], "test"));
        fixture.Db.Customers.Add(new Customer { Name = "Alice" });
        await fixture.Db.SaveChangesAsync();

        var entry = Assert.Single(await fixture.PublishedAsync());
        Assert.Equal((userId, "alice"), (entry.SubjectId, entry.SubjectTitle));
    }

    [Fact]
    public async Task NestedObjects_KeepTheirPropertyPath()
    {
        using var fixture = new AuditFixture();
        fixture.Db.Orders.Add(new Order { Title = "T", Home = new Address { City = "A" }, Work = new Address { City = "B" },
            Stops = [new Address { City = "C" }, new Address { City = "D" }] });
        await fixture.Db.SaveChangesAsync();

        var after = Assert.Single(await fixture.PublishedAsync()).Context.AfterEntity;
        Assert.Equal(("A", "B"), (Value(after, "Home.City"), Value(after, "Work.City")));
        Assert.Equal(("C", "D"), (Value(after, "Stops[0].City"), Value(after, "Stops[1].City")));
    }

    [Fact]
    public async Task ComplexValueToAndFromNull_GiveKeysOfTheSameShape()
    {
        using var fixture = new AuditFixture();
        var order = new Order { Title = "T", Work = new Address { City = "B" } };
        fixture.Db.Orders.Add(order);
        await fixture.Db.SaveChangesAsync();
        (order.Home, order.Work) = (new Address { City = "A" }, null);
        await fixture.Db.SaveChangesAsync();

        var update = Assert.Single(await fixture.PublishedAsync(), e => e.Action == "Update").Context;
        Assert.Equal((null, "A"), (Value(update.BeforeEntity, "Home"), Value(update.AfterEntity, "Home.City")));
        Assert.Equal(("B", null), (Value(update.BeforeEntity, "Work.City"), Value(update.AfterEntity, "Work")));
    }
}
