using Microsoft.Extensions.DependencyInjection; 
using Mitevex.Core.Auditing.Options;
using Mitevex.Core.Auditing.Core;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.EntityAudit;
using Mitevex.Core.Auditing.Queues; 

namespace Mitevex.Core.Auditing; 

/// <summary>
/// Методы расширения для регистрации аудита в DI-контейнере
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Добавляет базовый аудит в DI-контейнер
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегт для настройки опций аудита</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddAuditServices(this IServiceCollection services, Action<AuditOptions>? configureOptions = null)
    {
        // The options instance is built once here and registered as a singleton, so the delegate
        // runs at registration time, not per resolve.
        var options = new AuditOptions();
        configureOptions?.Invoke(options);
        // This registers the plain AuditOptions type; consumers that ask for
        // IOptions<AuditOptions> get a separately configured instance that the delegate never
        // touched.
        services.AddSingleton(options);

        // Регистрация в памяти очереди аудита
        services.AddSingleton<IAuditQueue, AuditQueue>();

        // Регистрация IKafkaProducer на основе очереди
        services.AddSingleton<IKafkaProducer>(provider =>
            new QueueProducer(provider.GetRequiredService<IAuditQueue>()));

        // Регистрация IAuditPublisher для обработки из очереди
        services.AddSingleton<IAuditPublisher, InMemoryAuditPublisher>();

        // Регистрация фонового сервиса для обработки аудита из очереди
        services.AddHostedService<AuditProcessingHostedService>();

        // Scoped, so each request or DbContext scope gets its own audit service and current user.
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<ICurrentUserService, CurrentUserService>();

        // Регистрация дедуп-сервиса сущностей для производительности
        services.AddSingleton<IAuditDedupStore, InMemoryAuditDedupStore>();

        // Calling this twice registers the queue, publisher and hosted service twice; AddFullAudit
        // already calls it.
        return services;
    }

    /// <summary>
    /// Добавляет EntityAudit (EF Core интерсепторы) в DI-контейнер
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddEntityAudit(this IServiceCollection services)
    {
        // Only the interceptor is registered here; it depends on the services from
        // AddAuditServices, so that must also be called.
        services.AddScoped<EntityAuditInterceptor>();
        return services;
    }

    /// <summary>
    /// Добавляет полный аудит (и базовый, и EntityAudit) в DI-контейнер
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегт для настройки опций аудита</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddFullAudit(this IServiceCollection services, Action<AuditOptions>? configureOptions = null)
    {
        // Base services come first because the interceptor resolves them.
        services.AddAuditServices(configureOptions);
        services.AddEntityAudit();
        return services;
    }
}
