// Replacement for the maker's panorama upload service client (namespace Eltador.Panorama.Dto): the data types of uploaded panoramas.
namespace Eltador.Panorama.Dto;

/// <summary>An uploaded gallery (a tour of several panoramas).</summary>
public sealed class PanoramaTour
{
    public Guid Id { get; init; }
    public string? ProjectName { get; set; }
    public DateTime TimeOfCreation { get; set; }
    public string? ViewLink { get; set; }
    public List<Guid> PanoramaIds { get; init; } = new();
}
