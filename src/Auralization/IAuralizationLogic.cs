/*
 * Reports whether auralization is supported and toggles it, with change notification.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Auralization;
public interface IAuralizationLogic : INotifyPropertyChanged
{
    bool IsAuralizationSupported { get; }
    bool IsAuralizationEnabled { get; set; }
}
