using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// The state of the view a viewpoint was taken in; sent empty.
    /// </summary>
    [Serializable]
    public class ViewStateSummary
    {
    }
}
