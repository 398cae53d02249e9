using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;
using Mitevex.Core.Auditing.Extensions;
using Mitevex.Core.Auditing.Options;

namespace Mitevex.Core.Auditing.Tests;

[ApiController]
[Route("items")]
public class ItemsController(TestDb db) : ControllerBase
{
    [HttpGet("{id}")]
    [AuditAction("ViewItem", DedupKeyArguments = ["id"])]
    public int View(int id) => id;

    [HttpGet("page/{page}")]
    [AuditAction("Browse")]
    public int Browse(int page)
    {
        AuditContext.SetDedupKey("catalogue");
        return page;
    }

    [HttpPost]
    [AuditAction("AddCustomer", BusinessEntity = "Crm")]
    public async Task<int> Add(string name)
    {
        db.Customers.Add(new Customer { Name = name });
        return await db.SaveChangesAsync();
    }

    [HttpGet("subject/{id}")]
    [AuditAction("Impersonate")]
    public Guid Subject(Guid id)
    {
        AuditContext.SetSubject(id, "Bob");
        return id;
    }

    [HttpGet("fail")]
    [AuditAction("Fail")]
    public int Fail() => throw new InvalidOperationException("boom");
}

public class AuditActionTests
{
    private static async Task<WebApplication> StartAsync(Action<AuditOptions>? configure = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddControllers().AddApplicationPart(typeof(ItemsController).Assembly);
        builder.Services.AddFullAudit(configure);
        var database = Guid.NewGuid().ToString();
        builder.Services.AddDbContext<TestDb>((sp, o) => o.UseInMemoryDatabase(database).AddEntityAuditInterceptor(sp));
        var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();
        return app;
    }

    private static async Task<List<AuditEntry>> RequestAsync(WebApplication app, string method, string path)
    {
        await Record.ExceptionAsync(() => app.GetTestClient().SendAsync(new HttpRequestMessage(new HttpMethod(method), path)));
        return await AuditFixture.PublishedAsync(app.Services);
    }

    [Fact]
    public async Task RepeatedActions_AreCollapsedByTheirDedupKey()
    {
        await using var app = await StartAsync();

        var entry = Assert.Single(await RequestAsync(app, "GET", "/items/1"));
        Assert.Equal(("ViewItem", "Action", AuditSourceType.Action, AuditType.UserAction), (entry.Action, entry.Source, entry.SourceType, entry.Type));
        Assert.Equal(1, Convert.ToInt32(entry.Context.AdditionalContext!["id"]));
        Assert.Empty(await RequestAsync(app, "GET", "/items/1"));
        Assert.Single(await RequestAsync(app, "GET", "/items/2"));
        Assert.Single(await RequestAsync(app, "GET", "/items/page/1"));
        Assert.Empty(await RequestAsync(app, "GET", "/items/page/2"));
    }

    [Fact]
    public async Task ActionThatSaves_GivesTheEntityEntryUnlessItIsActionOnly()
    {
        await using (var app = await StartAsync())
        {
            var entry = Assert.Single(await RequestAsync(app, "POST", "/items?name=Alice"));
            Assert.Equal(("AddCustomer", "Customer", "Crm", AuditType.SystemAction), (entry.Action, entry.EntityType, entry.BusinessEntity, entry.Type));
        }

        await using (var app = await StartAsync(o => o.ActionOnlyAudits.Add("addcustomer")))
        {
            var entry = Assert.Single(await RequestAsync(app, "POST", "/items?name=Alice"));
            Assert.Equal(("AddCustomer", "", "Crm", AuditType.UserAction), (entry.Action, entry.EntityType, entry.BusinessEntity, entry.Type));
        }
    }

    [Fact]
    public async Task SubjectSetInsideTheAction_ShowsInTheEntry()
    {
        await using var app = await StartAsync();
        var subjectId = Guid.NewGuid();

        var entry = Assert.Single(await RequestAsync(app, "GET", $"/items/subject/{subjectId}"));
        Assert.Equal((subjectId, "Bob"), (entry.SubjectId, entry.SubjectTitle));
    }

    [Fact]
    public async Task ThrowingAction_IsWrittenOnlyWhenAuditExceptionsIsOn()
    {
        await using (var app = await StartAsync())
            Assert.Empty(await RequestAsync(app, "GET", "/items/fail"));

        await using (var app = await StartAsync(o => o.AuditExceptions = true))
            Assert.Equal("boom", Assert.Single(await RequestAsync(app, "GET", "/items/fail")).Context.AdditionalContext!["exception"]);
    }
}
