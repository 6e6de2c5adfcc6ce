using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;

using Eltador.FeatureFlags;

namespace Eltador;

public static class AutoFacBuilderExtensions
{
    // Search this file for usage examples

    /// <summary>
    /// Scans the specified assemblies and registers all concrete types.
    /// This method uses Autofac's assembly scanning to discover types in the provided assemblies,
    /// filters to include only public types that are not compiler-generated (such as closures or anonymous types), and prepares them for registration.
    /// The returned registration builder can be further chained with additional configurations, such as interface mappings or lifetime scopes.
    /// </summary>
    /// <param name="builder">The ContainerBuilder instance used to register components in the Autofac container.</param>
    /// <param name="assemblies">One or more Assembly objects to scan for eligible types. If no assemblies are provided, no types will be registered.</param>
    /// <returns>An IRegistrationBuilder for further configuration of the registered components, allowing chaining of methods like As<T>(), SingleInstance(), etc.</returns>
    /// <remarks>
    /// This extension method simplifies service registration in dependency injection container builds.
    /// For example, it can be used to automatically register all implementations in a project or library.
    /// Note that only concrete public types are included, and internal or private types will be ignored to avoid registration errors in dependency injection scenarios.
    /// </remarks>
    public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterAssemblyTypes(this ContainerBuilder builder, params Assembly[] assemblies)
    {
        // PublicOnly drops internal and nested private types; the CompilerGenerated filter drops
        // closure and iterator classes. Calling with no assemblies registers nothing.
        return Autofac.RegistrationExtensions.RegisterAssemblyTypes(builder, assemblies).PublicOnly().Where(t => t.GetCustomAttribute<CompilerGeneratedAttribute>() == null);
    }

    /// <summary>
    /// Registers all concrete types from the current assembly (the assembly from which this extension method is called),
    /// filtering to include only public types that are not compiler-generated (such as closures or anonymous types).
    /// This simplifies the registration of services and components in a single assembly without specifying the assembly explicitly.
    /// </summary>
    /// <param name="builder">The ContainerBuilder instance used to register components in the Autofac container.</param>
    /// <returns>An IRegistrationBuilder for further configuration, allowing chaining of methods like .As<T>() to specify interfaces.</returns>
    /// <remarks>
    /// This method is convenient for modular applications where a project contains multiple services that need to be registered automatically.
    /// For example, it can be used to register all implementations in a library or plugin assembly.
    /// Note that only concrete public types are included, and internal or private types will be ignored to avoid registration errors in dependency injection scenarios.
    /// </remarks>
    public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterCurrentAssemblyTypes(this ContainerBuilder builder)
    {
        // GetCallingAssembly returns the assembly that called this method, so wrapping this call
        // in another helper in this assembly would make it scan this assembly instead.
        return builder.RegisterAssemblyTypes(Assembly.GetCallingAssembly());
    }

    /// <summary>
    /// Maps all implemented interfaces for the given service type in an Autofac registration, effectively making the type available
    /// as services by each of its implemented interfaces. This is useful for assembly scanning or batch registrations where types
    /// might implement multiple interfaces that should all be resolvable.
    /// </summary>
    /// <typeparam name="TLimit">The type being registered.</typeparam>
    /// <param name="registration">The registration builder to extend.</param>
    /// <returns>An updated registration builder with interface mappings applied.</returns>
    /// <example>
    /// builder.RegisterCurrentAssemblyTypes().AsImplementedInterfaces();
    /// </example>
    /// <remarks>
    /// For example, if 'MyService' implements 'IServiceA' and 'IServiceB', this will register it as both.
    /// Interfaces listed in 'IgnoredInterfaces', such as IDisposable or INotifyPropertyChanged, are excluded.
    /// </remarks>
    public static IRegistrationBuilder<TLimit, ScanningActivatorData, DynamicRegistrationStyle> AsImplementedInterfaces<TLimit>(this IRegistrationBuilder<TLimit, ScanningActivatorData, DynamicRegistrationStyle> registration)
    {
        // Passing a method group lets Autofac compute the service list per scanned type, so each
        // type gets only its own interfaces.
        return registration.As(GetImplementedInterfaces);
    }

