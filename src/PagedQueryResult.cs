/*
 * Presents a server-side paged query as an indexable result and fetches pages lazily. The
 * constructor reads the page size and total count from the first page's response, creates one task
 * slot per page and seeds slot 0. GetDataAsync maps an item index to its page and, under a lock,
 * starts a download if that page's slot is empty. It then reads the item from the awaited page.
 * Concurrent requests for the same page share one task. GetAllDataAsync requests the first index
 * of each page and concatenates the pages in order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.WebServices;

namespace Eltador.ViewModels;

public class PagedQueryResult<TRequest, TResponse, TResult> : IPagedQueryResult<TResult>
    where TResponse : PaginationResult<TResult>
{
    public delegate Task<TResponse> RequestMethod(TRequest request, PageOptions options, CancellationToken cancellationToken);

    private readonly Lock _responsesLock = new();
    private readonly RequestMethod _requestMethod;
    private readonly TRequest _request;
    private readonly int _pageSize;
    private readonly Task<TResult[]>[] _responses;

    public int Count { get; }

    public PagedQueryResult(RequestMethod requestMethod, TRequest request, TResponse firstPageResponse)
    {
        _requestMethod = requestMethod;
        _request = request;
        _pageSize = firstPageResponse.PageSize;
        Count = firstPageResponse.TotalCount;

        // Example: TotalCount 45 with PageSize 20 gives ceiling(2.25) = 3 pages; TotalCount 0
        // gives 0 pages, and nothing is seeded.
        var nPages = (int) Math.Ceiling((float) firstPageResponse.TotalCount / firstPageResponse.PageSize);

        _responses = new Task<TResult[]>[nPages];

        if (nPages > 0)
        {
            _responses[0] = Task.FromResult(firstPageResponse.Values.ToArray());
        }
    }

    public async Task<TResult> GetDataAsync(int index, CancellationToken cancellationToken = default)
    {
        // Example: with PageSize 20, index 41 is page 2, offset 1.
        var pageIndex = index / _pageSize;

        Task<TResult[]> responseTask;

        using (_responsesLock.EnterScope())
        {
            responseTask = _responses[pageIndex];

            if (responseTask == null)
            {
                // The task stays in its slot, so a failed or cancelled download is returned again
                // to later callers for that page. The first caller's token is the one used for the
                // shared download.
                responseTask = _responses[pageIndex] = DownloadPageAsync(pageIndex, cancellationToken);
            }
        }

        var response = await responseTask.ConfigureAwait(false);
        return response[index % _pageSize];
    }

    public async Task<TResult[]> GetAllDataAsync(CancellationToken cancellationToken = default)
    {
        var responseTasks = Enumerable.Range(0, _responses.Length).Select(i => GetDataAsync(i * _pageSize, cancellationToken));
        await Task.WhenAll(responseTasks).ConfigureAwait(false);
        // After WhenAll every slot holds a completed task, so Result does not block here.
        return _responses.SelectMany(m => m.Result).ToArray();
    }

    private async Task<TResult[]> DownloadPageAsync(int pageIndex, CancellationToken cancellationToken)
    {
        // Pages are requested with zero-based numbers, matching pageIndex.
        var response = await _requestMethod(_request, new PageOptions { Page = pageIndex, PageSize = _pageSize }, cancellationToken).ConfigureAwait(false);
        return response.Values.ToArray();
    }
}
