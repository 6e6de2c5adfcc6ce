using Eltador.MaterialDeployment;
using Eltador.MaterialDeployment.Objects;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Automatically generated from <see cref="MaterialDeploymentState"/>.
/// </summary>
public enum DeploymentState
{
    /// <summary>
    /// See <see cref="MaterialDeploymentState.Published"/>.
    /// </summary>
    Published = 0,

    /// <summary>
    /// See <see cref="MaterialDeploymentState.Deprecated"/>.
    /// </summary>
    Deprecated = 1,
}
