/*
 * Base for query executors that turns localized strings into display text. It passes both the
 * user's active language and the assembly default language to GetTranslation.
 */
using System.Globalization;
using Eltador.EltadorSettings.Localization;
using Eltador.Localization.Dto;

namespace Eltador.ViewModels.AssetsModernApi;

public abstract class AssetQueryExecutorBase
{
    private readonly ILanguagesProvider _languagesProvider;

    protected AssetQueryExecutorBase(ILanguagesProvider languagesProvider)
    {
        _languagesProvider = languagesProvider;
    }

    /// <summary>
    /// Read on every access, so a change of active language applies to the next query without
    /// rebuilding the executor.
    /// </summary>
    public CultureInfo QueryLanguage => _languagesProvider.ActiveLanguage;

    public string GetDisplayString(Localized<string> localizedString)
    {
        return localizedString.GetTranslation(QueryLanguage, _languagesProvider.AssemblyDefaultLanguage);
    }
}
