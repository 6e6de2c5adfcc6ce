/*
 * Holds one paper model variant, with its id, name, category, preview bitmap and persistent ids,
 * and raises change notifications through SetProperty when any scalar value is assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using SkiaSharp;

#nullable enable

namespace Eltador.ViewModels.Settings.Visual
{
    /// <summary>
    ///     Provides the paper model asset for the paper model material.
    /// </summary>
    public class PaperModelAssetViewModel : ObservableObject
    {
        private Guid _variantId;
        private string? _variantName;
        private uint _categoryId;
        private SKBitmap? _previewImage;

        public Guid VariantId
        {
            get => _variantId;
            set => SetProperty(ref _variantId, value);
        }

        public string? VariantName
        {
            get => _variantName;
            set => SetProperty(ref _variantName, value);
        }

        public uint CategoryId
        {
            get => _categoryId;
            set => SetProperty(ref _categoryId, value);
        }

        public SKBitmap? PreviewImage
        {
            get => _previewImage;
            set => SetProperty(ref _previewImage, value);
        }

        /// <summary>
        /// No setter is exposed: callers add and remove ids through the interface. Because the
        /// backing store is an ObservableCollection, those edits raise collection change events
        /// even though this property never raises PropertyChanged.
        /// </summary>
        public ICollection<CadPersistentId> PersistentIds => _persistentIds;
        private ObservableCollection<CadPersistentId> _persistentIds = [];
    }
}
