/*
 * Carries an asset's id, name, description and preview bitmap, all init-only, for display.
 */
using System;
using SkiaSharp;

namespace Eltador.ViewModels.Revit
{
    public class AssetPreviewMetadata
    {
        public Guid Id { get; init; }

        public string Name { get; init; }

        public string Description { get; init; }

        public SKBitmap Thumbnail { get; init; }
    }
}
