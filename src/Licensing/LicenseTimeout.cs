/*
 * Shared licensing wait limits: thirty-second default timeout, half-second retry delay.
 */
namespace Eltador.ViewModels.Licensing;

public static class LicenseTimeout
{
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
}
