// Replacement for the maker's material deployment service objects (Eltador.MaterialDeployment.Objects).
namespace Eltador.MaterialDeployment.Objects
{
    /// <summary>The publication state of library content.</summary>
    public enum MaterialDeploymentState
    {
        Published = 0,
        Deprecated = 1,
    }
}
