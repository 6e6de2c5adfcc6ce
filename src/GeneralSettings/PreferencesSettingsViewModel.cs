/*
 * Presents user preferences as setting wrappers, each pairing a write callback with a read
 * callback. Three boolean options write into the project settings and save them immediately. The
 * language is written into the current settings data and read back with a fallback.
 */
namespace Eltador.ViewModels.GeneralSettings;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EltadorSettings;
using EltadorSettings.Localization;
using EltadorSettings.Setting;
using Localization;

public class PreferencesSettingsViewModel : ObservableObject
{
	private readonly IProjectSettings _projectSettings;
	private readonly ILanguagesProvider _languagesProvider;

	public string DisplayName { get; }

	public PreferencesSettingsViewModel(
		SettingsDataProvider provider,
		IProjectSettings projectSettings,
		ILanguagesProvider languagesProvider)
	{
		_projectSettings = projectSettings;
		_languagesProvider = languagesProvider;
		DisplayName = GeneralSettings.PreferencesSettings_Title;

		ObservableSettingsData settingsData = provider.CurrentSettingsData;
		ShowFirstStepsWindow = new WrappingSettingProperty<bool>(x =>
		{
			_projectSettings.ShowFirstStepsWindow = x;
			_projectSettings.Save();
		}, () => _projectSettings.ShowFirstStepsWindow, _projectSettings, nameof(IProjectSettings.ShowFirstStepsWindow));
		SuppressCriticalGraphicsDriverWarning = new WrappingSettingProperty<bool>(x =>
		{
			_projectSettings.SuppressCriticalGraphicsDriverWarning = x;
			_projectSettings.Save();
		}, () => _projectSettings.SuppressCriticalGraphicsDriverWarning, _projectSettings, nameof(IProjectSettings.SuppressCriticalGraphicsDriverWarning));
		// Sorted by native name for display.
		SupportedLanguages = new List<CultureInfo>(_languagesProvider.SupportedLanguages.OrderBy(l => l.NativeName));
		Language = new WrappingSettingProperty<CultureInfo>(x =>
		{
			// A null selection is ignored; otherwise the culture name is stored and a
			// LanguageChanged notification lets the view re-check whether the choice differs from
			// the active language.
			if (x != null)
			{
				settingsData.GetSetting<Language>().Value.Value = x.Name;
				RaisePropertyChanged(nameof(LanguageChanged));
			}
		}, () =>
		{
			var contentLanguage = new CultureInfo(settingsData.GetValue<Language, string>());
			// A stored culture that is not in the supported list falls back to the assembly
			// default language.
			return SupportedLanguages.Contains(contentLanguage)
				? contentLanguage
				: _languagesProvider.AssemblyDefaultLanguage;
		});
		IsAlphaUser = new WrappingSettingProperty<bool>(x =>
		{
			_projectSettings.IsAlphaUser = x;
			_projectSettings.Save();
		}, () => _projectSettings.IsAlphaUser, _projectSettings, nameof(_projectSettings.IsAlphaUser));
	}

	public ICurrentSingleSetting<bool> ShowFirstStepsWindow { get; }
	public ICurrentSingleSetting<bool> SuppressCriticalGraphicsDriverWarning { get; }
	public IReadOnlyCollection<CultureInfo> SupportedLanguages { get; }
	public ICurrentSingleSetting<CultureInfo> Language { get; }
	public ICurrentSingleSetting<bool> IsAlphaUser { get; }

	public bool LanguageChanged
	{
		// Compares by LCID, so true means the selected language differs from the one currently
		// running.
		get { return !(_languagesProvider.ActiveLanguage.LCID == Language.ActiveValue.LCID); }
	}
}
