// Replacement for the third-party library ReactiveUI (older versions' platform registration API, gone from the served ReactiveUI 26).
namespace ReactiveUI;

/// <summary>The UI platforms whose ReactiveUI service registrations are to be used.</summary>
public enum RegistrationNamespace
{
    None = 0,
    Avalonia,
    Blazor,
    Drawing,
    Maui,
    Uno,
    UnoWinUI,
    Winforms,
    WinUI,
    Wpf,
    XamForms,
}

/// <summary>
/// Remembers which platform namespaces the application registers; set once at start before the
/// registrations run. The default is every platform.
/// </summary>
public static class PlatformRegistrationManager
{
    private static RegistrationNamespace[] _namespacesToRegister = Enum.GetValues<RegistrationNamespace>()
        .Where(n => n != RegistrationNamespace.None)
        .ToArray();

    public static IReadOnlyList<RegistrationNamespace> NamespacesToRegister => _namespacesToRegister;

    public static void SetRegistrationNamespaces(params RegistrationNamespace[] namespaces)
    {
        ArgumentNullException.ThrowIfNull(namespaces);
        _namespacesToRegister = namespaces.Distinct().ToArray();
    }
}
