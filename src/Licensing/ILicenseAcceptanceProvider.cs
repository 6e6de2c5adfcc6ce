/*
 * Reads and stores whether the license has been accepted.
 */
namespace Eltador.ViewModels.Licensing;

public interface ILicenseAcceptanceProvider
{
    bool IsLicenseAccepted { get; set; }
}
