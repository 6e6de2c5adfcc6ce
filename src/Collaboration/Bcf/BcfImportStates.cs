/*
 * Outcomes a BCF import reports, separating an invalid project name from other errors.
 */
namespace Eltador.ViewModels.Collaboration.Bcf;

public enum BcfImportStates
{
    Success,
    InvalidProjectname,
    GenericError
}
