/*
 * Stages of the replace workflow; NotRunning aliases NoSelection_CannotPreview as 1, so Previewing
 * is 2.
 */
namespace Eltador.ViewModels.MaterialLibrary;

public enum ReplacingMaterialStates
{
    NoSelection,
    NoSelection_CannotPreview,
    NotRunning = NoSelection_CannotPreview,
    Previewing,
    PreviewFailed,
    ReadyToConfirm,
    Applying,
    Applied
}
