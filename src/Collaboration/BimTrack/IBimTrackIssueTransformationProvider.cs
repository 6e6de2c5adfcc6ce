/*
 * Returns the active project's transformation as a mat4 for BIM Track issues.
 */
using GlmSharp;

namespace Eltador.ViewModels.Collaboration.BimTrack;

public interface IBimTrackIssueTransformationProvider
{
    mat4 GetTransformationFromActiveProject();
}
