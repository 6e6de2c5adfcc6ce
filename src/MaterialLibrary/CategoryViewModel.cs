using System;

namespace Eltador.ViewModels.MaterialLibrary;

/// <summary>
/// This class represents the category of material list, including id, name, and count.
/// </summary>
public class CategoryViewModel
{
    /// <summary>
    /// Count is fixed at construction; a new instance is needed when the number changes.
    /// </summary>
    public Guid Id { get; }
    public string Name { get; }
    public int Count { get; }

    public CategoryViewModel(Guid id, string name, int count)
    {
        Id = id;
        Name = name;
        Count = count;
    }
}
