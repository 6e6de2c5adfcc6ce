/*
 * Category entry as read from the category JSON file, with an optional icon path and count.
 */
using System;

namespace Eltador.ViewModels.Assets
{
    public struct FileBasedCategoryData
    {
        public Guid Id { get; init; }

        public string EnglishName { get; init; }

        public string? IconPath { get; init; }

        public int? Count { get; init; }
    }
}
