// Stand-in for the CAD host program's material access (Eltador.Cad.Materials): the interfaces the host implements and their event arguments.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.Cad.Documents;

namespace Eltador.Cad.Materials
{
    /// <summary>One material of the CAD program. A library material has no document.</summary>
    public interface ICadMaterial
    {
        string Name { get; }

        ICadDocument? Document { get; }

        /// <summary>The list icon data of the stored material.</summary>
        MaterialPreview Preview { get; }

        Task<Material> ReadAsync(TextureSourceOption option = TextureSourceOption.None);

        Task WriteAsync(Material material);
    }

    /// <summary>The materials of the CAD program.</summary>
    public interface ICadMaterials
    {
        event EventHandler<MaterialAddedEventArgs>? MaterialAdded;
        event EventHandler<MaterialRemovedEventArgs>? MaterialRemoved;
        event EventHandler<MaterialChangedEventArgs>? MaterialChanged;
        event EventHandler<SelectedMaterialChangedEventArgs>? SelectedMaterialChanged;

        /// <summary>False when the CAD program raises none of the events above.</summary>
        bool AreMaterialEventsSupported { get; }

        TextureTransformationUnit TextureTransformationUnit { get; }

        Task<IReadOnlyList<ICadMaterial>> GetAllMaterialsAsync(ICadDocument document);

        /// <summary>The materials that look the same as the given one (the material itself included).</summary>
        Task<IReadOnlyList<ICadMaterial>> GetAppearanceGroupAsync(ICadMaterial material);

        /// <summary>Adds the material to the document; a material of the same name is replaced.</summary>
        Task<(ICadMaterial Material, MaterialImportResult Result)> ImportMaterialAsync(ICadDocument document, string name, Material material);

        /// <summary>Removes the characters the CAD program does not allow in material names.</summary>
        Task<string> SanitizeMaterialNameAsync(string name);

        Task<MaterialNameValidationResult> ValidateMaterialNameAsync(ICadDocument document, string name);
    }

    /// <summary>How the CAD program took an imported material.</summary>
    public enum MaterialImportResult
    {
        Failed = 0,
        Added = 1,
        Replaced = 2,
    }

    /// <summary>The answer of <see cref="ICadMaterials.ValidateMaterialNameAsync"/>.</summary>
    public sealed class MaterialNameValidationResult
    {
        public static MaterialNameValidationResult Valid { get; } = new();

        public bool IsValid => !NameExists && !IsEmpty && InvalidCharacters.Length == 0;

        public bool NameExists { get; init; }

        public bool IsEmpty { get; init; }

        public string InvalidCharacters { get; init; } = string.Empty;
    }

    public class MaterialAddedEventArgs : EventArgs
    {
        public MaterialAddedEventArgs(ICadMaterial material) => Material = material;

        public ICadMaterial Material { get; }
    }

    public class MaterialRemovedEventArgs : EventArgs
    {
        public MaterialRemovedEventArgs(ICadMaterial material) => Material = material;

        public ICadMaterial Material { get; }
    }

    public class MaterialChangedEventArgs : EventArgs
    {
        public MaterialChangedEventArgs(ICadMaterial material) => Material = material;

        public ICadMaterial Material { get; }
    }

    public class SelectedMaterialChangedEventArgs : EventArgs
    {
        public SelectedMaterialChangedEventArgs(ICadMaterial? selectedMaterial) => SelectedMaterial = selectedMaterial;

        public ICadMaterial? SelectedMaterial { get; }
    }
}
