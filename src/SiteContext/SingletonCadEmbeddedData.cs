using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.SiteContext;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Manages a <see cref="DataObject"/> containing a serialised <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">The type of the data object's contents.</typeparam>
public class SingletonCadEmbeddedData<T>
{
    private readonly ICadEmbeddedDataObjects _inner;
    private readonly Guid _id;
    private readonly ILogger _logger;

    /// <summary>
    /// Constructor.
    /// </summary>
    public SingletonCadEmbeddedData(ICadEmbeddedDataObjects inner, Guid id, ILogger logger)
    {
        _inner = inner;
        _id = id;
        _logger = logger;
    }

    #region Existing Data Access

    /// <summary>
    /// Try to retrieve data from the document, throwing an exception if something goes wrong.
    /// </summary>
    public bool UnsafeTryGetStoredData(ICadDocument document, out T? data)
    {
        data = default;

        // The same identifier is used for get, store and delete, so one instance addresses exactly
        // one object per document.
        var o = _inner.GetStoredData(document, new DataObjectIdentifier(_id));

        if (o != null)
        {
            // A stored object whose JSON is the literal null still returns true, with data left
            // null.
            data = Deserialize(o.Data);
            // True means an object was found, not that it deserialised to a value.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Try to retrieve data from the document, logging an exception if something goes wrong.
    /// </summary>
    public bool TryGetStoredData(ICadDocument? document, out T? data)
    {
        data = default;

        // A missing or inaccessible document is treated as absent data, not as an error, and
        // nothing is logged.
        if (document == null || !document.IsAccessible)
        {
            return false;
        }

        try
        {
            if (UnsafeTryGetStoredData(document, out data))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            // Any read or deserialisation failure is logged and reported as absent data, so
            // callers cannot tell a corrupt object from a missing one.
            _logger.LogException(ex);
        }

        return false;
    }
    #endregion

    #region Existing and New Data Mangagement
    /// <summary>
    /// Store data to the document.
    /// </summary>
    public Task StoreDataAsync(ICadDocument document, T data)
    {
        // Writes the whole value under the fixed identifier, replacing the single stored object
        // rather than adding another one.
        var o = new DataObject(new DataObjectIdentifier(_id), Serialize(data));

        return _inner.ExecuteOperationsAsync(document, new SetEmbeddedDataOperation
        {
            DataObject = o,
        });
    }

    /// <summary>
    /// Delete data from the document.
    /// </summary>
    public Task DeleteDataAsync(ICadDocument document)
    {
        var i = new DataObjectIdentifier(_id);

        return _inner.ExecuteOperationsAsync(document, new DeleteEmbeddedDataOperation
        {
            Identifier = i,
        });
    }
    #endregion

    #region Serialization Methods

    /// <summary>
    /// Overrides must stay symmetric with Deserialize, or previously stored documents will stop
    /// reading back.
    /// </summary>
    protected virtual string Serialize(T data)
        => Newtonsoft.Json.JsonConvert.SerializeObject(data);

    protected virtual T? Deserialize(string data)
        => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data);
    #endregion
}
