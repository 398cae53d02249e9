using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Mitevex.Core.Auditing.EntityAudit;

namespace Mitevex.Core.Auditing.Extensions;

/// <summary>
/// Методы расширения для добавления интерсептора аудита в DbContext
/// </summary>
public static class DbContextExtensions
{
    /// <summary>
    /// Добавляет интерсептор аудита в DbContext
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <typeparam name="TContext">Тип контекста DbContext</typeparam>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddEntityAuditToDbContext<TContext>(this IServiceCollection services) where TContext : DbContext
    {
        // Both the context and its options are scoped, so a fresh interceptor is created for every
        // context instance.
        services.AddDbContext<TContext>((serviceProvider, options) => 
        {
            // Создаём интерсептор с зависимостями из DI-контейнера
            var interceptor =
                ActivatorUtilities.CreateInstance<EntityAuditInterceptor>(serviceProvider);

            // Добавляем интерсептор в опции DbContext
            options.AddInterceptors(interceptor);
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        return services;
    }

    /// <summary>
    /// Добавляет интерсептор аудита в DbContextOptionsBuilder
    /// </summary>
    /// <param name="optionsBuilder">Конструктор опций DbContext</param>
    /// <param name="serviceProvider">Провайдер сервисов для получения интерсептора</param>
    /// <returns>Конструктор опций для цепочки вызовов</returns>
    public static DbContextOptionsBuilder AddEntityAuditInterceptor(this DbContextOptionsBuilder optionsBuilder, IServiceProvider serviceProvider)
    {
        // Uses GetService, so with no registered interceptor the builder is returned unchanged;
        // scoped resolution needs a scoped provider.
        var interceptor = serviceProvider.GetService<EntityAuditInterceptor>();
        if (interceptor != null)
        {
            optionsBuilder.AddInterceptors(interceptor);
        }
        return optionsBuilder;
    }
}
