/*
 * Converts between JSON text made of nested string arrays and a sequence of CadPersistentId
 * values, with one id for each inner array, in both directions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Eltador.ViewModels.PaperModel;
public static class PaperModelConvert
{
    public static IEnumerable<CadPersistentId> Parse(string filterText)
    {
        // Null or empty text returns an empty array without calling the serializer. Otherwise
        // [["a","b"],["c"]] yields two ids.
        return string.IsNullOrEmpty(filterText)
                   ? []
                   : JsonSerializer.Deserialize<string[][]>(filterText)
                                   .Select(uniqueKeys => new CadPersistentId(uniqueKeys))
                                   .ToArray();
    }
    public static string Format(IEnumerable<CadPersistentId> persistentIds)
    {
        return JsonSerializer.Serialize(persistentIds.Select(persistentId => persistentId.ToArray())
                                                  .ToArray());
    }
}
