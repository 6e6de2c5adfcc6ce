/*
 * Applies a list of asset operations to a CAD document and returns a read-only list of results,
 * and it also exposes the supported transformation capabilities.
 */
using System;
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Assets;

public interface IAssetModificator
{
    TransformationCapabilities AssetTransformationCapabilities { get; }

    /// <summary>
    /// Progress is an IProgress&lt;int&gt;, so callers receive integer values.
    /// </summary>
    Task<IReadOnlyList<AssetOperationResult>> ExecuteAssetOperationsAsync(ICadDocument document,
        IProgress<int> progress,
        IList<IAssetOperation> operations);
}
