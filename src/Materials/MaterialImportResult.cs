using System;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Feedback;
using Eltador.IO;
using Eltador.Localization;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Materials.ExchangeableExport;

namespace Eltador.ViewModels.Materials;

public sealed class MaterialImportResult
{
    /// <summary>
    /// Shared instance for failures. Its MaterialEntryId is null, so callers check both Succeeded
    /// and the id.
    /// </summary>
    public static MaterialImportResult Failed { get; } = new()
    {
        Succeeded = false
    };

    public bool Succeeded { get; init; }

    public MaterialEntryId MaterialEntryId { get; init; }

    /// <summary>
    ///     Initializes a new instance of the <see cref="MaterialImportResult" /> class.
    /// </summary>
    /// <param name="entryId">The entry identifier.</param>
    /// <param name="succeeded">True, if the import succeeded; otherwise false.</param>
    public MaterialImportResult(MaterialEntryId entryId, bool succeeded)
    {
        if (entryId == null)
            throw new ArgumentNullException(nameof(entryId));

        MaterialEntryId = entryId;
        Succeeded = succeeded;
    }

    /// <summary>
    /// Used only by Failed, so Failed is the only result that can have a null MaterialEntryId.
    /// </summary>
    private MaterialImportResult() { }
}
