using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    ///     Defines collaboration issues scope
    /// </summary>
    [SuppressMessage("Design", "CA1008:Enums should have zero value")]
    public enum CollaborationIssuesScope
    {
        /// <summary>
        ///     Issues created within the current Session.
        /// </summary>
        Default = 0,

        /// <summary>
        ///     All issues created within the collaboration project.
        /// </summary>
        All = 1
    }
}
