/*
 * Enumerates GPU profiles, returns the primary one, and checks DLSS support for a given GPU or for
 * the primary GPU.
 */
using System.Threading.Tasks;

namespace Eltador.ViewModels
{
    public interface IGpuProfileProvider
    {
        Task<IGpuProfile[]> GetGpuProfilesAsync();
        Task<IGpuProfile> GetPrimaryGpuProfileAsync();
        Task<bool> GetDlssSupportAsync(IGpuProfile gpu);
        Task<bool> GetPrimaryGpuDlssSupportAsync();
    }
}
