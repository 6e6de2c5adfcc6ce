using System.Threading.Tasks;

using Eltador.Cad.Bim;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// Static definition of the empty bim element.
/// </summary>
public static class BimElement
{
    /// <summary>
    /// Get id for bim element.
    /// </summary>
    /// <param name="bimElement">The bim element.</param>
    /// <returns>The export id of the bim element.</returns>
    public static ExportId GetId(this IBimElement bimElement) => new ExportId(bimElement);

    /// <summary>
    /// Bim element that is being returned if the bim scope closes.
    /// </summary>
    public static IBimElement Empty { get; } = new EmptyBimElement();

    /// <summary>
    /// Empty bim element class.
    /// </summary>
    private sealed class EmptyBimElement : IBimElement
    {
        /// <inheritdoc />
        public string? Name => Localization.Bim.Bim_Information_EmptyListPlaceholder;

        /// <inheritdoc />
        public string? CategoryName => null;

        /// <summary>
        /// Gets an empty list of bim info.
        /// </summary>
        public Task<BimInfo[]> GetAllInfoAsync()
        {
            // Always an empty array, so the detail view shows no properties for the placeholder
            // element.
            return Task.FromResult(Array.Empty<BimInfo>());
        }

        /// <summary>
        /// Gets a single unused flat world content instance id.
        /// </summary>
        public FlatWorldContentInstanceId[] AssociatedInstanceIds { get; } =
        [
            FlatWorldContentInstanceId.UnusedId
        ];
    }
}
