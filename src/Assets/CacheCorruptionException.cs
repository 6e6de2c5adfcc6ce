using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// The asset cache holds files that contradict each other, e.g. several outline files for one variant.
/// </summary>
public class CacheCorruptionException : Exception
{
    public CacheCorruptionException(string message, Guid assetId, IEnumerable<string> files) : base(message)
    {
        AssetId = assetId;
        Files = [.. files];
    }

    public Guid AssetId { get; }

    public IReadOnlyList<string> Files { get; }
}
