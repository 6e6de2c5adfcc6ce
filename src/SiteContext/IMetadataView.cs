/*
 * Presents one site context metadata entry: its scene item, key and names, plus settable select,
 * highlight and hide flags; Parent links entries into a hierarchy whose ancestors' hidden state is
 * exposed.
 */
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using System.ComponentModel;

namespace Eltador.ViewModels.SiteContext
{
    public interface IMetadataView : INotifyPropertyChanged
    {
        SceneItem Item { get; }
        SiteContextMetaData Data { get; }
        SiteContextMetaDataKey MetaDataKey { get; }
        string Name { get; }
        string DisplayName { get; }
        bool IsSelected { get; set; }
        bool IsHighlighted { get; set; }
        bool IsHidden { get; set; }
        IMetadataView Parent { get; }
        bool IsAnyAncestorHidden { get; }
    }
}
