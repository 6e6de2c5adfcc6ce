// Replacement for the maker's web-services client library Eltador.WebServices: the Autofac module of the sign-in and licence stand-ins (THE LICENCE ALWAYS REFUSES) and of the local upload, feedback and promo-code replacements.
using Autofac;
using Chaos.WebServices.Endpoints;
using Eltador.Accounts.Services;
using Eltador.Feedback.Client;
using Eltador.License;
using Eltador.License.Services;
using Eltador.Panorama.Adapter;
using Eltador.PromoCodes;
using Eltador.UserAccounts;
using Eltador.WebStandalone;

namespace Eltador.WebServices;

/// <summary>Where the local service replacements keep their data.</summary>
public sealed class ServicesOptions
{
    public const string DataFolderVariable = "ELTADOR_SERVICES_DATA";

    /// <summary>Root folder: uploads in WebStandalones/ and Panoramas/, bug reports in Feedback/, redeemed codes in promocodes.json.</summary>
    public string DataFolder { get; init; } = string.Empty;

    /// <summary>The folder named by ELTADOR_SERVICES_DATA, else Eltador/Services in the user's local application data.</summary>
    public static ServicesOptions FromEnvironment() => new()
    {
        DataFolder = Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltador", "Services"),
    };
}

/// <summary>
/// Registers the stand-ins for sign-in (signed out at start), the licence (always refuses: no
/// licence, no keys, no feature, no promo code) and the local service replacements. Options come
/// from a registered <see cref="ServicesOptions"/> and <see cref="SignInIdentity"/>, else defaults.
/// </summary>
public class ServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(c => c.ResolveOptional<ServicesOptions>() ?? ServicesOptions.FromEnvironment()).Named<ServicesOptions>("effective").SingleInstance();
        ServicesOptions Options(IComponentContext c) => c.ResolveNamed<ServicesOptions>("effective");

        // Sign-in.
        builder.Register(c => c.ResolveOptional<SignInIdentity>() ?? new SignInIdentity()).Named<SignInIdentity>("effective").SingleInstance();
        builder.RegisterType<OAuthTokenCache>().AsSelf().SingleInstance();
        builder.Register(c => new ChaosOAuthProviders(c.Resolve<Eltador.Network.IHttpProvider>(), c.Resolve<OAuthTokenCache>(),
            c.ResolveNamed<SignInIdentity>("effective"), c.Resolve<Microsoft.Extensions.Logging.ILogger>())).AsSelf().SingleInstance();
        builder.Register(c => new ChaosAccountManager(c.ResolveNamed<SignInIdentity>("effective"))).As<IChaosAccountManager>().SingleInstance();

        // Licence: always refuses.
        builder.RegisterType<RefusingChaosSessionManager>().As<IChaosSessionManager>().SingleInstance();
        builder.RegisterType<RefusingEltadorLicense>().As<IEltadorLicense>().SingleInstance();
        builder.RegisterType<EmptyLicenseKeyStorageWrapper>().As<ILicenseKeyStorageWrapper>().SingleInstance();
        builder.RegisterType<RefusingLicenseInformationProvider>().As<ILicenseInformationProvider>().SingleInstance();
        builder.RegisterType<RefusingLicenseLogic>().As<ILicenseLogic>().SingleInstance();
        builder.RegisterType<RefusingLicenseServerConnectionTester>().As<ILicenseServerConnectionTester>().SingleInstance();
        builder.RegisterType<MachineFingerprintProvider>().As<IFingerprintProvider>().SingleInstance();
        builder.RegisterType<AssemblyProductVersionReader>().As<IProductVersionReader>().SingleInstance();
        builder.RegisterType<RefusingAccessCodeClient>().As<IAccessCodeClient>().SingleInstance();
        builder.Register(c => new FilePromoCodeStorage(Path.Combine(Options(c).DataFolder, "promocodes.json"))).As<IPromoCodeStorage>().SingleInstance();

        // Service replacements.
        builder.Register(c => new FolderWebStandaloneUploadClient(Path.Combine(Options(c).DataFolder, "WebStandalones"))).As<IWebStandaloneUploadClient>().SingleInstance();
        builder.Register(c => new FolderPanoramaUploadClient(Path.Combine(Options(c).DataFolder, "Panoramas"))).As<IPanoramaUploadClient>().SingleInstance();
        builder.Register(c => new FolderFeedbackClient(Path.Combine(Options(c).DataFolder, "Feedback"))).As<IFeedbackClient>().SingleInstance();
        builder.Register(c => new ChaosEnvironments()).As<IChaosEnvironments>().SingleInstance();
    }
}
