// Stand-in for the CAD host program's materials (Eltador.Cad.Materials): keeps the materials of each document in memory and raises the CAD events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;

namespace Eltador.Cad.Materials
{
    /// <summary>A material held by <see cref="InMemoryCadMaterials"/>.</summary>
    public sealed class InMemoryCadMaterial : ICadMaterial
    {
        private readonly InMemoryCadMaterials _owner;
        private Material _material;

        internal InMemoryCadMaterial(InMemoryCadMaterials owner, ICadDocument? document, string name, Material material)
        {
            _owner = owner;
            Document = document;
            Name = name;
            _material = material;
            _material.Name = name;
        }

        public string Name { get; }

        public ICadDocument? Document { get; }

        public MaterialPreview Preview
        {
            get
            {
                lock (_owner.SyncRoot)
                {
                    return _material.CreatePreview();
                }
            }
        }

        public Task<Material> ReadAsync(TextureSourceOption option = TextureSourceOption.None)
        {
            lock (_owner.SyncRoot)
            {
                return Task.FromResult(_material);
            }
        }

        /// <summary>Stores the material under this material's name and raises MaterialChanged.</summary>
        public Task WriteAsync(Material material)
        {
            if (material is null)
            {
                throw new ArgumentNullException(nameof(material));
            }

            lock (_owner.SyncRoot)
            {
                material.Name = Name;
                _material = material;
            }

            _owner.RaiseMaterialChanged(this);
            return Task.CompletedTask;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The materials of the CAD program, kept in memory per document. Names are unique per document
    /// (ignoring case); importing a name that exists replaces that material.
    /// </summary>
    public sealed class InMemoryCadMaterials : ICadMaterials
    {
        /// <summary>Characters a material name may not contain.</summary>
        public static readonly char[] InvalidNameCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}', '[', ']', ';' };

        private readonly List<InMemoryCadMaterial> _materials = new();

        public InMemoryCadMaterials(TextureTransformationUnit textureTransformationUnit = TextureTransformationUnit.Metric, bool areMaterialEventsSupported = true)
        {
            TextureTransformationUnit = textureTransformationUnit;
            AreMaterialEventsSupported = areMaterialEventsSupported;
        }

        internal object SyncRoot { get; } = new();

        public event EventHandler<MaterialAddedEventArgs>? MaterialAdded;
        public event EventHandler<MaterialRemovedEventArgs>? MaterialRemoved;
        public event EventHandler<MaterialChangedEventArgs>? MaterialChanged;
        public event EventHandler<SelectedMaterialChangedEventArgs>? SelectedMaterialChanged;

        public bool AreMaterialEventsSupported { get; }

        public TextureTransformationUnit TextureTransformationUnit { get; }

        public Task<IReadOnlyList<ICadMaterial>> GetAllMaterialsAsync(ICadDocument document)
        {
            lock (SyncRoot)
            {
                return Task.FromResult<IReadOnlyList<ICadMaterial>>(_materials.Where(m => m.Document == document || m.Document is null).ToList());
            }
        }

        /// <summary>Each material looks only like itself here.</summary>
        public Task<IReadOnlyList<ICadMaterial>> GetAppearanceGroupAsync(ICadMaterial material)
            => Task.FromResult<IReadOnlyList<ICadMaterial>>(new[] { material });

        public Task<(ICadMaterial Material, MaterialImportResult Result)> ImportMaterialAsync(ICadDocument document, string name, Material material)
        {
            if (material is null)
            {
                throw new ArgumentNullException(nameof(material));
            }

            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(InvalidNameCharacters) >= 0)
            {
                throw new ArgumentException($"'{name}' is no valid material name.", nameof(name));
            }

            InMemoryCadMaterial? existing;
            lock (SyncRoot)
            {
                existing = Find(document, name);
            }

            if (existing is not null)
            {
                existing.WriteAsync(material);
                return Task.FromResult<(ICadMaterial, MaterialImportResult)>((existing, MaterialImportResult.Replaced));
            }

            var added = AddMaterial(document, name, material);
            return Task.FromResult<(ICadMaterial, MaterialImportResult)>((added, MaterialImportResult.Added));
        }

        public Task<string> SanitizeMaterialNameAsync(string name)
        {
            var sanitized = new string((name ?? string.Empty).Where(c => !char.IsControl(c) && Array.IndexOf(InvalidNameCharacters, c) < 0).ToArray()).Trim();
            return Task.FromResult(sanitized.Length == 0 ? "Material" : sanitized);
        }

        public Task<MaterialNameValidationResult> ValidateMaterialNameAsync(ICadDocument document, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Task.FromResult(new MaterialNameValidationResult { IsEmpty = true });
            }

            var invalid = new string(name.Where(c => char.IsControl(c) || Array.IndexOf(InvalidNameCharacters, c) >= 0).Distinct().ToArray());
            bool exists;
            lock (SyncRoot)
            {
                exists = Find(document, name) is not null;
            }

            return Task.FromResult(invalid.Length == 0 && !exists
                ? MaterialNameValidationResult.Valid
                : new MaterialNameValidationResult { NameExists = exists, InvalidCharacters = invalid });
        }

        /// <summary>The CAD user creates a material (a library material when the document is null).</summary>
        public ICadMaterial AddMaterial(ICadDocument? document, string name, Material material)
        {
            InMemoryCadMaterial added;
            lock (SyncRoot)
            {
                if (Find(document, name) is not null)
                {
                    throw new InvalidOperationException($"A material named '{name}' exists already.");
                }

                added = new InMemoryCadMaterial(this, document, name, material);
                _materials.Add(added);
            }

            if (AreMaterialEventsSupported)
            {
                MaterialAdded?.Invoke(this, new MaterialAddedEventArgs(added));
            }

            return added;
        }

        /// <summary>The CAD user deletes a material.</summary>
        public bool RemoveMaterial(ICadMaterial material)
        {
            bool removed;
            lock (SyncRoot)
            {
                removed = material is InMemoryCadMaterial held && _materials.Remove(held);
            }

            if (removed && AreMaterialEventsSupported)
            {
                MaterialRemoved?.Invoke(this, new MaterialRemovedEventArgs(material));
            }

            return removed;
        }

        /// <summary>The CAD user picks a material (null: none).</summary>
        public void SelectMaterial(ICadMaterial? material)
        {
            if (AreMaterialEventsSupported)
            {
                SelectedMaterialChanged?.Invoke(this, new SelectedMaterialChangedEventArgs(material));
            }
        }

        internal void RaiseMaterialChanged(InMemoryCadMaterial material)
        {
            if (AreMaterialEventsSupported)
            {
                MaterialChanged?.Invoke(this, new MaterialChangedEventArgs(material));
            }
        }

        private InMemoryCadMaterial? Find(ICadDocument? document, string name)
            => _materials.FirstOrDefault(m => m.Document == document && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
