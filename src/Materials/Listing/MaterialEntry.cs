/*
 * Observable display row for one material in the list. It holds the name, preview color, material
 * type, a selection flag and a recently-imported flag, and each raises a change notification when
 * set. UpdateWith copies the display values from a fresh entry for the same material.
 */
using System;
using System.Diagnostics;
using Eltador.Cad.Materials;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Listing
{
    [DebuggerDisplay("Name = {" + nameof(Name) + "}")]
    public class MaterialEntry : ObservableObject
    {
        private string _name;
        private SKColor _color;
        private MaterialType _type;
        private bool _isSelected;
        private bool _recentlyImported;

        public MaterialEntry(MaterialEntryId id)
        {
            Id = id;
        }

        public MaterialEntryId Id { get; }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public SKColor Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public MaterialType Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool RecentlyImported
        {
            get => _recentlyImported;
            set => SetProperty(ref _recentlyImported, value);
        }

        /// <summary>
        /// Copies Name, Color and Type and clears RecentlyImported, while IsSelected is left as it
        /// is. Throws when the ids differ, and ids compare by their native id.
        /// </summary>
        public void UpdateWith(MaterialEntry updateEntry)
        {
            if (updateEntry.Id != Id)
            {
                throw new ArgumentException($"Both material entries must share the same {nameof(MaterialEntry.Id)}.",
                    nameof(updateEntry));
            }

            Name = updateEntry.Name;
            Color = updateEntry.Color;
            Type = updateEntry.Type;
            RecentlyImported = false;
        }
    }
}
