/*
 * Exposes a bump texture slot together with bump amount and normal-map intensity settings, and
 * keeps the derived UI state in step with the slot. Changes on the slot are re-raised as changes
 * of BumpTexture. Outside loading, a change of the map type refreshes the derived properties, and
 * assigning a file path while the bump amount is zero gives it a starting value. EndLoading raises
 * the same refresh once loading ends, since changes made during loading skip it.
 */
using System;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.RendererApi;
using Eltador.ViewModels.Materials.Textures;

namespace Eltador.ViewModels.Materials
{
    public abstract class BumpMaterialViewModel : MaterialViewModelBase
    {
        public BumpTextureSlot BumpTexture
        {
            get;
        }

        public ICurrentSingleSetting<double> BumpAmount
        {
            get;
            set;
        }

        public ICurrentSingleSetting<double> NormalMapIntensity
        {
            get;
            set;
        }

        public BumpMapKind SelectedHeightMapType
        {
            get
            {
                // Both a missing slot and a map type of None read as Direct, so the getter always
                // gives a concrete choice. The setter, by contrast, needs the slot and throws
                // without it.
                if (BumpTexture is null || BumpTexture.BumpMapType.ActiveValue == BumpMapKind.None)
                {
                    return BumpMapKind.Direct;
                }
                return BumpTexture.BumpMapType.ActiveValue;
            }
            set
            {
                if (BumpTexture != null)
                {
                    BumpTexture.BumpMapType.ActiveValue = value;
                }
                else
                {
                    throw new InvalidOperationException("The bump texture slot is not set.");
                }
            }
        }

        /// <summary>
        /// Only Slope disables the slider. A missing slot makes the switch input null, which falls
        /// to the default arm and leaves the slider enabled.
        /// </summary>
        public bool BumpAmountSliderEnabled => BumpTexture?.BumpMapType.ActiveValue switch
        {
            BumpMapKind.Slope => false,
            _ => true
        };

        private bool _isDisplacementMapEnabled = true;

        public bool IsDisplacementMapEnabled
        {
            get { return _isDisplacementMapEnabled; }
            set { SetProperty(ref _isDisplacementMapEnabled, value); }
        }

        protected BumpMaterialViewModel(BumpTextureSlot bumpTextureModel)
        {
            if (bumpTextureModel != null)
            {
                BumpTexture = bumpTextureModel;
                PropertyChangedWeakEventManager.AddHandler(BumpTexture, BumpTexture_OnPropertyChangedSanityCheck, this);
            }

            {
                BumpAmount = CreateSetting<double>(nameof(BumpAmount));
                NormalMapIntensity = CreateSetting<double>(nameof(NormalMapIntensity), defaultValue: 1.0);
            }
        }

        private void BumpTexture_OnPropertyChangedSanityCheck(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(BumpTexture));

            if (Loading)
            {
                return;
            }

            if (e.PropertyName == nameof(BumpTexture.FilePath))
            {
                // A newly assigned non-empty file path gets a serialized bump amount of 3 only
                // when both the active and the serialized amounts are 0. Any non-zero amount is
                // left as it is.
                if (!string.IsNullOrEmpty(BumpTexture.FilePath))
                {
                    if (BumpAmount.ActiveValue.Equals(0.0))
                    {
                        if (BumpAmount.SerializedValue.Equals(0.0))
                        {
                            BumpAmount.SerializedValue = 3;
                        }
                    }
                }
            }

            if (e.PropertyName == nameof(BumpTexture.BumpMapType))
            {
                RaisePropertyChangedEvents();
            }
        }

        private void RaisePropertyChangedEvents()
        {
            RaisePropertyChanged(nameof(BumpAmountSliderEnabled));
            RaisePropertyChanged(nameof(SelectedHeightMapType));
            RaisePropertyChanged(nameof(IsDisplacementMapEnabled));
        }

        protected override void EndLoading()
        {
            RaisePropertyChangedEvents();
            base.EndLoading();
        }

        public override void UpdateLockStates()
        {
            // Settings are locked unless a slot exists and its IsEnabled value is true. A null
            // slot gives null, which is not equal to true, so the settings lock.
            bool lockSettings = BumpTexture?.IsEnabled.ActiveValue != true;
            BumpAmount?.SetLockedState(lockSettings);
            NormalMapIntensity?.SetLockedState(lockSettings);
        }

        public override void ResetUiState()
        {
            BumpTexture?.ResetUiState();
        }
    }
}
