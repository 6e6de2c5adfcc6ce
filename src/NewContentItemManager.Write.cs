using System;
using System.IO;
using Eltador.Content;

namespace Eltador.ViewModels;

public partial class NewContentItemManager
{
    /// <summary>
    /// Writes the dates of one content type back to its JSON file. Write errors are logged and
    /// are not thrown. Once the mesh index is written, the legacy asset index it replaced is removed.
    /// </summary>
    private void WriteNewItemsData(ContentType contentType)
    {
        var (path, data) = _itemDates[contentType];

        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                _fileSystemProvider.CreateDirectory(directory);
            }

            using (var writer = _fileSystemProvider.CreateText(path))
            {
                _serializer.Serialize(writer, data);
            }

            if (contentType == ContentType.Mesh && _fileSystemProvider.Exists(_legacyAssetDatesFile))
            {
                _fileSystemProvider.Delete(_legacyAssetDatesFile);
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }
}
