/*
 * Describes image file formats by display title and accepted extensions. It offers fixed
 * instances, the subsets usable for screenshots and for alpha-channel screenshots, and a
 * case-insensitive lookup from an extension to its format.
 */
namespace Eltador.ViewModels.Renderer;

public class FileFormat : ObservableObject {
    public FileFormat(string title,
                      params string[] extensions) {
        Title = title;
        Extensions = extensions;
    }

    public string Title { get; }

    public string[] Extensions { get; }

    /// <summary>
    /// The first listed extension is the canonical one; for Jpg it is "jpg". A format built with no
    /// extensions would throw here.
    /// </summary>
    public string Extension => Extensions[0];

    public static FileFormat Png { get; } = new("Portable Network Graphics", "png");
    public static FileFormat Jpg { get; } = new("JPEG Image", "jpg", "jpeg", "jpe");
    public static FileFormat Bmp { get; } = new("Windows Bitmap", "bmp");
    public static FileFormat Tiff { get; } = new("Tagged Image File", "tif", "tiff");
    public static FileFormat Tga { get; } = new("Targa File", "tga");
    public static FileFormat Exr { get; } = new("OpenEXR", "exr");

    /// <summary>
    /// Bmp and Tiff are left out of the screenshot formats but can still be found through
    /// FromExtension.
    /// </summary>
    public static IEnumerable<FileFormat> ScreenshotFormats { get; }
        = [
            Png,
            Jpg,
            Exr,
            Tga
        ];

    public static IEnumerable<string> ScreenshotFormatExtensions => ScreenshotFormats.Select(f => f.Extension);

    public static IEnumerable<FileFormat> ScreenshotFormatsSupportingAlphaChannel { get; }
        = [
            Png,
            Exr,
            Tga
        ];

    private static IEnumerable<FileFormat> AllFormats { get; }
        = [
            Png,
            Jpg,
            Bmp,
            Tiff,
            Exr,
            Tga
        ];

    /// <summary>
    /// Null gives null. Leading dots are trimmed, so ".JPE" matches Jpg through an
    /// invariant-culture, case-insensitive compare. Formats are searched in AllFormats order and
    /// the first match wins; an unknown extension gives null.
    /// </summary>
    public static FileFormat FromExtension(string extension) {
        if (extension == null) return null;

        var extensionWithoutLeadingDot = extension.TrimStart('.');
        foreach (var format in AllFormats) {
            foreach (var formatExtension in format.Extensions) {
                if (formatExtension.Equals(extensionWithoutLeadingDot, StringComparison.InvariantCultureIgnoreCase)) {
                    return format;
                }
            }
        }

        return null;
    }
}
