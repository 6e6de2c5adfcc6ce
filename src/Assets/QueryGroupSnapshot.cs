using System;

#nullable enable

namespace Eltador.ViewModels.Assets
{
    public class QueryGroupSnapshot
    {
        /// <summary>
        /// Sentinel Count value marking a group whose match count is invalid.
        /// </summary>
        public const int InvalidCount = -1;

        /// <summary>
        /// The GUID of the tag or category.
        /// </summary>
        public Guid Id { get; init; }

        public string? Name { get; init; }

        /// <summary>
        /// Count of matches in this group. -1 if invalid.
        /// </summary>
        public int Count { get; init; }

        public bool IsActive { get; init; }
    }
}
