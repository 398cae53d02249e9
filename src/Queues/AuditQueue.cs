using System.Collections.Concurrent;
using System.Diagnostics;
using Mitevex.Core.Auditing.Contracts;

namespace Mitevex.Core.Auditing.Queues;

/// <summary>
/// Потокобезопасная реализация очереди аудита в памяти процесса
/// </summary>
public class AuditQueue : IAuditQueue, IDisposable
{
    /// <summary>
    /// The semaphore count tracks the number of enqueued items, one Release per Enqueue and one
    /// Wait per Dequeue.
    /// </summary>
    private readonly ConcurrentQueue<AuditQueueItem> _queue = new();
    private readonly SemaphoreSlim _semaphore = new(0);

    /// <summary>
    /// Добавляет событие в очередь
    /// </summary>
    /// <param name="topic">Топик</param>
    /// <param name="auditEntry">Аудит-запись</param>
    /// <returns>Задача добавления в очередь</returns>
    public Task EnqueueAsync(string topic, AuditEntry auditEntry)
    {
        // Activity.Current is captured at enqueue time on the caller's thread, since the
        // background consumer runs without the caller's ambient activity.
        var item = new AuditQueueItem
        {
            Topic = topic,
            AuditEntry = auditEntry,
            TraceContext = Activity.Current?.Context,
            EnqueueTime = DateTime.UtcNow
        };

        // Enqueue must come before Release so a woken consumer finds the item.
        _queue.Enqueue(item);
        _semaphore.Release(); // Сигнализируем ожидающему потоку

        // Enqueueing is synchronous and never blocks; the Task return only fits the interface.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Извлекает одно событие из очереди
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>Элемент очереди или null, если очередь пуста</returns>
    public async Task<AuditQueueItem?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        // Ожидаем, пока в очереди появится элемент
        await _semaphore.WaitAsync(cancellationToken);

        // Извлекаем элемент из очереди
        return _queue.TryDequeue(out var item) ? item : null;
    }

    /// <summary>
    /// Получает количество элементов в очереди
    /// </summary>
    public int Count => _queue.Count;

    /// <summary>
    /// Освобождает ресурсы
    /// </summary>
    public void Dispose()
    {
        // After disposal any pending or later DequeueAsync throws ObjectDisposedException.
        _semaphore?.Dispose();
    }
}
