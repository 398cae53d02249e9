using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mitevex.Core.Auditing.Contracts;
using Mitevex.Core.Auditing.Core;
using Mitevex.Core.Auditing.Extensions;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;

namespace Mitevex.Core.Auditing.Tests;

/// <summary>
/// Joins the library as a host does: logging, AddHttpContextAccessor, AddFullAudit, an InMemory
/// DbContext, the hosted service running and a request's HttpContext on the accessor.
/// </summary>
public sealed class AuditFixture : IDisposable
{
    public enum Attach { AddEntityAuditInterceptor, AddEntityAuditToDbContext, AddDbContextWithAudit }

    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public AuditFixture(Action<AuditOptions>? configure = null, Attach attach = Attach.AddEntityAuditInterceptor,
        Action<DbContextOptionsBuilder>? useDatabase = null)
    {
        var services = new ServiceCollection().AddLogging().AddHttpContextAccessor().AddFullAudit(configure);
        var database = Guid.NewGuid().ToString();
        useDatabase ??= o => o.UseInMemoryDatabase(database);
        _ = attach switch
        {
            Attach.AddEntityAuditToDbContext => services.ConfigureDbContext<TestDb>(useDatabase).AddEntityAuditToDbContext<TestDb>(),
            Attach.AddDbContextWithAudit => services.AddDbContextWithAudit<TestDb>(useDatabase),
            _ => services.AddDbContext<TestDb>((sp, o) => useDatabase(o.AddEntityAuditInterceptor(sp))),
        };
        _provider = services.BuildServiceProvider();
        foreach (var hostedService in _provider.GetServices<IHostedService>())
            hostedService.StartAsync(CancellationToken.None).GetAwaiter().GetResult();

        _scope = _provider.CreateScope();
        HttpContext = new DefaultHttpContext { RequestServices = _scope.ServiceProvider };
        _provider.GetRequiredService<IHttpContextAccessor>().HttpContext = HttpContext;
        Db = _scope.ServiceProvider.GetRequiredService<TestDb>();
    }

    public DefaultHttpContext HttpContext { get; }

    public TestDb Db { get; }

    /// <summary>
    /// Waits until everything queued so far is published, by queueing a marker behind it.
    /// </summary>
    public static async Task<List<AuditEntry>> PublishedAsync(IServiceProvider services)
    {
        var publisher = (InMemoryAuditPublisher)services.GetRequiredService<IAuditPublisher>();
        var marker = new AuditEntry();
        await services.GetRequiredService<IKafkaProducer>().ProduceAsync("audit", marker);
        for (var i = 0; i < 500 && !publisher.GetAll().Contains(marker); i++)
            await Task.Delay(10);
        var entries = publisher.GetAll().ToList();
        Assert.Contains(marker, entries);
        publisher.Clear();
        return entries.Where(e => e != marker).ToList();
    }

    public Task<List<AuditEntry>> PublishedAsync() => PublishedAsync(_provider);

    public static string? Value(object? entity, string key) =>
        ((Dictionary<string, object?>)entity!).TryGetValue(key, out var value) ? value?.ToString() : "<absent>";

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
    }
}
