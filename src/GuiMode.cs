namespace Eltador.ViewModels
{
    /// <summary>
    /// The modes the GUI can be in.
    /// </summary>
    public enum GuiMode
    {
        /// <summary>
        /// Stored and compared as these explicit integers, so existing values must keep their
        /// numbers when modes are added.
        /// </summary>
        Default = 0,
        Restricted = 1,
        VideoEditor = 2,
        Bim = 3,
        Collaboration = 4,
        ViewManagement = 5,
        AssetLibrary = 6,
        SiteContext = 7,
        BuildingPerformance = 8,
        PaperModelCustomization = 9,
        LightManagement = 10
    }
}
