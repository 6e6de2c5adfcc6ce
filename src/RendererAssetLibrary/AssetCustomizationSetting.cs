/*
 * Holds one editable asset-customization value: an active value that can change, a fixed
 * serialized value that serves as its default, and a flag showing that the selected items
 * disagree. Writing the active value clears that flag and raises SettingChanged.
 */
using System;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.RendererAssetLibrary
{
	public sealed class AssetCustomizationSetting<T> : ObservableObject, ICurrentSingleSetting<T>
	{
		private T _activeValue;
		private readonly T _serializedValue;
		private bool _isMultiValue;

		public T ActiveValue
		{
			get => _activeValue;
			set
			{
				// SettingChanged also fires when the value is unchanged but the setting was
				// multi-value, so assigning the shown value to a mixed selection still commits it.
				if (SetProperty(ref _activeValue, value) || IsMultiValue)
				{
					IsMultiValue = false;
					SettingChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// The serialized value and the lock state can only be read through this interface; their
		/// setters throw.
		/// </summary>
		public T SerializedValue
		{
			get => _serializedValue;
			set => throw new NotSupportedException();
		}

		public bool CanSetToDefault => true;

		public bool IsLocked
		{
			get => false;
			set => throw new NotSupportedException();
		}

		public event EventHandler SettingChanged;

		public bool IsMultiValue
		{
			get => _isMultiValue;
			set => SetProperty(ref _isMultiValue, value);
		}

		public AssetCustomizationSetting(T currentValue, T serializedValue, bool isMultiValue)
		{
			// Order matters here: the ActiveValue setter clears IsMultiValue, so the requested
			// flag is applied afterwards so that it stays set.
			ActiveValue = currentValue;
			_serializedValue = serializedValue;
			IsMultiValue = isMultiValue;
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			if (propertyName == nameof(ActiveValue))
			{
				IsMultiValue = false;
			}
		}

		public bool SetToDefault()
		{
			// Resetting goes through the ActiveValue setter, so it clears multi-value and raises
			// SettingChanged like any other edit.
			ActiveValue = SerializedValue;
			return true;
		}
	}
}
