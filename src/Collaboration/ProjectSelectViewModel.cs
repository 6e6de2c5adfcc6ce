using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Eltador.ViewModels.BimTrack;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Represents a view model for selecting a project server wide.
/// </summary>
public class ProjectSelectViewModel
{
    private readonly IBimTrackApiClient _apiClient;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// The currently selected <see cref="ProjectViewModel"/>
    /// </summary>
    public ProjectViewModel? SelectedProject { get; set; }

    public CollaborationIssuesSource CurrentIssuesSource { get; }

    /// <summary>
    /// The projects available for selection on the server.
    /// </summary>
    public ObservableCollection<ProjectViewModel> Projects { get; } = new();

    /// <summary>
    /// Initializes a new <see cref="ProjectSelectViewModel"/>.
    /// </summary>
    /// <param name="apiClient">The API client used to load the <see cref="Projects"/>.</param>
    /// <param name="collaborationSettingsProvider">The <see cref="ICollaborationSettingsProvider"/> to determine <see cref="CurrentIssuesSource"/>.</param>
    /// <param name="dispatcher"></param>
    public ProjectSelectViewModel(
        IBimTrackApiClient apiClient,
        ICollaborationSettingsProvider collaborationSettingsProvider,
        IDispatcher dispatcher)
    {
        _apiClient = apiClient;
        _dispatcher = dispatcher;
        CurrentIssuesSource = collaborationSettingsProvider.DocumentIssuesSource;
    }

    /// <summary>
    /// Refreshes <see cref="Projects"/> from the server that the <see cref="_apiClient"/> is connected to.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> for cancelling the refresh operation.</param>
    /// <exception cref="OperationCanceledException">Thrown when <paramref name="cancellationToken"/> requests cancellation.</exception>
    public async Task RefreshProjectsAsync(CancellationToken cancellationToken)
    {
        // Clearing first means a failed or cancelled refresh leaves only the projects of the hubs
        // that completed.
        Projects.Clear();

        var allTasks = new List<Task>();
        var tasks = new List<Task>(5);

        var hubs = await _apiClient.GetHubsAsync(cancellationToken);
        foreach (var hub in hubs)
        {
            // The continuation rethrows a fault's first inner exception so the awaited task faults
            // with the real error instead of a nested AggregateException.
            var task = _apiClient.GetProjectsAsync(hub.Id, cancellationToken).ContinueWith(t =>
            {
                if (t.IsFaulted)
                    throw t.Exception.InnerException;
                if (t.IsCompleted)
                {
                    // Projects is an ObservableCollection bound to the UI, so additions are
                    // marshalled through the dispatcher; cancellation is checked again there so
                    // late results are dropped.
                    _dispatcher.Invoke(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        foreach (var project in t.Result)
                        {
                            Projects.Add(new ProjectViewModel(hub, project));
                        }
                    });
                }
            }, cancellationToken);

            tasks.Add(task);
            allTasks.Add(task);

            // Requests run in batches of five; after each full batch the method waits for it, then
            // pauses one second before starting more.
            if (tasks.Count == 5)
            {
                try
                {
                    // Failures are swallowed here so the batch still drains; the final WhenAll
                    // over allTasks rethrows them.
                    await Task.WhenAll(tasks.ToArray());
                }
                catch
                {
                    // Exception will be re-thrown below in allTasks
                }

                cancellationToken.ThrowIfCancellationRequested();

                /*
                 * The API starts returning errors when making too many requests simultaneously.
                 * Ideally, this would use per-server throttling but there's no robust way to figure out which projects belong to which hub.
                 * Thus, if we just loaded 5 requests, we'll wait before making more requests.
                 */
                if (hubs.Length > allTasks.Count)
                {
                    // We still have more items to load, wait so we don't do too many requests all at once!
                    await Task.Delay(1000);
                    // The batch list is only reset when more hubs remain; with exactly five hubs
                    // the loop ends without a pause.
                    tasks.Clear();
                }
            }
        }

        // Just to bubble up any exception.
        await Task.WhenAll(allTasks.ToArray());
    }
}
