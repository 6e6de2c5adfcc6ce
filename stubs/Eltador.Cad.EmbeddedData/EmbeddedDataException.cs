// Stand-in for the CAD host program: a problem with the data stored inside a document.
namespace Eltador.Cad.EmbeddedData;

public class EmbeddedDataException : Exception
{
    public EmbeddedDataException(string message) : base(message)
    {
    }

    public EmbeddedDataException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
