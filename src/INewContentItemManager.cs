using System;
using System.Collections.Generic;
using Eltador.Content;

namespace Eltador.ViewModels;

/// <summary>
/// Remembers when content items (assets, materials) were first seen, so libraries can mark the
/// ones that are new.
/// </summary>
public interface INewContentItemManager
{
    IEnumerable<Guid> GetNewItems(ContentType contentType);

    bool IsNew(ContentType contentType, Guid id);

    void RegisterNewItems(ContentType contentType, IEnumerable<Guid> ids);
}
