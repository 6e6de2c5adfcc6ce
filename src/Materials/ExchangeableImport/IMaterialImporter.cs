/*
 * Imports an exchangeable material under a name and returns its entry id; names can be sanitized
 * and validated beforehand, and MaterialImported is exposed.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad.Materials;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.ViewModels.Materials.Listing;

namespace Eltador.ViewModels.Materials.ExchangeableImport;

public interface IMaterialImporter
{
    event EventHandler<MaterialImportedEventArgs> MaterialImported;

    Task<MaterialEntryId> ImportMaterialAsync(string name, ExchangeableMaterial material);

    Task<string> SanitizeNameAsync(string name);
    Task<MaterialNameValidationResult> ValidateMaterialNameAsync(string name);
}
