/*
 * Loads material definitions either right away or through one background thread that runs queued
 * actions in order. A deferred load registers a linked cancellation source for its material id. It
 * then enqueues an action that blocks on the loader and completes a TaskCompletionSource, and
 * returns that task. CancelLoadMaterialDefiniton cancels the registered source. Nothing here
 * completes the queue, so the thread waits for work until the process ends.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.MaterialLibrary;

/// <summary>
/// Manages the loading operations for material definitions, supporting both immediate and deferred loading with cancellation support.
/// </summary>
public class MaterialLoadingOperationManager
{
    private readonly MaterialDefinitionLoader _materialDefinitionLoader;
    private readonly BlockingCollection<Action> _loadQueue;
    private readonly Thread _loadThread;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _cancellationTokenLookup;

    public MaterialLoadingOperationManager(MaterialDefinitionLoader materialDefinitionLoader)
    {
        _materialDefinitionLoader = materialDefinitionLoader;
        _cancellationTokenLookup = new();
        _loadQueue = new();
        _loadThread = new(() => ProcessLoadQueue(_loadQueue))
        {
            IsBackground = true,
            Name = "Remote Material Loader",
        };
        _loadThread.Start();
    }

    /// <summary>
    /// Creates a task that will load the material metadata asynchronously when it is scheduled for execution. 
    /// </summary>
    public Task<MaterialDefinition> LoadMaterialMetaDataAsync(
        Guid materialId,
        int targetRevision,
        OperationSchedule schedule,
        CancellationToken cancellationToken = default)
    {
        if (schedule == OperationSchedule.Immediately)
        {
            // Immediate loads bypass the queue and are never registered, so
            // CancelLoadMaterialDefiniton cannot reach them; only the caller's token can cancel
            // them.
            return LoadMaterialDefinitionAsync(materialId, targetRevision, cancellationToken);
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // There is one entry per material id. A second deferred load for the same id overwrites
        // the first entry, so a cancel then reaches only the later load.
        _cancellationTokenLookup[materialId] = cts;
        var tcs = new TaskCompletionSource<MaterialDefinition>();
        _loadQueue.Add(() =>
        {
            try
            {
                // Blocking here keeps the loader thread busy for the whole load, so queued loads
                // run one at a time in the order they were added.
                tcs.SetResult(LoadMaterialDefinitionAsync(materialId, targetRevision, cts.Token).GetAwaiter().GetResult());
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either the caller's token or CancelLoadMaterialDefiniton ends
                // the task as canceled, not as faulted.
                tcs.SetCanceled();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
            finally
            {
                // The entry is removed and its source disposed after every run, whatever the
                // outcome.
                _cancellationTokenLookup.TryRemove(materialId, out _);
                cts.Dispose();
            }
        });
        return tcs.Task;
    }

    private Task<MaterialDefinition> LoadMaterialDefinitionAsync(Guid materialId, int targetRevision, CancellationToken cancellationToken)
    {
        return _materialDefinitionLoader.GetDefinitionAsync(materialId, targetRevision, cancellationToken);
    }


    /// <summary>
    /// Cancels the queued loading of the definition of the specified material.
    /// </summary>
    public void CancelLoadMaterialDefiniton(MaterialDefinitionViewModel material)
    {
        // TryRemove makes a repeated cancel, or a cancel for an unregistered id, do nothing.
        if (_cancellationTokenLookup.TryRemove(material.Id, out var cts))
        {
            cts.Cancel();
        }
    }

    private static void ProcessLoadQueue(BlockingCollection<Action> queue)
    {
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                // Failures are swallowed so that one bad action cannot end the loader thread. The
                // actions built above already pass their own errors into their tasks.
                action();
            }
            catch
            {
            }
        }
    }

}
