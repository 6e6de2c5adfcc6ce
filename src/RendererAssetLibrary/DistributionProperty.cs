/*
 * Acts as a float setting whose default comes from the constructor: SerializedValue reports that
 * default, or 0 when none was given, and cannot be assigned. ActiveValue starts at the default,
 * and SetToDefault copies the default back only when one exists.
 */
using System;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public class DistributionProperty(bool isSupported, float? defaultValue = null) : ObservableObject, ICurrentSingleSetting<float>
    {
        private bool _isLocked;
        private float _activeValue = defaultValue ?? default;

        public float SerializedValue
        {
            get => defaultValue ?? default;
            set => throw new NotSupportedException("SerializedValue should not be used.");
        }

        public float ActiveValue
        {
            get => _activeValue;
            set => SetProperty(ref _activeValue, value);
        }

        public bool IsLocked
        {
            // The property reads as locked whenever it is unsupported, whatever the stored flag
            // holds.
            get => _isLocked || !isSupported;
            set => SetProperty(ref _isLocked, value);
        }

        public bool SetToDefault()
        {
            if (!CanSetToDefault)
            {
                return false;
            }

            ActiveValue = SerializedValue;

            return true;
        }

        public bool CanSetToDefault => defaultValue is not null;
    }
}
