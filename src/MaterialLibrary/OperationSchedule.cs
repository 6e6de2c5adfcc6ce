/*
 * Whether an operation runs immediately or is queued.
 */
namespace Eltador.ViewModels.MaterialLibrary
{
    public enum OperationSchedule
    {
        Queued,
        Immediately
    }
}
