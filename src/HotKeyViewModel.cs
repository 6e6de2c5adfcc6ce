/*
 * Shows a hotkey as localized text for binding. It formats either the hotkey's stored keystroke or
 * a keystroke the user is still choosing, and substitutes localized prompt, unbound or inactive
 * wording when needed. It changes the hotkey only through its KeyStroke property, and it redraws
 * the text whenever the hotkey raises RegistrationChanged.
 */
using System;

using Eltador.Hotkeys;
using Eltador.Localization;


namespace Eltador.ViewModels
{
	public sealed class HotKeyViewModel : ObservableObject
	{
		private readonly IHotKey _hotKey;

		private string _displayText;


		public HotKeyViewModel(IHotKey hotKey)
		{
			_hotKey = hotKey;
			// The text is computed before subscribing, so DisplayText already holds a value when
			// the view model is first bound.
			UpdateDisplayTextFromHotKey();

			_hotKey.RegistrationChanged += HotKeyRegistrationChanged;
		}

		public string DisplayText
		{
			get { return _displayText; }
			private set { SetProperty(ref _displayText, value); }
		}

		/// <summary>
		/// Used while a keystroke is being picked. If formatting gives null or empty, the key
		/// prompt is shown instead of blank text.
		/// </summary>
		public void UpdateDisplayTextFromActiveSelection(KeyStroke selection)
		{
			string displayText = HotKeyFormatter.FormatLocalizedKey(selection);

			if (string.IsNullOrEmpty(displayText))
				DisplayText = Eltador.Localization.GeneralSettings.Hotkey_KeyPrompt_Name;

			else DisplayText = displayText;
		}

		public void UpdateDisplayTextFromHotKey()
		{
			string displayText = HotKeyFormatter.FormatLocalizedKey(_hotKey);

			// The empty check runs first, so a hotkey with no formattable key shows the unbound
			// name even if it is also inactive.
			if (string.IsNullOrEmpty(displayText))
				DisplayText = Eltador.Localization.GeneralSettings.Hotkey_Unbound_Name;

			else if (!_hotKey.IsActive)
				DisplayText = string.Format(Eltador.Localization.GeneralSettings.Hotkey_Inactive_Name, displayText);

			else DisplayText = displayText;
		}

		public void RegisterHotKey(KeyStroke selection)
		{
			_hotKey.KeyStroke = selection;
		}

		public void ResetHotKey()
		{
			// Setting null clears the keystroke. The resulting text then depends on what the
			// hotkey reports back.
			_hotKey.KeyStroke = null;
		}


		private void HotKeyRegistrationChanged(object sender, EventArgs e)
		{
			UpdateDisplayTextFromHotKey();
		}
	}
}
