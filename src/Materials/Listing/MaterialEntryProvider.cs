/*
 * Turns CAD material events for one document into MaterialEntryChangeEventArgs for the list.
 * Additions, changes and selection changes share one path, which drops events for a suspended
 * material and for materials of other documents. Removals take their own path, which checks only
 * the document. When the CAD side raises no material events, completed imports become Added or
 * Replaced events instead. The provider also builds the full entry list on demand and can push
 * icon updates for every material in an appearance group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.Materials;

namespace Eltador.ViewModels.Materials.Listing
{
    public sealed class MaterialEntryProvider : IMaterialEntryProvider
    {
        private readonly ICadMaterials _materials;
        private readonly ICadDocument _document;
        /// <summary>
        /// Events for this material are dropped while a SuspendMaterialEvents scope is open. Only
        /// one material is held at a time: a new scope overwrites it, and disposing any scope
        /// clears it.
        /// </summary>
        private ICadMaterial? _suspendedMaterial;

        public event EventHandler<MaterialEntryChangeEventArgs>? MaterialEntriesChanged;
        public event EventHandler<EventArgs>? MaterialEntryCollectionChanged;

        public MaterialEntryProvider(
            ICadMaterials materials,
            ICadDocument document,
            ExchangeableImport.IMaterialImporter materialImporter)
        {
            _materials = materials;

            _materials.MaterialAdded += OnMaterialAdded;
            _materials.MaterialRemoved += OnMaterialRemoved;
            _materials.MaterialChanged += OnMaterialChanged;
            _materials.SelectedMaterialChanged += OnSelectedMaterialChanged;

            _document = document;
            materialImporter.MaterialImported += OnMaterialImported;
        }

        /// <summary>
        /// When Material events are not available, we simulate the import events
        /// </summary>
        private void OnMaterialImported(object? sender, MaterialImportedEventArgs e)
        {
            // No need to simulate events when Cad implements them
            if (_materials.AreMaterialEventsSupported)
            {
                return;
            }

            // Import results other than Added and Replaced raise nothing.
            switch (e.ImportResult)
            {
                case Eltador.Cad.Materials.MaterialImportResult.Added:
                    RaiseMaterialChangeEvent(e.Material, MaterialEntryChangeAction.Added);
                    break;
                case Eltador.Cad.Materials.MaterialImportResult.Replaced:
                    RaiseMaterialChangeEvent(e.Material, MaterialEntryChangeAction.Replaced);
                    break;
            }
        }

        private void OnMaterialAdded(object? sender, MaterialAddedEventArgs args)
        {
            RaiseMaterialChangeEvent(args.Material, MaterialEntryChangeAction.Added);
        }

        private void OnMaterialChanged(object? sender, MaterialChangedEventArgs args)
        {
            RaiseMaterialChangeEvent(args.Material, MaterialEntryChangeAction.Replaced);
        }

        private void OnSelectedMaterialChanged(object? sender, SelectedMaterialChangedEventArgs args)
        {
            RaiseMaterialChangeEvent(args.SelectedMaterial, MaterialEntryChangeAction.Selected);
        }

        private void RaiseMaterialChangeEvent(ICadMaterial? material, MaterialEntryChangeAction action)
        {
            if (material is null)
            {
                // A null material is forwarded with a null id and no entry; the list finds no row
                // for it, so it changes nothing there.
                MaterialEntriesChanged?.Invoke(this, new MaterialEntryChangeEventArgs(null, action));
                return;
            }

            // Compares against the suspended instance by reference, before the document check and
            // before any entry is built.
            if (material == _suspendedMaterial)
            {
                return;
            }

            // Check if material belongs to current document
            // document can be null - is then material exists in all open documents and is in a way always part of current document
            if (material.Document is not null && material.Document != _document)
            {
                return;
            }

            // The entry takes the material's current name and preview.
            var materialEntry = ToMaterialEntry(material);
            MaterialEntriesChanged?.Invoke(this, new MaterialEntryChangeEventArgs(materialEntry.Id, action, materialEntry));
        }

        /// <summary>
        /// Removals skip the suspension check, so a suspended material's removal is still reported.
        /// </summary>
        private void OnMaterialRemoved(object? sender, MaterialRemovedEventArgs args)
        {
            var material = args.Material;
            // As in the change path, document-less materials exist in all open documents, so their
            // removals are reported too.
            if (material.Document is not null && material.Document != _document)
            {
                return;
            }

            // Only the id is sent, because the list needs nothing more to find and remove the row.
            var materialId = new MaterialEntryId(material);
            MaterialEntriesChanged?.Invoke(this, new MaterialEntryChangeEventArgs(materialId, MaterialEntryChangeAction.Removed, null));
        }

        public async Task<List<MaterialEntry>> GetEntriesAsync()
        {
            // Reads this document's materials and maps them through the same conversion the events
            // use, so loaded entries and event entries match by id.
            var materials = await _materials.GetAllMaterialsAsync(_document);
            var materialEntries = materials.Select(ToMaterialEntry);
            return materialEntries.ToList();
        }

        public async Task UpdateMaterialEntryWithOverridesAsync(ICadMaterial cadMaterial, Material materialWithOverrides)
        {
            // One preview is made from the overridden material and applied to every member of the
            // appearance group. All members share its type and color but keep their own names.
            var preview = materialWithOverrides.CreatePreview();
            var appearanceGroup = await _materials.GetAppearanceGroupAsync(cadMaterial);
            var materialEntries = appearanceGroup.Select(material => new MaterialEntry(new MaterialEntryId(material))
            {
                Name = material.Name,
                Type = preview.MaterialType,
                Color = preview.Color.ToColor()
            });
            // Each group member raises its own ReplacedIcon event; the list ignores those whose
            // ids it does not hold.
            foreach (var entry in materialEntries)
            {
                MaterialEntriesChanged?.Invoke(this,
                    new MaterialEntryChangeEventArgs(entry.Id, MaterialEntryChangeAction.ReplacedIcon, entry));
            }
        }

        /// <summary>
        /// Disposing the returned scope resumes events. Events raised for the material in the
        /// meantime are dropped, not queued.
        /// </summary>
        public IDisposable SuspendMaterialEvents(ICadMaterial cadMaterial)
        {
            return new SuspendMaterialEventsScope(this, cadMaterial);
        }

        private sealed class SuspendMaterialEventsScope : IDisposable
        {
            private readonly MaterialEntryProvider _owner;

            public SuspendMaterialEventsScope(MaterialEntryProvider owner, ICadMaterial cadMaterial)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
                _owner._suspendedMaterial = cadMaterial;
            }

            public void Dispose()
            {
                _owner._suspendedMaterial = null;
            }
        }

        private MaterialEntry ToMaterialEntry(ICadMaterial cadMaterial)
        {
            var preview = cadMaterial.Preview;
            return new MaterialEntry(new MaterialEntryId(cadMaterial))
            {
                Name = cadMaterial.Name,
                Type = preview.MaterialType,
                Color = preview.Color.ToColor(),
            };
        }

        public static ICadMaterial? ExtractMaterialInstance(MaterialEntryId materialEntryId)
        {
            // Reverses the wrapping of a material in an id: a null id gives null, and a native id
            // that is not an ICadMaterial makes the cast throw.
            return (ICadMaterial?)materialEntryId?.GetNativeId();
        }
    }
}