    /// <summary>
    /// Maps the service type to itself and all implemented interfaces in an Autofac registration, allowing resolution by both the concrete type
    /// and its interfaces. This is useful for scenarios where consumers might request the implementation directly or via an interface.
    /// </summary>
    /// <typeparam name="TComponent">The component type being registered.</typeparam>
    /// <typeparam name="TConcreteActivatorData">The concrete activator data type.</typeparam>
    /// <param name="registration">The registration builder to extend.</param>
    /// <returns>An updated registration builder with self and interface mappings applied.</returns>
    /// <example>
    /// builder.RegisterType<MyService>().AsSelfAndImplementedInterfaces();
    /// </example>
    /// <remarks>
    /// It combines As() for self with AsImplementedInterfaces(). For instance, registering 'MyService' will allow resolution of 'MyService', 'IServiceA', 'IServiceB', etc.
    /// </remarks>
    public static IRegistrationBuilder<TComponent, TConcreteActivatorData, SingleRegistrationStyle> AsSelfAndImplementedInterfaces<TComponent, TConcreteActivatorData>(this IRegistrationBuilder<TComponent, TConcreteActivatorData, SingleRegistrationStyle> registration)
        where TConcreteActivatorData : IConcreteActivatorData
    {
        // Order matters only for readability; both the concrete type and each interface become
        // services of the same registration.
        return registration.AsSelf().AsImplementedInterfaces();
    }

    /// <summary>
    /// Registers a type conditionally based on the current operating system for autofac container builder.
    /// </summary>
    /// <param name="builder">The autofac container builder instance.</param>
    /// <param name="windowsImplementation">The type to register for Windows operating systems.</param>
    /// <param name="macosImplementation">The type to register for macOS operating systems.</param>
    /// <returns>An autofac registration builder for further configuration.</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown when running on an unsupported operating system.</exception>
    /// <remarks>
    /// This method detects the current operating system at runtime using System.OperatingSystem.IsWindows() and IsMacOS().
    /// If the OS is not Windows or macOS, an exception is thrown to prevent incorrect registrations.
    /// </remarks>
    public static IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterTypeForSupportedOS(this ContainerBuilder builder, Type windowsImplementation, Type macosImplementation)
    {
        // Windows is checked first; a type passed for both parameters works on either platform.
        if (OperatingSystem.IsWindows())
        {
            return builder.RegisterType(windowsImplementation);
        }
        else if (OperatingSystem.IsMacOS())
        {
            return builder.RegisterType(macosImplementation);
        }
        else
        {
            // Linux and any other OS fail at container build time, not at resolve time.
            throw new PlatformNotSupportedException("The current operating system is not supported.");
        }
    }

    /// <summary>
    /// Registers a type only on Windows operating systems for the autofac container builder.
    /// </summary>
    /// <param name="builder">The autofac container builder instance.</param>
    /// <param name="implementationType">The concrete type to register as the Windows implementation.</param>
    /// <param name="configure">An optional action to configure the registration (e.g., set lifetime, scope).</param>
    /// <remarks>
    /// This method checks if the OS is Windows before registering the type. If not on Windows, no registration occurs.
    /// Additional configurations can be applied via the action parameter.
    /// </remarks>
    public static void RegisterTypeForWindows(this ContainerBuilder builder, Type implementationType, Action<IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle>>? configure = null)
    {
        // On other platforms configure is never invoked, so any lifetime or keyed setup inside it
        // is skipped too.
        if (OperatingSystem.IsWindows())
        {
            var registration = builder.RegisterType(implementationType);
            configure?.Invoke(registration);
        }
    }

    /// <summary>
    /// Registers a type only on macOS operating systems for the autofac container builder.
    /// </summary>
    /// <param name="builder">The autofac container builder instance.</param>
    /// <param name="implementationType">The concrete type to register as the macOS implementation.</param>
    /// <param name="configure">An optional action to configure the registration (e.g., set lifetime, scope).</param>
    /// <remarks>
    /// This method checks if the OS is macOS before registering the type. If not on macOS, no registration occurs.
    /// Additional configurations can be applied via the action parameter.
    /// </remarks>
    public static void RegisterTypeForMacos(this ContainerBuilder builder, Type implementationType, Action<IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle>>? configure = null)
    {
        // Same rule as the Windows variant: off macOS nothing is registered and configure is not
        // called.
        if (OperatingSystem.IsMacOS())
        {
            var registration = builder.RegisterType(implementationType);
            configure?.Invoke(registration);
        }
    }

    /// <summary>
    /// Checks if the specified type supports the current operating system by examining its SupportedOSPlatform attribute.
    /// </summary>
    /// <param name="type">The type to check for OS support.</param>
    /// <returns>True if the type has no platform restrictions or if it explicitly supports the current OS; false otherwise.</returns>
    /// <remarks>
    /// This method uses the .NET SupportedOSPlatform attribute to determine if a type is compatible with the current runtime environment.
    /// It leverages System.OperatingSystem.IsOSPlatform to verify the actual OS at runtime, ensuring accurate detection across platforms.
    /// If the type has multiple SupportedOSPlatform attributes, it checks if any match the current OS for generality.
    /// </remarks>
    public static bool SupportsCurrentOperatingSystem(this Type type)
    {
        var supportedOsPlatforms = type.GetCustomAttributes<SupportedOSPlatformAttribute>();
        // A type with no SupportedOSPlatform attribute counts as supported everywhere; with
        // several, one match is enough.
        return !supportedOsPlatforms.Any() || supportedOsPlatforms.Any(a => OperatingSystem.IsOSPlatform(a.PlatformName.TrimEnd(PlatformVersionCharacters)));
    }

