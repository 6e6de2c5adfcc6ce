using Eltador.Cad.Sounds;

namespace Eltador.ViewModels.Auralization
{
    /// <summary>
    /// Support is read from the sound system once, at construction.
    /// </summary>
    public class SimpleAuralizationLogic : ObservableObject, IAuralizationLogic
    {
        private bool _isAuralizationEnabled;

        public SimpleAuralizationLogic(ICadSound cadSound)
        {
            IsAuralizationSupported = cadSound.IsAuralizationSupported;
        }

        /// <summary>
        /// Determines if the auralization is enabled.
        /// </summary>
        public bool IsAuralizationEnabled
        {
            get
            {
                return _isAuralizationEnabled;
            }

            set
            {
                // Raises a property change only when the value actually changes.
                SetProperty(ref _isAuralizationEnabled, value);
            }
        }

        /// <summary>
        /// Determines if auralization is supported at all.
        /// </summary>
        public bool IsAuralizationSupported { get; }
    }
}
