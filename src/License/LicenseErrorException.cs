/*
 * Exception that carries a LicenseError; the error's ToString text becomes the message.
 */
using Eltador.License.Dto;

namespace Eltador.ViewModels.License;

public class LicenseErrorException : Exception
{
    public LicenseError Error { get; }

    public LicenseErrorException(LicenseError error) : base(error.ToString())
    {
        Error = error;
    }
}