    /// <summary>
    /// Checks if the specified type supports a given operating system platform by examining its SupportedOSPlatform attribute.
    /// </summary>
    /// <param name="type">The type to check for OS support.</param>
    /// <param name="platformName">The name of the operating system platform to check (e.g., "Windows", "macOS", "Linux", case-insensitive).</param>
    /// <returns>True if the type has no platform restrictions or if it explicitly supports the specified OS; false otherwise.</returns>
    /// <remarks>
    /// This method uses the .NET SupportedOSPlatform attribute to determine if a type is compatible with a specified OS.
    /// It matches the PlatformName property of the attribute against the provided platformName using case-insensitive comparison for generality.
    /// This allows checking support for any OS without relying on the current runtime environment, while supporting consistent naming regardless of case.
    /// </remarks>
    public static bool SupportsOperatingSystem(this Type type, string platformName)
    {
        var supportedOsPlatforms = type.GetCustomAttributes<SupportedOSPlatformAttribute>();
        // Attribute names may carry a version, such as "windows10.0"; it is trimmed off, so that
        // name matches "windows".
        return !supportedOsPlatforms.Any() || supportedOsPlatforms.Any(a => a.PlatformName.TrimEnd(PlatformVersionCharacters).Equals(platformName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Registers a service type with conditional resolution based on a feature flag provider.
    /// If the feature flag is enabled, resolves to the enabled type; otherwise, resolves to the disabled type.
    /// This allows dynamic behavior based on runtime feature flag state.
    /// </summary>
    /// <typeparam name="TService">The service interface or base type to register.</typeparam>
    /// <typeparam name="TEnabled">The concrete type to resolve when the feature flag is enabled.</typeparam>
    /// <typeparam name="TDisabled">The concrete type to resolve when the feature flag is disabled.</typeparam>
    /// <param name="builder">The Autofac container builder used for registration.</param>
    /// <param name="featureFlag">A function that retrieves the specified feature flag from the IFeatureFlagProvider.</param>
    /// <remarks>
    /// This extension method simplifies conditional logic in DI by deferring resolution until runtime.
    /// It registers the enabled and disabled types as self-services and then registers a factory for the service type.
    /// </remarks>
    public static IRegistrationBuilder<TService, SimpleActivatorData, SingleRegistrationStyle> RegisterBasedOnFeatureFlag<TService, TEnabled, TDisabled>(this ContainerBuilder builder, Func<IFeatureFlagProvider, IFeature> featureFlag)
        where TService : class
        where TEnabled : TService
        where TDisabled : TService
    {
        // Both implementations are registered as themselves so the factory below can resolve
        // either one; neither is exposed as TService directly.
        builder.RegisterType<TEnabled>().AsSelf();
        builder.RegisterType<TDisabled>().AsSelf();

        // The flag is read on every resolve, so a flag change affects later resolutions but not
        // instances already handed out, subject to the lifetime configured on the returned
        // builder.
        return builder.Register(c =>
        {
            var provider = c.Resolve<IFeatureFlagProvider>();
            var flag = featureFlag(provider);

            return flag.IsEnabled
                ? (TService)c.Resolve<TEnabled>()
                : (TService)c.Resolve<TDisabled>();
        })
        .As<TService>();
    }

    /// <summary>
    /// List of interfaces to ignore during automatic registration.
    /// </summary>
    private static readonly HashSet<Type> IgnoredInterfaces = [typeof(IDisposable), typeof(INotifyPropertyChanged)];

    /// <summary>
    /// The version that a platform name may end with, as in "windows10.0.17763".
    /// </summary>
    private static readonly char[] PlatformVersionCharacters = "0123456789.".ToCharArray();

    private static Type[] GetImplementedInterfaces(Type type)
    {
        // Except also removes duplicates, so each interface appears at most once.
        var result = type.GetInterfaces().Except(IgnoredInterfaces).ToList();
        // An interface type can only appear here through scanning; adding itself keeps it
        // resolvable by its own type.
        if (type.IsInterface)
        {
            result.Add(type);
        }

        return result.ToArray();
    }
}
