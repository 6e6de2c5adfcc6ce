/*
 * An embedded view data provider keyed by view name, with a Try lookup and a get-or-create that
 * returns the entry's Guid.
 */
using System;
using System.ComponentModel;

namespace Eltador.ViewModels.EltadorViews;

public interface IEmbeddedEltadorViewsProvider : IEmbeddedDataProvider<EltadorViewData>, IStoredDataObjectsNotification, INotifyPropertyChanged
{
    bool TryGetViewData(string viewName, out EltadorViewData viewData);
    (Guid, EmbeddedData<EltadorViewData>) GetOrCreateEmbeddedData(string viewName);
}
