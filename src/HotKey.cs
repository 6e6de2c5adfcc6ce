using System;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.Hotkeys;

namespace Eltador.ViewModels
{
	/// <summary>
	/// A hot key stored as two int settings: the modifier keys and the physical key (0 = unbound).
	/// Setting the key stroke writes both settings; any change of them raises RegistrationChanged.
	/// The host registers the key with the system; a bound key counts as active.
	/// </summary>
	public sealed class HotKey : IHotKey
	{
		private readonly ICurrentSingleSetting<int> _modifierKeys;
		private readonly ICurrentSingleSetting<int> _physicalKey;
		private bool _isUpdating;

		public HotKey(ICurrentSingleSetting<int> modifierKeys, ICurrentSingleSetting<int> physicalKey)
		{
			_modifierKeys = modifierKeys;
			_physicalKey = physicalKey;

			_modifierKeys.PropertyChanged += Setting_PropertyChanged;
			_physicalKey.PropertyChanged += Setting_PropertyChanged;
		}

		public KeyStroke? KeyStroke
		{
			get => _physicalKey.ActiveValue == 0
				? null
				: new KeyStroke((ModifierKeys)_modifierKeys.ActiveValue, _physicalKey.ActiveValue);
			set
			{
				_isUpdating = true;
				try
				{
					_modifierKeys.ActiveValue = (int)(value?.Modifiers ?? ModifierKeys.None);
					_physicalKey.ActiveValue = value?.PhysicalKey ?? 0;
				}
				finally
				{
					_isUpdating = false;
				}

				RegistrationChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool IsActive => KeyStroke is not null;

		public event EventHandler RegistrationChanged;

		private void Setting_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!_isUpdating && e.PropertyName == nameof(ICurrentSingleSetting<int>.ActiveValue))
			{
				RegistrationChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
