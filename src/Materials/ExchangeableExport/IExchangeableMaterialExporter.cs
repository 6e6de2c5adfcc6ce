/*
 * Exports exchangeable materials to package files and imports them from a path or a stream. Both
 * imports take a confirmTextureOverwrite callback that maps a string to a bool.
 */
using System;
using System.ComponentModel;
using System.IO;
using Eltador.FileFormats.ExchangeableMaterials;

namespace Eltador.ViewModels.Materials.ExchangeableExport;

public interface IExchangeableMaterialExporter : INotifyPropertyChanged
{
    string ImportedTexturesPath { get; }

    void ExportMaterial(ExchangeableMaterial material, string packageFile);
    bool TryImportMaterial(string packageFile, Func<string, bool> confirmTextureOverwrite, out ExchangeableMaterial? material);
    bool TryImportMaterial(Stream packageStream, Func<string, bool> confirmTextureOverwrite, out ExchangeableMaterial? material);
}
