using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Mitevex.Core.Auditing.Options;
using Mitevex.Core.Auditing.EntityAudit;
using System;

namespace Mitevex.Core.Auditing.Extensions;

/// <summary>
/// Методы расширения для регистрации интерсептора аудита в DbContext
/// </summary>
public static class AuditDbContextExtensions
{
    /// <summary>
    /// Извлекает и добавляет интерсептор аудита в DbContext
    /// </summary>
    /// <typeparam name="TContext">Тип контекста</typeparam>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="optionsAction">Действие для настройки опций контекста</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddDbContextWithAudit<TContext>(this IServiceCollection services, 
        Action<DbContextOptionsBuilder> optionsAction) where TContext : DbContext
    {
        // Pooled contexts run this options delegate once per pool, so the interceptor resolved
        // here is shared by every pooled instance for the pool's lifetime.
        services.AddDbContextPool<TContext>((serviceProvider, options) =>
        {
            // Настройка опций контекста
            optionsAction(options);

            // Добавление интерсептора аудита
            using var scope = serviceProvider.CreateScope();
            // The interceptor is scoped, so it is taken from a temporary scope that is disposed
            // when this delegate returns, while the interceptor stays in use.
            var auditInterceptor = scope.ServiceProvider.GetService<EntityAuditInterceptor>();
            // If AddEntityAudit was not called, the context is built without auditing and no error
            // is raised.
            if (auditInterceptor != null)
            {
                options.AddInterceptors(auditInterceptor);
            }
        });

        return services;
    }
}
