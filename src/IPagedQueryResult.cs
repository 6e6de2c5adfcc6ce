using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Represents the results returned by a paginated data source query.
    /// </summary>
    public interface IPagedQueryResult<TResult>
    {
        /// <summary>
        /// Gets the number of retrived results.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets all the results retrieved.
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <returns>All results.</returns>
        Task<TResult[]> GetAllDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets an individual result with a certain index.
        /// </summary>
        /// <param name="index">Index of the retrieved result.</param>
        /// <param name="cancellationToken">Cancellation Token.</param>
        Task<TResult> GetDataAsync(int index, CancellationToken cancellationToken = default);
    }
}
