/*
 * Asynchronously converts a revision of an AI-generated material package into an exchangeable
 * material for a given language code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.FileFormats.ExchangeableMaterials;

namespace Eltador.ViewModels.Materials.AIMaterialGenerator;

public interface IAIMaterialGeneratorConverter
{
    Task<ExchangeableMaterial> ConvertMaterialAsync(Guid packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default);
}
