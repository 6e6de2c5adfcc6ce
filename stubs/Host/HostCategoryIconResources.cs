// Stand-in for the renderer's host program: its UI resource dictionary of asset-category icons (ICategoryIconResources); icons that cannot be read get a blank placeholder.
using Eltador.ViewModels.Assets;
using SkiaSharp;

namespace Eltador.Host;

/// <summary>
/// Keeps one icon per category: the image file at the given path when it can be read, else a blank
/// (transparent) placeholder of <see cref="PlaceholderSize"/> pixels.
/// </summary>
public sealed class HostCategoryIconResources : ICategoryIconResources
{
    public const int PlaceholderSize = 32;

    private readonly object _sync = new();
    private readonly Dictionary<Guid, HostCategoryIcon> _icons = new();
    private byte[]? _placeholder;

    public void AddIcon(Guid categoryId, string categoryEnglishName, string path)
    {
        byte[]? image = null;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                using var bitmap = SKBitmap.Decode(bytes);
                if (bitmap is not null)
                {
                    image = bytes;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        var icon = new HostCategoryIcon(categoryId, categoryEnglishName ?? string.Empty, path ?? string.Empty, image ?? GetPlaceholder(), image is null);
        lock (_sync)
        {
            _icons[categoryId] = icon;
        }
    }

    public bool TryGetIcon(Guid categoryId, out HostCategoryIcon icon)
    {
        lock (_sync)
        {
            return _icons.TryGetValue(categoryId, out icon!);
        }
    }

    public IReadOnlyCollection<HostCategoryIcon> Icons
    {
        get { lock (_sync) return _icons.Values.ToArray(); }
    }

    private byte[] GetPlaceholder()
    {
        lock (_sync)
        {
            if (_placeholder is null)
            {
                using var bitmap = new SKBitmap(PlaceholderSize, PlaceholderSize, SKColorType.Rgba8888, SKAlphaType.Premul);
                bitmap.Erase(SKColors.Transparent);
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                _placeholder = data.ToArray();
            }

            return _placeholder;
        }
    }
}

/// <summary>An icon as the host keeps it: PNG (or the file's own format) bytes.</summary>
public sealed record HostCategoryIcon(Guid CategoryId, string CategoryEnglishName, string Path, byte[] Image, bool IsPlaceholder);
