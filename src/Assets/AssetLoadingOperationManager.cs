/*
 * Deduplicates concurrent loads of asset definitions, keyed by asset id and source, so that
 * callers asking for the same asset share one task. A job wraps a not-yet-started task, and
 * ScheduleJob either starts it at once or hands it to a per-owner-type, per-source queue drained
 * by its own background thread. Each job counts its requesters, and each requester's cancellation
 * token lowers that count. When the count reaches zero, the job cancels the load. When the load
 * ends, the job removes its cache entry and disposes its registrations and token source. A job
 * left with no requesters is replaced by a fresh one, not reused.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Eltador.ExtensionMethods;
using Eltador.Cad.Assets;


namespace Eltador.ViewModels.Assets;


public class AssetLoadingOperationManager
{
    public AssetLoadingOperationManager(IAssetComponentResolver assetComponentResolver)
    {
        _assetComponentResolver = assetComponentResolver;
    }
    
    
    private readonly IAssetComponentResolver _assetComponentResolver;
    /// <summary>
    /// Maps each key to the job that now serves it; the job's own completion code clears the entry.
    /// </summary>
    private readonly ConcurrentDictionary<AssetKey, Job> _cache = new();
    /// <summary>
    /// One LoadQueue, and so one background thread, exists per pair of queue-owner type and source,
    /// created on first use and kept afterwards.
    /// </summary>
    private readonly ConcurrentDictionary<(Type Type, AssetSourceType AssetSource), LoadQueue> _loadQueues = new();


    public Task<AssetDefinition> LoadAssetDefinitionAsync<TQueueOwner>(
        Guid assetId,
        int targetRevision,
        AssetSourceType assetSource,
        OperationSchedule schedule,
        CancellationToken cancellationToken = default)
    {
        var key = new AssetKey(assetId, assetSource);
        
        // WaitAsync lets each caller stop waiting on its own token without ending the shared task
        // that other callers still await.
        return _cache.AddOrUpdate(key,
                // If there is no existing entry, add a new job
                _ =>
                {
                    var job = CreateJob();

                    ScheduleJob(job);

                    return job;
                },
                // If there is an existing entry, add another requester and schedule the job if it isn't cancelled
                (_, job) =>
                {
                    // Fails only after every earlier requester has cancelled, so the old job is
                    // already cancelling and a new one is made.
                    if (!job.TryAddRequest(cancellationToken))
                    {
                        job = CreateJob();
                    }

                    // For a reused job this matters only while its task is still unstarted; an
                    // Immediately caller can then start a task that is still waiting in a queue.
                    ScheduleJob(job);
                    
                    return job;
                })
            .Task.WaitAsync(cancellationToken);


        Job CreateJob() => new(this, key, targetRevision, cancellationToken);
        
        
        void ScheduleJob(Job job)
        {
            // A started or finished task must be neither started nor queued again.
            if (job.Task.Status != TaskStatus.Created)
            {
                return;
            }
            
            if (schedule == OperationSchedule.Immediately)
            {
                try
                {
                    // Another thread may start the task between the status check and this call;
                    // the exception from Start is ignored, since the task runs either way.
                    job.Task.Start();
                }
                catch { /* Nothing to do */ }
                
                return;
            }

            // The same task may be added to a queue more than once; the consumer's status check
            // means it still runs only once.
            _loadQueues.GetOrAdd((typeof(TQueueOwner), assetSource), static _ => new LoadQueue())
                .Queue.Add(job.Task);
        }
    }


    private readonly record struct AssetKey(Guid id, AssetSourceType source) : IEquatable<AssetKey>
    {
        public Guid Id { get; } = id;

        public AssetSourceType Source { get; } = source;
    }


    private class Job
    {
        public Job(
            AssetLoadingOperationManager owner,
            AssetKey key,
            int targetRevision,
            CancellationToken cancellationToken)
        {
            Key = key;
            // Callers' tokens never reach the loader; only this job-owned source does, so one
            // caller cancelling leaves the others' load running.
            _cancellationTokenSource = new CancellationTokenSource();

            // The source is assigned first because a token that is already cancelled runs
            // RemoveRequest inside Register, which then cancels the source.
            AddRequestInternal(cancellationToken);

            CancellationTokenSource cancellationTokenSource = _cancellationTokenSource;

            // Created cold, so ScheduleJob or a queue thread decides where it runs; GetResult
            // blocks that thread for the whole load.
            Task = new(() =>
            {
                try
                {
                    return owner._assetComponentResolver.ResolveAssetDefinitionLoader(key.Source)
                        .GetDefinitionAsync(key.Id, targetRevision, cancellationTokenSource.Token)
                        .GetAwaiter()
                        .GetResult();
                }
                finally
                {
                    // Runs after success, failure or cancellation, so a finished job is not handed
                    // to later callers.
                    owner._cache.CompareRemove(Key, this);

                    foreach (CancellationTokenRegistration registration in _cancellationTokenRegistrations)
                    {
                        registration.Dispose();
                    }

                    cancellationTokenSource.Dispose();
                }
            });
        }


        public AssetKey Key { get; }

        public Task<AssetDefinition> Task { get; }

        
        public bool TryAddRequest(CancellationToken cancellationToken)
        {
            // The lock makes the zero check and the increment atomic with respect to
            // RemoveRequest.
            using var k = _requestsSync.EnterScope();
            
            // Job does not have any requests and presumably was cancelled, but the completion wasn't executed yet:
            // do not reuse it
            if (_requests == 0)
            {
                return false;
            }

            AddRequestInternal(cancellationToken);

            return true;
        }


        private void AddRequestInternal(CancellationToken cancellationToken)
        {
            _requests++;
            _cancellationTokenRegistrations.Add(cancellationToken.Register(RemoveRequest));
        }


        private void RemoveRequest()
        {
            using var k = _requestsSync.EnterScope();
            
            // For example, with two requesters the first cancel leaves 1 and the load goes on, and
            // the second leaves 0 and cancels it.
            if (--_requests is 0)
            {
                _cancellationTokenSource.Cancel();
            }
        }


        private readonly ConcurrentBag<CancellationTokenRegistration> _cancellationTokenRegistrations = [];
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Counts callers still waiting; it falls only through cancellation, not when the load
        /// completes.
        /// </summary>
        private int _requests = 0;
        private readonly System.Threading.Lock _requestsSync = new();
    }


    private class LoadQueue
    {
        public LoadQueue()
        {
            // The thread is a background thread, so it does not keep the process alive;
            // CompleteAdding is not called in this class.
            new Thread(ProcessLoadQueue) { IsBackground = true, Name = "Asset Loader" }.Start();
        }


        private void ProcessLoadQueue()
        {
            foreach (Task task in Queue.GetConsumingEnumerable())
            {
                if (task.Status == TaskStatus.Created)
                {
                    // Tasks run one after another in arrival order on this thread. Load errors are
                    // stored in the task for awaiting callers, and RunSynchronously throws only if
                    // the task was started elsewhere meanwhile.
                    try { task.RunSynchronously(); } catch { }
                }
            }
        }

        
        public BlockingCollection<Task> Queue { get; } = [];
    }
}
