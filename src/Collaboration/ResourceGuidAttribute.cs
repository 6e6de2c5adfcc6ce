using System;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Marks a <see cref="Guid"/> property to extract <see cref="Eltador.CollaborationResourceData"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class ResourceGuidAttribute : Attribute
    {
    }
}
