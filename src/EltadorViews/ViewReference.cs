/*
 * Versioned reference to a view by Id and an optional name, with TypeName "ViewReference" and
 * version 1.
 */
namespace Eltador.ViewModels.EltadorViews
{
    public class ViewReference : IVersionableData
    {
        public Guid Id { get; set; }

        public string? Name { get; set; }

        public string TypeName { get; } = nameof(ViewReference);

        public int Version { get; } = 1;
    }
}
