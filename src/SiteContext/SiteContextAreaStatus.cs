/*
 * Rates a site context area from OK through a performance warning to too large.
 */
namespace Eltador.ViewModels.SiteContext
{
    public enum SiteContextAreaStatus
    {
        OK,
        PerformanceWarning,
        TooLarge
    }
}
