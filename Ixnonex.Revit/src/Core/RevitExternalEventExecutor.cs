using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Diagnostics;

namespace Ixnonex.Revit.Core;

/// <summary>
/// Ejecuta callbacks marshalleados al thread de UI de Revit mediante un único ExternalEvent.
/// Cada RunOnRevit encola una petición en orden global FIFO y llama a ExternalEvent.Raise.
/// Execute dequeuea un número acotado de peticiones y, si quedaron pendientes, las vuelve a raisear
/// para no monopolizar el thread de UI de Revit en un solo slot.
/// </summary>
public sealed class RevitExternalEventExecutor : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Caps the work done in one UI slot; anything beyond 50 is left for a re-raise.
    /// </summary>
    private const int MaxRequestsPerExecute = 50;

    /// <summary>
    /// A concurrent queue because requests are enqueued from any thread while Execute drains them
    /// on the Revit UI thread.
    /// </summary>
    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();
    private readonly ExternalEvent _externalEvent;
    private readonly CancellationTokenSource _disposal = new();
    private bool _disposed;

    public RevitExternalEventExecutor()
    {
        // ExternalEvent.Create has to run in a Revit API context, so construct this executor
        // there.
        _externalEvent = ExternalEvent.Create(this);
    }

    public string GetName() => "ixnonex Revit UI-thread executor";

    /// <summary>
    /// Encola un action fire-and-forget y pide a Revit ejecutarlo en su próximo slot de UI.
    /// </summary>
    public void RunOnRevit(Action<UIApplication> action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        if (_disposed)
        {
            RevitLogger.Warn("[Revit.Exec] RunOnRevit ignored: executor disposed.");
            return;
        }

        // Enqueue before Raise so the handler finds the item. Pending means an earlier raise will
        // already drain it.
        _queue.Enqueue(action);
        var request = _externalEvent.Raise();
        if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
        {
            RevitLogger.Warn($"[Revit.Exec] ExternalEvent.Raise returned {request}; request may not run.");
        }
    }

    /// <summary>
    /// Encola un callback que devuelve T y devuelve un Task&lt;T&gt; que completa cuando
    /// Execute termina de procesar la petición (o falla). Permite a callers async/WebView2
    /// marshalar al thread de UI y observar el resultado sin bloquearse.
    /// </summary>
    public Task<T> RunOnRevitAsync<T>(Func<UIApplication, T> action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // Continuations run asynchronously so awaiting code does not resume inline on the Revit UI
        // thread in the middle of Execute.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_disposed)
        {
            RevitLogger.Warn("[Revit.Exec] RunOnRevitAsync rejected: executor disposed.");
            completion.SetException(new ObjectDisposedException(nameof(RevitExternalEventExecutor)));
            return completion.Task;
        }

        // Disposal fails a request still in the queue, so its caller does not wait forever.
        var disposal = _disposal.Token.Register(() => completion.TrySetException(new ObjectDisposedException(nameof(RevitExternalEventExecutor))));
        _queue.Enqueue(app =>
        {
            disposal.Dispose();
            // A request whose caller was already told it failed is skipped, so it has no effects.
            if (completion.Task.IsCompleted)
            {
                return;
            }

            try
            {
                completion.SetResult(action(app));
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        var request = _externalEvent.Raise();
        if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
        {
            RevitLogger.Warn($"[Revit.Exec] ExternalEvent.Raise returned {request}; async request may not run.");
            // The action stays queued, and Execute skips it once the task has failed; TrySet avoids
            // throwing if the task has already completed.
            completion.TrySetException(new InvalidOperationException(
                $"Revit external event was not accepted: {request}"));
        }

        return completion.Task;
    }

    /// <summary>
    /// Execute processes up to <see cref="MaxRequestsPerExecute"/> queued requests. If more remain
    /// after this slot (queue still non-empty), it raises the event again so the remaining requests
    /// run in a later UI slot.
    /// </summary>
    public void Execute(UIApplication app)
    {
        if (_disposed)
        {
            return;
        }

        int processed = 0;
        // Failed actions count toward the cap, and one failure never stops the rest of the batch.
        while (processed < MaxRequestsPerExecute && _queue.TryDequeue(out var action))
        {
            try
            {
                action(app);
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Revit.Exec] Queued Revit action failed.", ex);
            }

            processed++;
        }

        // Re-raising only when items remain avoids an empty extra slot.
        if (!_queue.IsEmpty)
        {
            var request = _externalEvent.Raise();
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                RevitLogger.Warn($"[Revit.Exec] Re-raise for remaining queue returned {request}.");
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before draining so calls arriving during disposal are refused instead of
        // queued.
        _disposed = true;
        while (_queue.TryDequeue(out _))
        {
        }

        _disposal.Cancel();

        try
        {
            _externalEvent.Dispose();
        }
        catch (Exception ex)
        {
            RevitLogger.Error("[Revit.Exec] ExternalEvent disposal failed.", ex);
        }
    }
}
