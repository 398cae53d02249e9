using System.Security.Claims;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;

namespace Mitevex.Core.Auditing.Tests;

public class AuditContextTests
{
    [Fact]
    public async Task EntriesInsideAScope_CarryTheActionItsParametersAndOneCorrelationId()
    {
        using var fixture = new AuditFixture();
        using (AuditContext.BeginScope("Register", new Dictionary<string, object> { ["batch"] = 7 }, fixture.HttpContext, "Crm"))
        {
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            fixture.Db.Customers.Add(new Customer { Name = "Bob" });
            await fixture.Db.SaveChangesAsync();
        }
        using (AuditContext.BeginScope("Import", new { File = "a.csv" }))
        {
            AuditContext.SetAction("Reimport");
            fixture.Db.Customers.Add(new Customer { Name = "Carol" });
            await fixture.Db.SaveChangesAsync();
        }

        var entries = await fixture.PublishedAsync();

        var registered = entries.Where(e => e.Action == "Register").ToList();
        Assert.Equal(2, registered.Count);
        Assert.All(registered, e => Assert.Equal(("Action", AuditSourceType.Action, "Crm"), (e.Source, e.SourceType, e.BusinessEntity)));
        Assert.All(registered, e => Assert.Equal(7, Convert.ToInt32(e.Context.AdditionalContext!["batch"])));
        Assert.Single(registered.Select(e => e.CorrelationId).Distinct());
        var reimport = Assert.Single(entries, e => e.Action == "Reimport");
        Assert.Equal("a.csv", reimport.Context.AdditionalContext!["File"]);
    }

    [Fact]
    public async Task ActionOnlyMode_WritesNoEntityEntry()
    {
        using var fixture = new AuditFixture();
        using (AuditContext.BeginScope("Report", entityAuditMode: EntityAuditMode.ActionOnly))
        {
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            await fixture.Db.SaveChangesAsync();
        }

        Assert.Empty(await fixture.PublishedAsync());
    }

    [Fact]
    public async Task CovertSignals_ShowInTheEntryAndIsCovertRequestFollowsTheMode()
    {
        using var fixture = new AuditFixture();
        var payload = Convert.ToBase64String("{\"ppuv_covert\":true}"u8.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        fixture.HttpContext.Request.Headers.Authorization = $"Bearer eyJhbGciOiJub25lIn0.{payload}.";

        Assert.False(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Off));
        fixture.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity("test"));
        Assert.True(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Off));
        Assert.False(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Host));
        CovertAuditHelper.SetCovertRequest(fixture.HttpContext);
        Assert.True(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Host));
        fixture.HttpContext.Request.Headers.Authorization = default;
        Assert.False(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Off));
        Assert.True(CovertAuditHelper.IsCovertRequest(fixture.HttpContext, AuditCovertDetectionMode.Both));

        fixture.HttpContext.Request.Headers.Authorization = $"Bearer eyJhbGciOiJub25lIn0.{payload}.";
        fixture.Db.Customers.Add(new Customer { Name = "Alice" });
        await fixture.Db.SaveChangesAsync();

        var context = Assert.Single(await fixture.PublishedAsync()).Context.AdditionalContext!;
        Assert.Equal((true, true), (context["covertClaimPresent"], context["hostCovertRequested"]));
    }

    [Fact]
    public async Task EndingAnInnerScope_GivesBackTheOuterOne()
    {
        using var fixture = new AuditFixture();
        using (AuditContext.BeginScope("Outer"))
        {
            using (AuditContext.BeginScope("Inner"))
            {
            }
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            await fixture.Db.SaveChangesAsync();
        }

        Assert.Equal("Outer", Assert.Single(await fixture.PublishedAsync()).Action);
    }

    [Fact]
    public async Task SubjectSetForTheAction_IsWrittenOnItsEntries()
    {
        using var fixture = new AuditFixture();
        var subjectId = Guid.NewGuid();
        using (AuditContext.BeginScope("Transfer"))
        {
            AuditContext.SetSubject(subjectId, "Bob");
            fixture.Db.Customers.Add(new Customer { Name = "Alice" });
            await fixture.Db.SaveChangesAsync();
        }

        var entry = Assert.Single(await fixture.PublishedAsync());
        Assert.Equal((subjectId, "Bob"), (entry.SubjectId, entry.SubjectTitle));
    }
}
