// Stand-in for the CAD host program: thrown when a CAD object (a material, a view...) was deleted or replaced and can no longer be used.
namespace Eltador.Cad;

public class ObjectInvalidException : InvalidOperationException
{
    public ObjectInvalidException(string objectName)
        : this(objectName, $"The CAD object '{objectName}' is no longer valid.")
    {
    }

    public ObjectInvalidException(string objectName, string message) : base(message)
    {
        ObjectName = objectName;
    }

    /// <summary>Name of the object that became invalid.</summary>
    public string ObjectName { get; }
}
