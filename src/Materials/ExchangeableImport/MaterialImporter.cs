/*
 * Imports an exchangeable material into the CAD document. It converts the material to the exported
 * form, then to a CAD material under the given name, and hands that to the CAD materials service.
 * It then awaits the MaterialImported handlers with the resulting material and whether it was
 * added or replaced. Name sanitizing and validation go straight to the same service, and
 * validation is scoped to this importer's document.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.Materials;

namespace Eltador.ViewModels.Materials.ExchangeableImport
{
    public sealed class MaterialImporter : IMaterialImporter
    {
        private readonly ICadMaterials _cadMaterials;
        private readonly ExportedMaterialConverter _exportedMaterialConverter;
        private readonly ICadDocument _document;

        public event EventHandler<MaterialImportedEventArgs>? MaterialImported;

        public MaterialImporter(
            ICadMaterials cadMaterials,
            ExportedMaterialConverter exportedMaterialConverter,
            ICadDocument document)
        {
            _cadMaterials = cadMaterials;
            _exportedMaterialConverter = exportedMaterialConverter;
            _document = document;
        }

        /// <inheritdoc />
        public async Task<MaterialEntryId> ImportMaterialAsync(string name, ExchangeableMaterial material)
        {
            // Conversion has two steps: a static one to the exported material form, then the
            // injected converter, which also takes the name.
            var convertedMaterial = ExchangeableMaterialConverter.ConvertToExportedMaterial(material);
            var cadMaterial = _exportedMaterialConverter.Convert(name, convertedMaterial);
            var (resultMaterial, importResult) = await _cadMaterials.ImportMaterialAsync(_document, name, cadMaterial);

            var eventArgs = new MaterialImportedEventArgs
            {
                Material = resultMaterial,
                ImportResult = importResult
            };
            // Handlers are awaited before the id is returned, so a subscriber such as
            // MaterialEntryProvider has processed the import by the time the caller gets the id.
            await MaterialImported.InvokeAsync(this, eventArgs);

            // The id wraps the material returned by the service, and ids compare by that native
            // object.
            return new MaterialEntryId(resultMaterial);
        }

        /// <inheritdoc />
        public Task<string> SanitizeNameAsync(string name)
        {
            return _cadMaterials.SanitizeMaterialNameAsync(name);
        }

        /// <inheritdoc />
        public Task<MaterialNameValidationResult> ValidateMaterialNameAsync(string name)
        {
            return _cadMaterials.ValidateMaterialNameAsync(_document, name);
        }
    }
}
