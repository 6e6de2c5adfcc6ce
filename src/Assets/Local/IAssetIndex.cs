using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.BasicTypes;
using Eltador.FileFormats.AssetFormat.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>
///     Asset Index stores asset definition heads in a local database.
/// </summary>
public interface IAssetIndex
{
    /// <summary>
    ///     If true, it's necessary to rebuild the index.
    /// </summary>
    bool NeedsRefresh { get; }

    /// <summary>
    ///     Gets save directory (directory where are AssetPackages to be searched recursively).
    /// </summary>
    string SourceDirectory { get; }

    /// <summary>
    ///     Gets or sets whether this index is active. If true, index will be refreshed on file system changes and its
    ///     <see cref="AssetsChanged" /> event will be raised.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    ///     This event is raised whenever a change in the asset index was detected.
    /// </summary>
    /// <remarks>
    ///     <see cref="IsActive" /> must be true for this event to be raised.
    /// </remarks>
    [SuppressMessage("Design", "CA1003:Use generic event handler instances", Justification = "Keep MVVM consistent")]
    event EventHandler<EventArgs> AssetsChanged;

    /// <summary>
    ///     <see cref="IAssetIndex" /> implementation can use this event to allow tracking of asset changes.
    /// </summary>
    event EventHandler<AssetChangedEventArgs> AssetChanged;

    /// <summary>
    /// Queryable view of definition heads keyed by asset id.
    /// </summary>
    Task<IQueryable<KeyValuePair<Guid, AssetDefinitionHead>>> GetQueryableDefinitionHeadsAsync();

    /// <summary>
    /// Returns null when the id is not in the index.
    /// </summary>
    Task<string?> GetAssetDefinitionPathAsync(Guid identifier);

    /// <summary>
    /// Returns null when the id is not in the index.
    /// </summary>
    Task<string?> GetAssetDataPathAsync(Guid identifier);

    /// <summary>
    /// Rebuilds the index regardless of NeedsRefresh.
    /// </summary>
    void ForceRefresh();

    /// <summary>
    /// Begins tracking file system changes so that the change events can be raised.
    /// </summary>
    void StartTrackingChanges();

    /// <summary>
    /// Ends file system change tracking.
    /// </summary>
    void StopTrackingChanges();
}
