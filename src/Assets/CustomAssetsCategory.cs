/*
 * Value type describing a user-defined asset category: its ID, name, optional icon path and member
 * asset IDs.
 */
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets
{
    public struct CustomAssetsCategory
    {
        public Guid Id { get; init; }

        public string Name { get; init; }

        public string? IconPath { get; init; }

        public IReadOnlyList<Guid> Assets { get; init; }
    }
}
