/*
 * Drains the in-process audit queue in a single background loop and hands each dequeued entry to
 * the audit publisher. Each publish runs inside a tracing activity parented to the trace context
 * captured at enqueue time. Publish failures are logged together with the serialized entry, and
 * the loop then moves on.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Mitevex.Core.Auditing.Interfaces;
using Mitevex.Core.Auditing.Options;
using Mitevex.Core.Tracing;

namespace Mitevex.Core.Auditing.Queues;

/// <summary>
/// Фоновый сервис для обработки аудит-событий из очереди
/// </summary>
public class AuditProcessingHostedService : BackgroundService
{
    private readonly IAuditQueue _auditQueue;
    private readonly IAuditPublisher _auditPublisher;
    private readonly AuditOptions _options;
    private readonly ILogger<AuditProcessingHostedService> _logger;

    /// <summary>
    /// Инициализирует новый экземпляр класса AuditProcessingHostedService
    /// </summary>
    /// <param name="auditQueue">Очередь аудит-событий</param>
    /// <param name="auditPublisher">Издатель аудит-событий</param>
    /// <param name="options">Опции аудита</param>
    /// <param name="logger">Логгер</param>
    public AuditProcessingHostedService(
        IAuditQueue auditQueue,
        IAuditPublisher auditPublisher,
        IOptions<AuditOptions> options,
        ILogger<AuditProcessingHostedService> logger)
    {
        // Each dependency is required; a null argument, or options whose Value is null, fails
        // construction with ArgumentNullException.
        _auditQueue = auditQueue ?? throw new ArgumentNullException(nameof(auditQueue));
        _auditPublisher = auditPublisher ?? throw new ArgumentNullException(nameof(auditPublisher));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Выполняет основную логику фонового сервиса
    /// </summary>
    /// <param name="stoppingToken">Токен для остановки сервиса</param>
    /// <returns>Задача выполнения</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Audit Processing Hosted Service запущен");

        // Items are handled strictly one at a time: the next dequeue starts only after the
        // previous publish attempt finishes.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation while waiting in DequeueAsync surfaces as OperationCanceledException
            // and ends the loop through the break.
            try
            {
                // Получить запись аудита из очереди
                var auditItem = await _auditQueue.DequeueAsync(stoppingToken);

                // DequeueAsync returns null when the semaphore was signaled but no item could be
                // taken, so null is skipped rather than treated as the end of the queue.
                if (auditItem != null)
                {
                    await ProcessAuditItemAsync(auditItem, stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Завершение работы сервиса
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при обработке аудит-события");
            }
        }

        _logger.LogInformation("Audit Processing Hosted Service остановлен");
    }

    /// <summary>
    /// A present TraceContext with a non-default TraceId makes the publish activity a child of the
    /// enqueuing trace; otherwise no explicit parent is given.
    /// </summary>
    private async Task ProcessAuditItemAsync(AuditQueueItem auditItem, CancellationToken cancellationToken)
    {
        // Если есть TraceContext в сообщении, создаем дочерний активити от него
        Activity? activity = auditItem.TraceContext.HasValue && auditItem.TraceContext.Value.TraceId != default
            ? MitevexTracing.StartActivity("audit publish", ActivityKind.Internal, auditItem.TraceContext.Value)
            : MitevexTracing.StartActivity("audit publish", ActivityKind.Internal);

        using (activity)
        {
            activity?.SetTag("messaging.destination.name", auditItem.Topic);
            activity?.SetTag("mitevex.layer", "audit");

            try
            {
                // Публикуем аудит-запись
                await _auditPublisher.PublishAsync(auditItem.AuditEntry, cancellationToken);
                _logger.LogDebug("Аудит-запись опубликована: {EntityType} {Action} by {SubjectId}", 
                    auditItem.AuditEntry.EntityType, auditItem.AuditEntry.Action, auditItem.AuditEntry.SubjectId);
            }
            catch (Exception ex)
            {
                // The failure is recorded on the span and logged, and the item is not re-enqueued.
                // This catch also takes OperationCanceledException, so cancellation during publish
                // is logged rather than stopping the loop here.
                activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                activity?.AddException(ex);
                var auditEntryJson = JsonSerializer.Serialize(auditItem.AuditEntry);
                _logger.LogError(ex, "Ошибка при публикации аудит-записи. AuditEntry: {AuditEntryJson}, Сообщение: {Message}", 
                    auditEntryJson, ex.Message);
            }
        }
    }
}
