namespace Eltador.ViewModels
{
    /// <summary>
    /// Provides some basic settings which are necessary for an executable standalone file
    /// </summary>
    public interface IStandaloneCustomizationProvider
    {
        /// <summary>
        /// The Standalone title which is shown in taskbar and windowtitle
        /// default is 'Eltador Standalone' if no caption is defined
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// The Standalone application contains a predefined splashscreen which is shown on application start up
        /// default is null if this property isn't set
        /// </summary>
        string CustomLoadingScreen { get; }

        /// <summary>
        /// The Icon of the application which is shown in taskbar and windowtitle
        /// default is an Eltador Logo if this property isn't set
        /// </summary>
        string CustomIcon { get; }
    }
}
